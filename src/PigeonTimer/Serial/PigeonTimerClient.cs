/*
 * Speaks a framed request/reply protocol to a device over a serial port. Each outgoing frame is
 * built in the shared sendBuffer as four header bytes (0x6C, a second byte, a command byte and a
 * payload length) followed by the payload. Send appends a one-byte additive checksum, drains stale
 * input and writes the frame; recvBytes then polls the port into receiveBuffer until a whole reply
 * frame arrives and checks its checksum and status byte. Handshake and OpenSession store
 * handshakeKey and sessionToken, which Login hashes, while the JSON commands go out through tojson
 * and SendRequest with an MD5 tag over text plus md5Salt and come back through recvString, which
 * checks the same kind of tag. Every command reuses the same buffers and counters, so one call
 * must finish before another starts.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PigeonTimer.Serial
{
    internal class PigeonTimerClient
    {
        /// <summary>
        /// Null until OpenPort and again after ClosePort; Clear checks for null, but the send and
        /// receive paths use it directly and so need OpenPort to have run.
        /// </summary>
        SerialPort m_port = null;
        // send data
        public int sendLength = 0;
        /// <summary>
        /// Raised after each frame is written by Send.
        /// </summary>
        public event SentHandler Sent;
        public delegate void SentHandler();

        // buffer
        public byte[] deviceId = new byte[4];
        /// <summary>
        /// Filled by OpenSession from the first four bytes of its reply, or zeroed on a short
        /// reply, and hashed into the Login tag.
        /// </summary>
        public byte[] sessionToken = new byte[4];
        /// <summary>
        /// Copied from the first four bytes of the Handshake reply and hashed into the Login tag.
        /// </summary>
        public byte[] handshakeKey = new byte[4];
        /// <summary>
        /// Appended to the text before hashing in both SendRequest and recvString, so it must hold
        /// the same eight bytes the device uses; nothing in this class writes it.
        /// </summary>
        public byte[] md5Salt = new byte[8];
        /// <summary>
        /// Holds at most 255 bytes including the checksum Send appends, so header plus payload can
        /// be at most 254 bytes; sendLength is the index of the next free byte.
        /// </summary>
        public byte[] sendBuffer = new byte[255]; // 发送缓存
        /// <summary>
        /// One reply frame of at most 255 bytes; recvBytes throws once a frame would run past that.
        /// </summary>
        public byte[] receiveBuffer = new byte[255]; // 接收缓存

        // receive data
        public int receivedCount = 0;
        /// <summary>
        /// Raised as soon as a reply's declared length is reached, before its checksum and status
        /// are checked, so it fires even for replies that then throw.
        /// </summary>
        public event FrameReceivedHandler FrameReceived;
        public delegate void FrameReceivedHandler();

        /// <summary>
        /// Raised with the JSON text before it is encoded and sent.
        /// </summary>
        public event RequestHandler RequestSent;
        public delegate void RequestHandler(string str);

        /// <summary>
        /// Raised with the decoded reply text after its MD5 tag has passed or been skipped.
        /// </summary>
        public event ResponseHandler ResponseReceived;
        public delegate void ResponseHandler(string str);

        /// <summary>
        /// Set to "Y" only when OpenPort creates the port; Send writes nothing unless it holds that
        /// value.
        /// </summary>
        public string portState;

        // json id
        public int requestId = 0;
        /// <summary>
        /// When true tojson nests the arguments under "params"; when false it merges them into the
        /// top-level object.
        /// </summary>
        public bool wrapParams = false;

        // get loft clock info need cache datas
        public bool cacheEnabled = false;

        /// <summary>
        /// When false recvString skips comparing the MD5 tag but still strips its four bytes from
        /// the text.
        /// </summary>
        private bool md5Verify = true;

        public bool GetMd5Verify()
        {
            return md5Verify;
        }

        public void SetMd5Verify(bool value)
        {
            md5Verify = value;
        }

        /// <summary>
        /// The port is created only on the first call after construction or ClosePort; later calls
        /// keep the existing name and baud rate and only reopen it if closed.
        /// </summary>
        public void OpenPort(string portName, int baudRate)
        {
            if (m_port == null)
            {
                m_port = new System.IO.Ports.SerialPort(portName, baudRate);
                portState = "Y";
            }

            if (!m_port.IsOpen)
                m_port.Open();
        }

        /// <summary>
        /// Dropping the reference makes the next OpenPort build a new port with its new arguments.
        /// </summary>
        public void ClosePort()
        {
            if (m_port != null)
            {
                m_port.Close();
                m_port = null;
            }
        }

        #region "serial"
        /// <summary>
        /// Reads and discards every byte already waiting so that a later recvBytes starts at the
        /// beginning of a fresh reply; does nothing when no port exists.
        /// </summary>
        public void Clear()
        {
            if (m_port != null)
            {
                while (m_port.BytesToRead > 0)
                    ReadByte();
            }
        }

        private byte ReadByte()
        {
            return (byte)m_port.ReadByte();
        }

        /// <summary>
        /// Reads one frame and treats its payload as UTF-8 text followed by a four-byte tag.
        /// </summary>
        private string recvString()
        {
            byte[] recvdata = recvBytes();

            // A payload shorter than the four tag bytes cannot be split into text and tag.
            if (recvdata.Length < 4)
                throw new Exception("Protocol format error!");

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // Sized 256 because a frame fits in the 255-byte receive buffer: the payload is then
            // at most 249 bytes, the text at most 245, and text plus the eight salt bytes at most
            // 253.
            byte[] md5all = new byte[256];
            int md5length = 0;

            for (int i = 0; i < recvdata.Length - 4; i++)
            {
                md5all[md5length++] = recvdata[i];
            }

            //
            // calc md5
            //
            for (int i = 0; i < 8; i++)
                md5all[md5length++] = md5Salt[i];
            // Only the first four of the sixteen MD5 bytes over text plus salt are compared,
            // against the four tag bytes at the end of the payload.
            if (GetMd5Verify())
            {
                byte[] md5Value = md5.ComputeHash(md5all, 0, md5length);

                if (md5Value[0] != recvdata[recvdata.Length - 4]
                    || md5Value[1] != recvdata[recvdata.Length - 3]
                    || md5Value[2] != recvdata[recvdata.Length - 2]
                    || md5Value[3] != recvdata[recvdata.Length - 1])
                    throw new Exception("md5 verify failed!");
            }

            // Only the text part is decoded; the tag bytes are left out.
            string strRet = System.Text.Encoding.UTF8.GetString(recvdata, 0, recvdata.Length - 4);

            if (ResponseReceived != null)
                ResponseReceived(strRet);

            return strRet;
        }

        /// <summary>
        /// Reply layout: header bytes 0 to 3 with the length at index 3, a status byte at index 4,
        /// the payload, then one checksum byte; the length counts the status byte plus the payload.
        /// </summary>
        private byte[] recvBytes()
        {
            receivedCount = 0;
            int nCount = 0;

            // Each empty poll sleeps 50 ms and at most 40 are allowed, about two seconds of idle
            // time over the whole reply, since the counter is not reset when bytes arrive; running
            // out throws "Socket Error".
            while (nCount < 40)
            {
                if (m_port.BytesToRead <= 0)
                {
                    Thread.Sleep(50);
                    nCount++;
                    continue;
                }

                int recvbyte = m_port.ReadByte();

                if (receivedCount >= receiveBuffer.Length)
                    throw new Exception("Protocol format error!");

                receiveBuffer[receivedCount++] = (byte)recvbyte;

                // Example: a length byte of 3 completes the frame at 8 bytes (4 header, status, 2
                // payload, checksum), since 8 - 5 = 3; the smallest frame accepted is 6 bytes,
                // with length byte 1 and an empty payload.
                if (receivedCount >= 6
                    && receivedCount - 5 == receiveBuffer[3])
                {
                    // event
                    if (FrameReceived != null)
                        FrameReceived();

                    //
                    // crc
                    // 
                    if (receiveBuffer[receivedCount - 1] != calcChecksum(receiveBuffer, receivedCount - 1))
                    {
                        throw new Exception("CRC Error");
                    }

                    // A nonzero status byte aborts with its value in hex, e.g. 0x1F gives "Status
                    // Error:1F".
                    if (receiveBuffer[4] != 0)
                    {
                        throw new Exception("Status Error:" + receiveBuffer[4].ToString("X2"));
                    }

                    // The payload is the length minus the status byte, copied from index 5; the
                    // checksum byte is excluded.
                    byte[] recvdata = new byte[receiveBuffer[3] - 1];
                    Array.Copy(receiveBuffer, 5, recvdata, 0, recvdata.Length);

                    return recvdata;
                }
            }

            // message
            throw new Exception("Socket Error");
        }

        /// <summary>
        /// Appends the checksum over bytes 0 to sendLength-1 and writes the whole frame; callers
        /// build header and payload first and, when a reply is expected, call recvBytes or
        /// recvString afterwards.
        /// </summary>
        private void Send()
        {
            if (portState == "Y")
            {
                // calc checksum ，len to sendLength- 1
                byte checksum = calcChecksum(sendBuffer, sendLength);

                // add checksum
                sendBuffer[sendLength++] = checksum;

                // Draining input right before the write keeps leftover bytes from an earlier
                // exchange from being read as the reply to this frame.
                Clear();

                m_port.Write(sendBuffer, 0, sendLength);

                if (Sent != null)
                    Sent();
            }
        }
        #endregion

        #region "calc checksum"
        /// <summary>
        /// Byte addition wraps modulo 256; for the OpenSession header 0x6C + 0x21 + 0xC3 + 0x00 =
        /// 336, giving checksum 336 - 256 = 80 (0x50).
        /// </summary>
        private byte calcChecksum(byte[] data, int length)
        {
            byte checksum = 0;

            for (int i = 0; i < length; i++)
            {
                // add the char
                checksum += data[i];
            }

            return checksum;
        }

        /// <summary>
        /// The same wrapping sum over every byte of the array except the last, which equals
        /// calcChecksum with length data.Length - 1.
        /// </summary>
        private byte calcAsic(byte[] data)
        {
            byte asic = 0;
            for (int i = 0; i < data.Length - 1; i++)
            {
                asic += data[i];
            }

            return asic;
        }
        #endregion


        #region "Logic"
        #region "session"
        /// <summary>
        /// Sends deviceId as a four-byte payload and waits for the reply; key and checkBytes must
        /// each have at least four elements.
        /// </summary>
        public void Handshake(byte[] key, byte[] checkBytes)
        {
            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x21;
            sendBuffer[sendLength++] = 0xC1;
            sendBuffer[sendLength++] = 0x04;
            for (int i = 0; i < 4; i++)
            {
                sendBuffer[sendLength++] = deviceId[i];
            }

            Send();

            byte[] data = recvBytes();
            for (int i = 0; i < 4; i++)
            {
                // The first four payload bytes are kept both in handshakeKey and in the caller's
                // key array; the next four go to checkBytes, so the reply must carry at least eight
                // bytes.
                handshakeKey[i] = key[i] = data[i];
                checkBytes[i] = data[4 + i];
            }
        }

        /// <summary>
        /// The frame carries only the "IP,name" text; deviceId, handshakeKey, sessionToken and the
        /// fixed tag reach the device only through the four MD5 bytes after it. Those fields are
        /// read as they stand, so Handshake and OpenSession must have run first for them to hold
        /// the device's values.
        /// </summary>
        public void Login(string strIP, string name)
        {
            string openstr = strIP + "," + name;
            int length = 0;
            // Room for the text plus device id, handshake key, session token and the trailing
            // twelve-character ASCII tag.
            byte[] buf = new byte[openstr.Length + 4 + 4 + 4 + 12];

            length = 0;

            for (int i = 0; i < openstr.Length; i++)
            {
                // Each char is cast to a byte, keeping only its low eight bits, so non-ASCII
                // characters lose their high bits; the frame below uses the same cast, so hash
                // input and sent text match.
                buf[length++] = (byte)openstr[i];
            }

            for (int i = 0; i < 4; i++)
            {
                buf[length++] = deviceId[i];
            }

            for (int i = 0; i < 4; i++)
            {
                buf[length++] = handshakeKey[i];
            }

            for (int i = 0; i < 4; i++)
            {
                buf[length++] = sessionToken[i];
            }

            string flag = "WELNOREN2015";
            for (int i = 0; i < flag.Length; i++)
            {
                buf[length++] = (byte)flag[i];
            }


            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x21;
            sendBuffer[sendLength++] = 0xC2;
            // The length byte counts the text plus the four tag bytes; with the header and the
            // checksum the text can be at most 246 characters before sendBuffer runs out.
            sendBuffer[sendLength++] = (byte)(openstr.Length + 4);

            for (int i = 0; i < openstr.Length; i++)
            {
                sendBuffer[sendLength++] = (byte)openstr[i];
            }

            // Unlike SendRequest, this tag hashes buf without md5Salt.
            CalcMd5ForResult(buf, sendBuffer, sendLength);
            sendLength += 4;

            Send();

            // The reply is only checked for checksum and status; its payload is discarded.
            recvBytes();

        }

        /// <summary>
        /// Writes the first four bytes of the MD5 over the whole data array into buf from
        /// writeindex; the caller then advances its length by four.
        /// </summary>
        private void CalcMd5ForResult(byte[] data, byte[] buf, int writeindex)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            //
            // calc md5 and write into send buffer
            //
            byte[] md5Value = md5.ComputeHash(data);
            buf[writeindex] = md5Value[0];
            buf[writeindex + 1] = md5Value[1];
            buf[writeindex + 2] = md5Value[2];
            buf[writeindex + 3] = md5Value[3];
        }
        #endregion


        #region "request"
        /// <summary>
        /// Sends without waiting; each caller follows it with recvString, which reads and verifies
        /// the reply.
        /// </summary>
        public void SendRequest(string paras)
        {
            if (RequestSent != null)
                RequestSent(paras);


            byte[] value = System.Text.Encoding.UTF8.GetBytes(paras);

            sendLength = 0;

            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x21;
            sendBuffer[sendLength++] = 0xC0;
            // The length counts the payload plus the four-byte tag; the UTF-8 byte count, not the
            // character count, must stay at most 246 to fit sendBuffer.
            sendBuffer[sendLength++] = (byte)(value.Length + 4);

            Array.Copy(value, 0, sendBuffer, 4, value.Length);
            sendLength += value.Length;

            // Text followed by the eight salt bytes, the same input recvString rebuilds to verify
            // replies.
            byte[] valueMd5 = new byte[value.Length + 8];
            Array.Copy(value, 0, valueMd5, 0, value.Length);
            Array.Copy(md5Salt, 0, valueMd5, value.Length, 8);

            CalcMd5ForResult(valueMd5, sendBuffer, sendLength);
            sendLength += 4;

            Send();
        }
        #endregion

        //
        // LOFT
        //
        #region "loft info"
        public string GetLoftInfo(List<string> fields)
        {
            // Each getter in this group sends the requested field names and returns the reply's
            // JSON text unparsed.
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("fields", fields);
            SendRequest(tojson("getLoftInfo", buffer));
            string paras = recvString();

            return paras;
        }

        public string GetParams(List<string> fields)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("fields", fields);
            SendRequest(tojson("getParams", buffer));
            string paras = recvString();

            return paras;
        }

        public string GetClubInfo(List<string> fields)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("fields", fields);
            SendRequest(tojson("getClubInfo", buffer));
            string paras = recvString();

            return paras;
        }

        /// <summary>
        /// With cacheEnabled the caller's own dictionary gains a "cache" entry set to true;
        /// Dictionary.Add throws if that key is already present, including when the same dictionary
        /// is passed again.
        /// </summary>
        public void SetLoftInfo(Dictionary<string, object> paras)
        {
            // cache this info
            if (cacheEnabled)
                paras.Add("cache", true);

            SendRequest(tojson("setLoftInfo", paras));
            // The reply is read only for its frame and tag checks; its JSON content is not
            // inspected.
            recvString();
        }

        public void setParams(Dictionary<string, object> paras)
        {
            // Unlike SetLoftInfo and SetClubInfo, no "cache" entry is added here even when
            // cacheEnabled is set.
            SendRequest(tojson("setParams", paras));
            recvString();
        }

        public void SetClubInfo(Dictionary<string, object> paras)
        {
            // cache this info
            if (cacheEnabled)
                paras.Add("cache", true);

            SendRequest(tojson("setClubInfo", paras));
            recvString();
        }
        #endregion

        #region "pigeon info"
        public string SavePigeon(Dictionary<string, object> paras)
        {
            SendRequest(tojson("savePigeon", paras));
            string strRet = recvString();

            return strRet;
        }

        public string DeletePigeon(string assocNum)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("AssocNum", assocNum);
            SendRequest(tojson("deletePigeon", buffer));
            string strRet = recvString();

            return strRet;
        }

        /// <summary>
        /// The reply must be a JSON object whose "result" holds a number; its string form goes
        /// through int.Parse, so a missing key or non-numeric result throws.
        /// </summary>
        public int QueryPigeonCount(string filter)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("filter", filter);
            SendRequest(tojson("queryPigeon", buffer));
            string strret = recvString();
            Dictionary<string, object> data = (Dictionary<string, object>)JsonCodec.parseObject(strret);

            int nCount = int.Parse(data["result"].ToString());
            return nCount;
        }

        /// <summary>
        /// Returns the raw JSON reply for the record at index together with the named fields.
        /// </summary>
        public string getPigeonInfo(int index, List<string> fields)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("index", index);
            buffer.Add("fields", fields);
            SendRequest(tojson("getPigeonInfo", buffer));
            string strRet = recvString();

            return strRet;
        }
        #endregion

        #region "race"
        public string SaveRace(Dictionary<string, object> paras)
        {
            SendRequest(tojson("saveRace", paras));
            string strRet = recvString();

            return strRet;
        }

        public void DeleteRace(string raceCode)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("raceCode", raceCode);
            SendRequest(tojson("deleteRace", buffer));
            recvString();
        }

        public int QueryRaceCount(string filter)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("filter", filter);
            SendRequest(tojson("queryRace", buffer));
            string strret = recvString();
            Dictionary<string, object> data = (Dictionary<string, object>)JsonCodec.parseObject(strret);

            int nCount = int.Parse(data["result"].ToString());
            return nCount;
        }

        /// <summary>
        /// Unlike getPigeonInfo this parses the reply and returns only its "result" value, which
        /// must be a JSON object or the cast throws.
        /// </summary>
        public Dictionary<string, object> GetRaceInfo(int index, List<string> fields)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("index", index);
            buffer.Add("fields", fields);
            SendRequest(tojson("getRaceInfo", buffer));
            string strret = recvString();
            Dictionary<string, object> data = (Dictionary<string, object>)JsonCodec.parseObject(strret);

            Dictionary<string, object> results = (Dictionary<string, object>)data["result"];

            return results;
        }

        public string queryRaceRecord(string assocNum, List<string> fields)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("assocNum", assocNum);
            buffer.Add("fields", fields);
            SendRequest(tojson("queryRaceRecord", buffer));
            string strret = recvString();
            Dictionary<string, object> data = (Dictionary<string, object>)JsonCodec.parseObject(strret);

            // A present, nonzero "error" turns the reply into an exception carrying the "result"
            // text; otherwise the whole raw reply is returned.
            if (data.ContainsKey("error") && int.Parse(data["error"].ToString()) != 0)
                throw new Exception(data["result"].ToString());

            return strret;
        }
        #endregion

        #region "Other functions"
        /// <summary>
        /// Sends an empty payload; a reply of at least four bytes supplies sessionToken and, after
        /// it, an ASCII loft id, e.g. a ten-byte reply gives a six-character id. A shorter reply
        /// zeroes the token and returns an empty id.
        /// </summary>
        public string OpenSession()
        {
            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x21;
            sendBuffer[sendLength++] = 0xC3;
            sendBuffer[sendLength++] = 0x00;

            Send();

            string loftId;
            byte[] data = recvBytes();
            if (data.Length >= 4)
            {
                sessionToken[0] = data[0];
                sessionToken[1] = data[1];
                sessionToken[2] = data[2];
                sessionToken[3] = data[3];

                loftId = Encoding.ASCII.GetString(data, 4, data.Length - 4);
            }
            else
            {
                sessionToken[0] = 0;
                sessionToken[1] = 0;
                sessionToken[2] = 0;
                sessionToken[3] = 0;

                loftId = "";
            }

            return loftId;
        }

        /// <summary>
        /// One-byte payload; the reply is awaited only so that its checksum and status are checked.
        /// </summary>
        public void SendStatus(byte value)
        {
            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x21;
            sendBuffer[sendLength++] = 0xC6;
            sendBuffer[sendLength++] = 0x01;
            sendBuffer[sendLength++] = value;

            Send();

            recvBytes();
        }

        /// <summary>
        /// Raw UTF-8 text without an MD5 tag, and no reply is read; the next command's Send drains
        /// whatever answer has arrived.
        /// </summary>
        public void SendText(string value)
        {
            byte[] writeString = System.Text.Encoding.UTF8.GetBytes(value);

            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x21;
            sendBuffer[sendLength++] = 0xC4;
            // The length byte is the UTF-8 byte count cast to byte, and the payload fits
            // sendBuffer only up to 250 bytes.
            sendBuffer[sendLength++] = (byte)writeString.Length;
            for (int i = 0; i < writeString.Length; i++)
            {
                sendBuffer[sendLength++] = writeString[i];
            }

            Send();
        }

        /// <summary>
        /// Same count pattern as QueryPigeonCount, with logId and limit as the arguments.
        /// </summary>
        internal int QueryLogCount(int logId, int limit)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("logId", logId);
            buffer.Add("limit", limit);
            SendRequest(tojson("queryLog", buffer));
            string strret = recvString();
            Dictionary<string, object> data = (Dictionary<string, object>)JsonCodec.parseObject(strret);

            int nCount = int.Parse(data["result"].ToString());
            return nCount;
        }

        /// <summary>
        /// Returns the "result" object of the reply, as GetRaceInfo does.
        /// </summary>
        public Dictionary<string, object> GetLogInfo(int index)
        {
            Dictionary<string, object> buffer = new Dictionary<string, object>();
            buffer.Add("index", index);
            SendRequest(tojson("getLogInfo", buffer));
            string strret = recvString();
            Dictionary<string, object> data = (Dictionary<string, object>)JsonCodec.parseObject(strret);

            Dictionary<string, object> results = (Dictionary<string, object>)data["result"];

            return results;
        }

        /// <summary>
        /// Uses a different second header byte from the JSON commands and a two-byte zero payload;
        /// only checksum and status of the reply are checked.
        /// </summary>
        public void ResetDevice()
        {
            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x00;
            sendBuffer[sendLength++] = 0xA0;
            sendBuffer[sendLength++] = 0x02;
            sendBuffer[sendLength++] = 0x00;
            sendBuffer[sendLength++] = 0x00;

            Send();

            recvBytes();
        }

        /// <summary>
        /// Only payload bytes 4 to 7 form the result, as eight uppercase hex digits, e.g. 0x12 0xAB
        /// 0x00 0x05 gives "12AB0005"; bytes 0 to 3 are ignored.
        /// </summary>
        public string ReadSerialNumber()
        {
            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x00;
            sendBuffer[sendLength++] = 0xBD;
            sendBuffer[sendLength++] = 0x02;
            sendBuffer[sendLength++] = 0x07;
            sendBuffer[sendLength++] = 0x00;

            Send();

            byte[] data = recvBytes();
            if (data.Length >= 8)
            {
                string value = data[4].ToString("X2") + data[5].ToString("X2") + data[6].ToString("X2") + data[7].ToString("X2");

                return value;
            }
            else
                throw new Exception("Protocol format error!");
        }

        /// <summary>
        /// Reply bytes are taken as ASCII digit characters, not binary values: 0-1 hour, 2-3
        /// minute, 4-5 second, 7-8 day, 9-10 month and 11-12 the two-digit year, with byte 6
        /// skipped; they are rearranged as "20YY-MM-DD hh:mm:ss".
        /// </summary>
        internal string ReadClock()
        {
            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x56;
            sendBuffer[sendLength++] = 0x52;
            sendBuffer[sendLength++] = 0x00;

            Send();

            byte[] recvdata = recvBytes();

            if (recvdata.Length >= 13)
            {
                string Time = "";
                Time += "20";
                Time += ((char)recvdata[11]).ToString();
                Time += ((char)recvdata[12]).ToString();
                Time += "-";
                Time += ((char)recvdata[9]).ToString();
                Time += ((char)recvdata[10]).ToString();
                Time += "-";
                Time += ((char)recvdata[7]).ToString();
                Time += ((char)recvdata[8]).ToString();
                Time += " ";
                Time += ((char)recvdata[0]).ToString();
                Time += ((char)recvdata[1]).ToString();
                Time += ":";
                Time += ((char)recvdata[2]).ToString();
                Time += ((char)recvdata[3]).ToString();
                Time += ":";
                Time += ((char)recvdata[4]).ToString();
                Time += ((char)recvdata[5]).ToString();

                return Time;
            }
            else
                throw new Exception("Protocol format error!");
        }

        /// <summary>
        /// Unlike ReadClock's ASCII digits, these fields go out as binary bytes in year, month,
        /// day, hour, minute, second order; % 100 keeps the year's last two digits, and two zero
        /// bytes fill the payload to its declared eight.
        /// </summary>
        internal void SetClock(DateTime time)
        {
            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x56;
            sendBuffer[sendLength++] = 0xC2;
            sendBuffer[sendLength++] = 0x08;
            sendBuffer[sendLength++] = (byte)(time.Year % 100);
            sendBuffer[sendLength++] = (byte)time.Month;
            sendBuffer[sendLength++] = (byte)time.Day;
            sendBuffer[sendLength++] = (byte)time.Hour;
            sendBuffer[sendLength++] = (byte)time.Minute;
            sendBuffer[sendLength++] = (byte)time.Second;
            sendBuffer[sendLength++] = 0;
            sendBuffer[sendLength++] = 0;

            Send();

            recvBytes();
        }

        /// <summary>
        /// A reply of at least five bytes becomes the first byte in hex, a "~", then the next four
        /// bytes in hex plus a fifth when present, e.g. 01 02 03 04 05 gives "01~02030405"; bytes
        /// past index 5 are ignored.
        /// </summary>
        internal string ReadChipId()
        {
            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x00;
            sendBuffer[sendLength++] = 0x5F;
            sendBuffer[sendLength++] = 0x00;

            Send();

            byte[] recvdata = recvBytes();

            if (recvdata.Length >= 5)
            {
                string userid;

                if (recvdata.Length > 5)
                    userid = recvdata[0].ToString("X2") + "~" + recvdata[1].ToString("X2") + recvdata[2].ToString("X2")
                        + recvdata[3].ToString("X2") + recvdata[4].ToString("X2") + recvdata[5].ToString("X2");
                else
                    userid = recvdata[0].ToString("X2") + "~" + recvdata[1].ToString("X2") + recvdata[2].ToString("X2")
                        + recvdata[3].ToString("X2") + recvdata[4].ToString("X2");

                return userid;
            }
            else
                throw new Exception("Protocol format error!");
        }

        /// <summary>
        /// Chars are cast to single bytes and the length byte is the character count, so text over
        /// 250 characters overflows sendBuffer; the reply is read for its checks only.
        /// </summary>
        internal void SendTextBlock(string userinfo)
        {
            sendLength = 0;
            sendBuffer[sendLength++] = 0x6C;
            sendBuffer[sendLength++] = 0x54;
            sendBuffer[sendLength++] = 0x50;
            sendBuffer[sendLength++] = (byte)userinfo.Length;

            for (int i = 0; i < userinfo.Length; i++)
            {
                sendBuffer[sendLength++] = (byte)userinfo[i];
            }

            Send();

            recvBytes();
        }
        #endregion

        #endregion

        #region "json"

        /// <summary>
        /// Builds the request object in order: an optional "id", then "method", then the arguments.
        /// </summary>
        private string tojson(string cmd, Dictionary<string, object> para)
        {
            // Once requestId is nonzero each request uses it and then increments it, e.g. 5 then
            // 6; while it is 0 it stays 0 and no id is sent.
            Dictionary<string, object> buffer = new Dictionary<string, object>();

            // id
            if (requestId != 0)
                buffer.Add("id", requestId++);

            // method
            buffer.Add("method", cmd);

            // params
            if (wrapParams)
                buffer.Add("params", para);
            else
            {
                // Merging flattens the arguments into the top level, so an argument named
                // "method", or "id" when ids are sent, makes Dictionary.Add throw.
                foreach (string key in para.Keys)
                {
                    buffer.Add(key, para[key]);
                }
            }

            // Serialization of the assembled object is left to JsonCodec.createObject.
            string strRet = JsonCodec.createObject(buffer);

            return strRet;
        }
        #endregion
    }
}
