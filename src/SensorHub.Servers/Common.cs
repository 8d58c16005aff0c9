/*
 * Static helpers for the device protocol: getTags splits a hex payload into typed Tags, the PDU
 * helpers map its first byte to an operation name and a reply code, CRC seals frames, and the send
 * methods pass results on over TCP, HTTP and Redis. Hex strings carry two characters per byte.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers.JsonFormat;

namespace SensorHub.Servers
{
    public class Common
    {
        /// <summary>
        /// Indexed by operation byte: PDU 0581 has high byte 05 and maps to TrapRequest.
        /// </summary>
        private static readonly string[] operTypes = { "Unknown", "GetRequest", "GetResponse", "SetRequest", "SetResponse", "TrapRequest", "TrapResponse", "OnlineRequest", "OnlineResponse", "StartupRequest", "StartupResponse" };
        private static readonly HttpClient httpClient = new HttpClient();

        //PDU类型的高字节为操作类型
        public static string getOpeTypeByPdu(string pduType)
        {
            // Two hex digits give 0 to 255, so only the upper bound is checked; 0x0B and above
            // read as Unknown, and non-hex digits throw FormatException.
            int type = Convert.ToInt32(pduType.Substring(0, 2), 16);
            return type < operTypes.Length ? operTypes[type] : operTypes[0];
        }

        //需要回复的请求返回回复的操作类型，否则返回0xff
        public static byte getRespOperType(string opt, bool is433)
        {
            // Each answered request gets the next code, 05 to 06, 07 to 08, 09 to 0A; every other
            // name gives 0xff, meaning no reply.
            switch (opt)
            {
                case "TrapRequest":
                    return 0x06;
                case "OnlineRequest":
                    return 0x08;
                case "StartupRequest":
                    return 0x0A;
                default:
                    return 0xff;
            }
        }

        //解析TAG：OID(4字节) 长度(2字节) 值
        public static List<Tag> getTags(string contentData, RaldezaSession session)
        {
            List<Tag> tags = new List<Tag>();
            int pos = 0;
            // A TAG header needs 12 hex characters; a shorter tail is ignored, while a length
            // longer than what remains makes Substring throw.
            while (pos + 12 <= contentData.Length)
            {
                string oid = contentData.Substring(pos, 8);
                int len = Convert.ToInt32(contentData.Substring(pos + 8, 4), 16);
                string value = contentData.Substring(pos + 12, len * 2);
                byte[] bytes = Convert.FromHexString(value);
                // Advanced before the switch so an unknown OID, which continues, is still stepped
                // over.
                pos += 12 + len * 2;
                Tag tag;
                switch (oid)
                {
                    case "10000050":
                        // The year byte counts from 2000; a month or day out of range makes
                        // DateTime throw.
                        tag = new SystemDateTag { CollectDate = new DateTime(2000 + bytes[0], bytes[1], bytes[2]).ToString("yyyy-MM-dd") };
                        break;
                    case "60000020":
                        tag = new CellTag { Cell = bytes[0] };
                        break;
                    case "60000200":
                        // For the test value 01 01E0 000F …: BizType 1, 0x01E0 = 480 minutes
                        // giving 08:00:00, interval 15, and DataValue the hex after those five
                        // bytes with Len = len − 5; minutes past a day wrap, as only the time of
                        // day is kept.
                        tag = new UploadTag
                        {
                            BizType = bytes[0],
                            CollectTime = DateTime.MinValue.AddMinutes(bytes[1] << 8 | bytes[2]).ToString("HH:mm:ss"),
                            CollectInter = bytes[3] << 8 | bytes[4],
                            DataValue = value.Substring(10),
                            Len = len - 5
                        };
                        break;
                    case "60000301":
                        tag = new SensorException0Tag { state = bytes[0] };
                        break;
                    case "60000302":
                        tag = new SensorException1Tag { state = bytes[0] };
                        break;
                    case "60000303":
                        tag = new SensorException2Tag { state = bytes[0] };
                        break;
                    default:
                        // Unknown OIDs are logged and left out of the result.
                        session.Logger.Info("未知TAG：oid：" + oid);
                        continue;
                }
                tag.Oid = oid;
                tags.Add(tag);
            }
            return tags;
        }

        //往第三方服务器发送JSON，连接不上时返回false
        public static bool SendMessage(string json)
        {
            // The setting must be host:port; a port that is not a number throws before the try.
            string[] server = ConfigurationManager.AppSettings["ThirdPartyServer"].Split(':');
            try
            {
                using (TcpClient client = new TcpClient(server[0], int.Parse(server[1])))
                {
                    // One connection per message, ended by a newline, so a reader can take one
                    // line per connection.
                    byte[] data = Encoding.UTF8.GetBytes(json + "\n");
                    client.GetStream().Write(data, 0, data.Length);
                }
                return true;
            }
            catch (SocketException)
            {
                // Only a failed connect or other SocketException becomes false; an IOException
                // while writing propagates.
                return false;
            }
        }

        //CRC-16/MODBUS，低字节在前附在帧尾
        public static byte[] CRC(byte[] data)
        {
            // MODBUS: start 0xFFFF, reflected polynomial 0xA001, no final XOR; 123456789 gives
            // 0x4B37, appended as 37 4B.
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            byte[] frame = new byte[data.Length + 2];
            data.CopyTo(frame, 0);
            frame[data.Length] = (byte)crc;
            frame[data.Length + 1] = (byte)(crc >> 8);
            return frame;
        }

        //通过电信平台给NB设备下发命令，返回Http状态码
        public static int SendNACommand(RaldezaSession session, string data, string deviceId)
        {
            string body = JsonConvert.SerializeObject(new { deviceId = deviceId, data = data });
            session.Logger.Info("电信平台下发命令：" + body);
            // Blocks until the platform answers; a non-success status comes back as a number,
            // while a failed connection throws.
            HttpResponseMessage response = httpClient.PostAsync(ConfigurationManager.AppSettings["NAPlatformUrl"], new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            return (int)response.StatusCode;
        }

        //设备已设置配置：往第三方发送SetResponse，并删除该配置
        public static void sendSetResponse(RaldezaSession session, string key, string devName)
        {
            RedisHelper redis = new RedisHelper(0);
            string config = redis.StringGet(key);
            //取不到配置（已删除或连接不上Redis）时不发送
            if (config == null)
                return;
            // devCode is the key's part before the first dash, 410000000001 for key
            // 410000000001-1, and the stored config is parsed so mBody nests as JSON, not a quoted
            // string.
            String json = JsonConvert.SerializeObject(new Json("SetResponse", devName, key.Split('-')[0], JsonConvert.DeserializeObject(config), DateTimeOffset.Now.ToUnixTimeMilliseconds()));
            if (SendMessage(json))
            {
                session.Logger.Info("往第三方发送数据：" + json);
            }
            else
            {
                session.Logger.Info("未连接上第三方服务器");
            }
            // Deleted whether or not the third party was reached, so a failed send is not repeated
            // from Redis.
            redis.KeyDelete(key);
        }
    }
}
