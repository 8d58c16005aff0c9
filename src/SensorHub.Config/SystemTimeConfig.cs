/*
 * Returns a new array holding the input plus 12 bytes: OID, length 0006, then six local-clock
 * fields as one hex byte each, year modulo 100, so December becomes 0C.
 */
using System;
using System.Linq;

namespace SensorHub.Config
{
    public class SystemTimeConfig
    {
        public SystemTimeConfig(string json)
        {
        }

        //在bytes后附上系统时间TAG(10000051)：年月日时分秒
        public byte[] getConfig(byte[] bytes)
        {
            DateTime now = DateTime.Now;
            string time = string.Concat(new[] { now.Year % 100, now.Month, now.Day, now.Hour, now.Minute, now.Second }.Select(n => n.ToString("X2")));
            return bytes.Concat(Convert.FromHexString(ConfigBuild.buildTag("10000051", time))).ToArray();
        }
    }
}
