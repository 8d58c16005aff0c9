/*
 * state holds the first value byte, as Common.getTags reads it.
 */
namespace SensorHub.Servers.Commands.RALDEZACommands
{
    //通道2传感器状态TAG(60000302)：0正常，1失效，2异常
    public class SensorException1Tag : Tag
    {
        public int state { get; set; }
    }
}
