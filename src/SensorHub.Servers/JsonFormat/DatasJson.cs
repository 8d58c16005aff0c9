/*
 * One datas entry; uptime is the only field declared here.
 */
namespace SensorHub.Servers.JsonFormat
{
    public class DatasJson
    {
        public string uptime { get; set; }
    }
}
