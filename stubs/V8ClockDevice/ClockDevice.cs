// Stand-in for the electronic pigeon clock: no clock exists on these machines, so this small device
// answers PigeonTimerClient's frames on one end of a socat pseudo-terminal pair. It is written from
// what PigeonTimerClient and PigeonClock send and expect, and keeps its pigeons and race records in
// memory.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace V8ClockDevice
{
    public class ClockDevice
    {
        // The fields of one pigeon are matched ignoring case: the host writes both "assocNum" and
        // "AssocNum" for one field.
        private static readonly JsonNodeOptions IgnoreCase = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

        private readonly byte[] unitId = RandomNumberGenerator.GetBytes(4);
        private readonly byte[] salt = new byte[8];
        private readonly List<JsonObject> pigeons = new List<JsonObject>();
        private readonly List<JsonObject> records = new List<JsonObject>();

        /// <summary>
        /// Starts empty, or with the pigeons and race records of a memory file:
        /// {"pigeons":[{...}],"records":[{...}]}.
        /// </summary>
        public ClockDevice(string memoryFile)
        {
            if (memoryFile == null)
                return;
            JsonNode memory = JsonNode.Parse(File.ReadAllText(memoryFile), IgnoreCase);
            foreach (JsonNode pigeon in memory["pigeons"].AsArray())
                pigeons.Add(pigeon.AsObject());
            foreach (JsonNode record in memory["records"].AsArray())
                records.Add(record.AsObject());
        }

        /// <summary>
        /// Makes the pseudo-terminal pair: the device holds folder/clock, a caller opens folder/host.
        /// </summary>
        public static Process StartLink(string folder)
        {
            Directory.CreateDirectory(folder);
            ProcessStartInfo start = new ProcessStartInfo("socat");
            foreach (string end in new[] { "clock", "host" })
            {
                File.Delete(Path.Combine(folder, end));
                start.ArgumentList.Add("pty,raw,echo=0,link=" + Path.Combine(folder, end));
            }
            Process socat = Process.Start(start);
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(folder, "host")); i++)
                Thread.Sleep(50);
            return socat;
        }

        /// <summary>
        /// Answers the host's frames until the port closes.
        /// </summary>
        public void Serve(SerialPort port)
        {
            while (port.IsOpen)
            {
                byte[] reply = Answer(ReadFrame(port));
                if (reply != null)
                    port.Write(reply, 0, reply.Length);
            }
        }

        /// <summary>
        /// Reads one host frame: 0x6C, 0x21, command, length n, n payload bytes, checksum.
        /// </summary>
        public static byte[] ReadFrame(SerialPort port)
        {
            byte[] header = new byte[4];
            while ((header[0] = (byte)port.ReadByte()) != 0x6C)
            {
            }
            Read(port, header, 1, 3);
            byte[] frame = new byte[header[3] + 5];
            Array.Copy(header, frame, 4);
            Read(port, frame, 4, header[3] + 1);
            return frame;
        }

        /// <summary>
        /// The reply frame to a host frame, or null where the clock sends none.
        /// </summary>
        public byte[] Answer(byte[] frame)
        {
            if (frame[frame.Length - 1] != Checksum(frame, frame.Length - 1))
                return Reply(frame, 1, new byte[0]);
            byte[] payload = new byte[frame[3]];
            Array.Copy(frame, 4, payload, 0, payload.Length);
            switch (frame[2])
            {
                case 0xC3:
                    // Open session: the unit's id is the session token; the loft id is empty.
                    return Reply(frame, 0, unitId);
                case 0xC1:
                    return Reply(frame, 0, Handshake(payload));
                case 0xC4:
                    Console.WriteLine("Clock shows: " + Encoding.UTF8.GetString(payload));
                    return null;
                case 0xC0:
                    return Request(frame, payload);
                default:
                    return Reply(frame, 3, new byte[0]);
            }
        }

        private byte[] Handshake(byte[] hostId)
        {
            // The session key is the first 16 hex digits of DES-CBC over the token's hex text.
            DES des = DES.Create();
            des.Key = new byte[] { 0x6F, 0x7F, 0x6C, 0x23, 0x34, 0x18, 0x22, 0x55 };
            byte[] cipher = des.EncryptCbc(Encoding.ASCII.GetBytes(Convert.ToHexString(unitId)), new byte[8]);
            string sessionKey = Convert.ToHexString(cipher).Substring(0, 16);

            byte[] key = RandomNumberGenerator.GetBytes(4);
            byte[] signed = new byte[28];
            Array.Copy(hostId, 0, signed, 0, 4);
            Array.Copy(key, 0, signed, 4, 4);
            Array.Copy(unitId, 0, signed, 8, 4);
            Encoding.ASCII.GetBytes(sessionKey, 0, 16, signed, 12);
            byte[] digest = MD5.HashData(signed);
            Array.Copy(digest, 4, salt, 0, 8);

            byte[] reply = new byte[8];
            Array.Copy(key, reply, 4);
            Array.Copy(digest, 0, reply, 4, 4);
            return reply;
        }

        private byte[] Request(byte[] frame, byte[] payload)
        {
            int length = payload.Length - 4;
            if (length < 0 || !Signature(payload, length).AsSpan().SequenceEqual(payload.AsSpan(length, 4)))
                return Reply(frame, 2, new byte[0]);

            JsonObject answer;
            try
            {
                answer = Call(JsonNode.Parse(Encoding.UTF8.GetString(payload, 0, length), IgnoreCase).AsObject());
            }
            catch (Exception e)
            {
                answer = Error(e.Message);
            }

            // The host's receive buffer holds 255 bytes: header, status, JSON, signature, checksum.
            byte[] json = Encoding.UTF8.GetBytes(answer.ToJsonString());
            if (json.Length > 245)
                json = Encoding.UTF8.GetBytes(Error("reply too long").ToJsonString());
            byte[] signedJson = new byte[json.Length + 4];
            Array.Copy(json, signedJson, json.Length);
            Array.Copy(Signature(json, json.Length), 0, signedJson, json.Length, 4);
            return Reply(frame, 0, signedJson);
        }

        private JsonObject Call(JsonObject request)
        {
            string assocNum = (string)request["assocNum"];
            int at = pigeons.FindIndex(p => (string)p["assocNum"] == assocNum);
            switch ((string)request["method"])
            {
                case "queryPigeon":
                    return new JsonObject { ["result"] = pigeons.Count };
                case "getPigeonInfo":
                    int index = (int)request["index"];
                    if (index < 0 || index >= pigeons.Count)
                        return Error("no pigeon at index " + index);
                    return Ok(Pick(pigeons[index], request["fields"]));
                case "savePigeon":
                    JsonObject pigeon = new JsonObject(IgnoreCase);
                    foreach (KeyValuePair<string, JsonNode> field in request)
                    {
                        if (field.Key != "method")
                            pigeon[field.Key] = field.Value?.DeepClone();
                    }
                    pigeon["UpdateTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    if (at < 0)
                        pigeons.Add(pigeon);
                    else
                        pigeons[at] = pigeon;
                    return Ok("saved");
                case "deletePigeon":
                    if (at < 0)
                        return Error("no pigeon " + assocNum);
                    pigeons.RemoveAt(at);
                    return Ok("deleted");
                case "queryRaceRecord":
                    if (at < 0)
                        return Error("no pigeon " + assocNum);
                    JsonArray found = new JsonArray();
                    foreach (JsonObject record in records)
                    {
                        if ((string)record["assocNum"] == assocNum)
                            found.Add(Pick(record, request["fields"]));
                    }
                    return Ok(found);
                default:
                    return Error("unknown method");
            }
        }

        private static JsonObject Pick(JsonObject item, JsonNode fields)
        {
            JsonObject picked = new JsonObject();
            foreach (JsonNode field in fields.AsArray())
                picked[(string)field] = item[(string)field]?.DeepClone();
            return picked;
        }

        private static JsonObject Ok(JsonNode result)
        {
            return new JsonObject { ["error"] = 0, ["result"] = result };
        }

        private static JsonObject Error(string reason)
        {
            return new JsonObject { ["error"] = 1, ["result"] = reason };
        }

        /// <summary>
        /// The first four bytes of MD5 over the data followed by the session's salt.
        /// </summary>
        private byte[] Signature(byte[] data, int length)
        {
            byte[] signed = new byte[length + 8];
            Array.Copy(data, signed, length);
            Array.Copy(salt, 0, signed, length, 8);
            return MD5.HashData(signed).AsSpan(0, 4).ToArray();
        }

        /// <summary>
        /// Reply frame: the host's first three bytes, L = status plus payload, status, payload,
        /// checksum.
        /// </summary>
        public static byte[] Reply(byte[] request, byte status, byte[] payload)
        {
            byte[] reply = new byte[payload.Length + 6];
            Array.Copy(request, reply, 3);
            reply[3] = (byte)(payload.Length + 1);
            reply[4] = status;
            Array.Copy(payload, 0, reply, 5, payload.Length);
            reply[reply.Length - 1] = Checksum(reply, reply.Length - 1);
            return reply;
        }

        public static byte Checksum(byte[] data, int length)
        {
            byte sum = 0;
            for (int i = 0; i < length; i++)
                sum += data[i];
            return sum;
        }

        private static void Read(SerialPort port, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = port.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }
    }
}
