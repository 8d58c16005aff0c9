/*
 * Holds one noise sample together with the uptime string inherited from DatasJson, both set by the
 * constructor.
 */
using SensorHub.Servers.JsonFormat;

namespace SensorHub.MultiLeak
{
    public class MultiLeakNoiseDatasJson : DatasJson
    {
        public double multiNoise { get; set; }

        public MultiLeakNoiseDatasJson(string uptime, double multiNoise)
        {
            this.uptime = uptime;
            this.multiNoise = multiNoise;
        }
    }
}
