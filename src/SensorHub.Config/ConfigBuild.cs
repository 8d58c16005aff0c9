/*
 * Turns a device code and a JSON map of OID to hex value into downlink frame bytes, with one
 * OID-length-value TAG per property.
 */
using Newtonsoft.Json.Linq;

namespace SensorHub.Config
{
    public class ConfigBuild
    {
        //帧头(16字节)、系统时间TAG位置(12字节)，再为配置中每一项 {"OID": "值"} 生成一个TAG
        public static byte[] buildConfigFrame(string devCode, string json)
        {
            string tags = "";
            if (!string.IsNullOrEmpty(json))
            {
                foreach (JProperty property in JObject.Parse(json).Properties())
                    tags += buildTag(property.Name, (string)property.Value);
            }
            // Length counts bytes before any CRC: one TAG with value 0000 is 8 bytes, so 28 + 8 =
            // 36, written 0024.
            return System.Convert.FromHexString("01" + (28 + tags.Length / 2).ToString("X4") + devCode + new string('0', 14 + 24) + tags);
        }

        public static string buildTag(string oid, string value)
        {
            return oid + (value.Length / 2).ToString("X4") + value;
        }
    }
}
