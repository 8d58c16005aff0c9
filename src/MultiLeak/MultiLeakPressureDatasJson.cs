/*
 * Pairs a single pressure value with the uptime string inherited from DatasJson, both assigned at
 * construction.
 */
using SensorHub.Servers.JsonFormat;

namespace SensorHub.MultiLeak
{
    public class MultiLeakPressureDatasJson : DatasJson
    {
        public double multiPressure { get; set; }

        public MultiLeakPressureDatasJson(string uptime, double multiPressure)
        {
            this.uptime = uptime;
            this.multiPressure = multiPressure;
        }
    }
}
