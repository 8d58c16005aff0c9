/*
 * Yields ConfigBuild's 28-byte base plus an 8-byte TAG 10000060 valued 0000: 36 bytes, length
 * field 0024, no CRC.
 */
using SensorHub.Config;

namespace SensorHub.Servers
{
    public class RaldezaSender
    {
        public RaldezaSender(RaldezaSession session)
        {
        }

        //433回复帧：帧头、系统时间TAG位置、已接收数据帧TAG(10000060)
        public byte[] build433RspConfigFrame(string devCode)
        {
            return ConfigBuild.buildConfigFrame(devCode, "{\"10000060\":\"0000\"}");
        }
    }
}
