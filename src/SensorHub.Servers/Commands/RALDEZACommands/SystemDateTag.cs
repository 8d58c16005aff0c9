/*
 * getTags formats CollectDate as yyyy-MM-dd from year-since-2000, month and day bytes.
 */
namespace SensorHub.Servers.Commands.RALDEZACommands
{
    //系统日期TAG(10000050)
    public class SystemDateTag : Tag
    {
        public string CollectDate { get; set; }
    }
}
