/*
 * Common.getTags sets state from the TAG's first value byte.
 */
namespace SensorHub.Servers.Commands.RALDEZACommands
{
    //通道1传感器状态TAG(60000301)：0正常，1失效，2异常
    public class SensorException0Tag : Tag
    {
        public int state { get; set; }
    }
}
