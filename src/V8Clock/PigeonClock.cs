/*
 * Wraps a serial-port pigeon timer client behind methods that return short JSON-style strings.
 * OpenPort must run first: it builds the shared client, wires its events and opens the port at
 * 9600 baud. Every public data method then calls DeviceCheck, which opens a session, derives a
 * 16-character session key from the unit's token with DES, and runs a handshake whose MD5 digest
 * is checked and partly stored in the client. The method then sends a text line, makes one library
 * request, and turns a null client or any exception into {"result":"fail"}.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;

using PigeonTimer.Serial; //Lib


namespace V8Clock
{
    public class PigeonClock
    {

        /// <summary>
        /// Created anew by each OpenPort call; every other method tests it for null before use, so
        /// nothing reaches the device before a port has been opened.
        /// </summary>
        private PigeonTimerClient client;
        /// <summary>
        /// Sixteen uppercase hex characters built by LoadSessionKey; Authenticate appends them to
        /// the hashed data, so it must be set first.
        /// </summary>
        private string sessionKey;
        private string unitId;
        /// <summary>
        /// Handshake key bytes as text, for example bytes 0x0A,0xFF,0x01,0x20 give "0A FF 01 20";
        /// Authenticate stores this even when the check fails.
        /// </summary>
        private string handshakeText;

        private const int FlagBit2 = 4;
        private const int FlagBit1 = 2;
        private const int FlagBit0 = 1;
        private const int FlagBit6 = 64;
        private const int FlagBit5 = 32;
        /// <summary>
        /// Number of hex characters kept from the DES output, which is also how many bytes
        /// Authenticate appends after its 12 fixed bytes.
        /// </summary>
        private const int KeyLength = 16;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpenPort(string strComPort)
        {
            // Closes any client from an earlier call before it is replaced, so the old port is
            // released before a new one is opened.
            ClosePort();
            client = new PigeonTimerClient();
            client.Sent += OnSent;
            client.FrameReceived += OnFrameReceived;
            client.RequestSent += OnRequestSent;
            client.ResponseReceived += OnResponseReceived;

            try
            {
                client.OpenPort(strComPort, 9600);
                return true;
            }
            catch (Exception)
            {
                // The failed client stays in the field, so later calls still reach it and depend
                // on their own catch blocks to return failure.
                client.ClosePort();
                return false;
            }

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ClosePort()
        {
            try
            {
                // With no port opened yet there is nothing to close, and the method still reports
                // true.
                if (client != null)
                {
                    client.ClosePort();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeviceCheck()
        {
            // Stays false when the client is null, because neither branch inside the null check
            // runs then.
            bool blRet = false;
            try
            {
                if (client != null)
                {
                    // Authenticate hashes the session key and token that LoadSessionKey prepares,
                    // so this order is required.
                    if (LoadSessionKey()) //會取得UNID
                    {
                        blRet = Authenticate();
                    }
                    else
                    {
                        blRet = false;
                    }
                }
            }
            catch (Exception)
            {
                blRet = false;
            }
            return blRet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetPigeonCount()
        {
            // The result is discarded, so the request below is sent whether or not authentication
            // passed.
            DeviceCheck();
            string strRet = "";
            try
            {
                if (client != null)
                {
                    client.SendText("Get Pigeon Count");
                    // The count is placed in the JSON unquoted, for example 12 gives
                    // {"result":12}.
                    int intPigeonCount = client.QueryPigeonCount("");
                    strRet = "{\"result\":" + intPigeonCount.ToString() + "}";
                }
                else
                {
                    strRet = "{\"result\":\"fail\"}";
                }
            }
            catch (Exception)
            {
                strRet = "{\"result\":\"fail\"}";
            }
            return strRet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetPigeonInfo(int indexPigeon)
        {
            DeviceCheck();
            string strRet;
            try
            {
                if (client != null)
                {
                    client.SendText("Get Pigeon Data "+ indexPigeon.ToString());
                    // Names the fields the library is asked to return for the pigeon at this
                    // index; its string reply is returned unchanged.
                    List<string> aryKeys = new List<string>();
                    aryKeys.Add("Uid");
                    aryKeys.Add("EringNum");
                    aryKeys.Add("AssocNum");
                    aryKeys.Add("Assigned");
                    aryKeys.Add("Test");
                    aryKeys.Add("AssocCode");
                    aryKeys.Add("Color");
                    aryKeys.Add("Year");
                    aryKeys.Add("Sex");
                    aryKeys.Add("RegNum");
                    aryKeys.Add("UpdateTime");
                    strRet = client.getPigeonInfo(indexPigeon, aryKeys);
                }
                else
                {
                    strRet = "{\"result\":\"fail\"}";
                }
            }
            catch (Exception)
            {
                strRet = "{\"result\":\"fail\"}";
            }
            return strRet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string DelPigeonInfo(string strAssocNum)
        {
            DeviceCheck();
            string strRet;
            try
            {
                if (client != null)
                {
                    client.SendText("Delete Pigeon Data "+ strAssocNum);
                    strRet = client.DeletePigeon(strAssocNum);
                }
                else
                {
                    strRet = "{\"result\":\"fail\"}";
                }
            }
            catch (Exception)
            {
                strRet = "{\"result\":\"fail\"}";
            }
            return strRet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SavePigeonInfo(
            string strUid,
            string strAssocNum,
            string strEringNum,
            bool blAssigned,
            bool blTest,
            string strAssocCode,
            string strColor,
            int intYear,
            bool blSex,
            string strRegNum
            )
        {
            DeviceCheck();
            string strRet;
            try
            {
                if (client != null)
                {
                    client.SendText("Save Pigeon Data " + strAssocNum);
                    // Dictionary.Add throws on a repeated key, which would land in the catch and
                    // return fail, so each key must appear only once.
                    Dictionary<string,object> args = new Dictionary<string, object>();
                    args.Add("Uid", strUid);
                    args.Add("EringNum", strEringNum);
                    args.Add("Assigned", blAssigned);
                    args.Add("Test", blTest);
                    args.Add("AssocCode", strAssocCode);
                    args.Add("Color", strColor);
                    args.Add("Year", intYear);
                    args.Add("Sex", blSex);
                    args.Add("RegNum", strRegNum);
                    args.Add("assocNum", strAssocNum);

                    strRet = client.SavePigeon(args);   
                }
                else
                {
                    strRet = "{\"result\":\"fail\"}";
                }

            }
            catch (Exception)
            {
                strRet = "{\"result\":\"fail\"}";
            }
            return strRet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string QueryPigeonResult(string strAssocNum)
        {
            DeviceCheck();
            string strRet;
            try
            {
                if (client != null)
                {
                    client.SendText("Query Pigeon Result " + strAssocNum);
                    // Uses the same queryRaceRecord call as QueryPigeonMarked; only this field
                    // list differs, selecting return-time fields instead of marking fields.
                    List<string> args = new List<string>();
                    args.Add("assocNum");
                    args.Add("eringNum");
                    args.Add("RaceCode");
                    args.Add("BackTimeEring");
                    args.Add("BackTimeUid");
                    args.Add("BackHomeLat");
                    args.Add("BackHomeLon");
                    args.Add("UidBack");
                    args.Add("RandNumberBack");

                    strRet = client.queryRaceRecord(strAssocNum, args);
                }
                else
                {
                    strRet = "{\"result\":\"fail\"}";
                }
            }
            catch (Exception)
            {
                strRet = "{\"result\":\"fail\"}";
            }
            return strRet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string QueryPigeonMarked(string strAssocNum)
        {
            DeviceCheck();
            string strRet;
            try
            {
                if (client != null)
                {
                    client.SendText("Query Pigeon Marked " + strAssocNum);
                    // Selects the marking-time fields for the same association number, passed to
                    // the call that QueryPigeonResult also uses.
                    List<string> args = new List<string>();
                    args.Add("assocNum");
                    args.Add("eringNum");
                    args.Add("RaceCode");
                    args.Add("MarkTime");
                    args.Add("UidMarked");
                    args.Add("markReaderId");
                    args.Add("MarkAuthKey");
                    args.Add("RandNumMarked");

                    strRet = client.queryRaceRecord(strAssocNum, args);
                }
                else
                {
                    strRet = "{\"result\":\"fail\"}";
                }
            }
            catch (Exception)
            {
                strRet = "{\"result\":\"fail\"}";
            }
            return strRet;
        }

        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool LoadSessionKey()
        {
            try
            {
                if (client != null)
                {
                    // Opening the session fills client.sessionToken, whose first four bytes are
                    // read next.
                    client.OpenSession();
                    // Each of the first four token bytes becomes two uppercase hex digits, for
                    // example 0x01,0xAB,0x00,0x7F give "01AB007F", eight characters in all.
                    string strUNID = client.sessionToken[0].ToString("X2") + client.sessionToken[1].ToString("X2") + client.sessionToken[2].ToString("X2") + client.sessionToken[3].ToString("X2");
                    unitId = strUNID;

                    // Fixed key and IV with the provider's default CBC mode and PKCS7 padding, so
                    // the same unit id always yields the same session key.
                    var des = new System.Security.Cryptography.DESCryptoServiceProvider();
                    des.Key = new byte[] { 0x46, 0x2B, 0x73, 0x34, 0x64, 0x11, 0x0E, 0x79 };
                    des.IV = new byte[8];

                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(strUNID);

                    var ms = new System.IO.MemoryStream();
                    var cryptStream = new System.Security.Cryptography.CryptoStream(ms, des.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);

                    cryptStream.Write(bytes, 0, bytes.Length);
                    // The eight ASCII bytes fill one DES block exactly, so PKCS7 adds a whole
                    // padding block and the ciphertext is 16 bytes, 32 hex characters.
                    cryptStream.FlushFinalBlock();
                    StringBuilder stringBuilder = new StringBuilder();
                    foreach (byte theByte in ms.ToArray())
                    {
                        stringBuilder.AppendFormat("{0:X2}", theByte);
                    }

                    //key
                    sessionKey = stringBuilder.ToString().Substring(0, KeyLength); //使用十六位密碼      
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Authenticate()
        {
            try
            {
                if (client != null)
                {
                    byte[] key = new byte[4];
                    byte[] checkBytes = new byte[4];
                    // Fixed values written into the client's device id before the handshake; they
                    // also form the first four bytes of the hashed data.
                    client.deviceId[0] = 11;
                    client.deviceId[1] = 22;
                    client.deviceId[2] = 33;
                    client.deviceId[3] = 44;


                    // The two four-byte buffers are read after this call as the device's key and
                    // check bytes.
                    client.Handshake(key, checkBytes);
                    string keyText = string.Format("{0:X2} {1:X2} {2:X2} {3:X2}", key[0], key[1], key[2], key[3]);

                    //Construct encode string
                    byte[] signedData = new byte[255];
                    {
                        // Hashed layout: bytes 0–3 device id, 4–7 handshake key, 8–11 session
                        // token, then the session key's characters from byte 12.
                        signedData[0] = client.deviceId[0];
                        signedData[1] = client.deviceId[1];
                        signedData[2] = client.deviceId[2];
                        signedData[3] = client.deviceId[3];
                        signedData[4] = key[0];
                        signedData[5] = key[1];
                        signedData[6] = key[2];
                        signedData[7] = key[3];
                        signedData[8] = client.sessionToken[0];
                        signedData[9] = client.sessionToken[1];
                        signedData[10] = client.sessionToken[2];
                        signedData[11] = client.sessionToken[3];

                        //提取密钥 放到数组上
                        for (int i = 0; i < sessionKey.Length; i++)
                        {
                            // Each hex character is stored as its own character code; with 16
                            // characters this fills bytes 12 to 27 of the 255-byte buffer.
                            signedData[12 + i] = (byte)sessionKey[i];
                        }
                    }

                    var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    // Hashes only the filled prefix, 12 + 16 = 28 bytes, not the whole buffer.
                    byte[] digest = md5.ComputeHash(signedData, 0, 12 + sessionKey.Length);
                    for (int j = 0; j < 8; j++)
                    {
                        // Digest bytes 4 to 11 become the client's salt; this happens before the
                        // comparison, so the salt changes even when authentication fails.
                        client.md5Salt[j] = digest[4 + j];
                    }
                    handshakeText = keyText;
                    // Authentication passes only when all four check bytes from the device equal
                    // digest bytes 0 to 3.
                    if (checkBytes[0] != digest[0] || checkBytes[1] != digest[1] || checkBytes[2] != digest[2] || checkBytes[3] != digest[3])
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }

                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

        }



        /// <summary>
        /// Subscribed in OpenPort along with the three handlers below; this one does nothing with
        /// the request text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRequestSent(string request)
        {

        }

        /// <summary>
        /// Subscribed to ResponseReceived; the response text is not used.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnResponseReceived(string response)
        {

        }

        /// <summary>
        /// Subscribed to Sent; it has no body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSent()
        {

        }

        /// <summary>
        /// Subscribed to FrameReceived; it has no body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnFrameReceived()
        {

        }


        public static string _data;

    }
}
