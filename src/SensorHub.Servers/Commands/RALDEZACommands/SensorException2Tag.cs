/*
 * Filled by Common.getTags with the TAG's first value byte.
 */
namespace SensorHub.Servers.Commands.RALDEZACommands
{
    //通道3传感器状态TAG(60000303)：0正常，1失效，2异常
    public class SensorException2Tag : Tag
    {
        public int state { get; set; }
    }
}
