using SensorHub.Servers.JsonFormat;

namespace SensorHub.MultiLeak
{
    public class MultiLeakNoiseDatasJson : DatasJson
    {
        private double multiNoise1;
        public double multiNoise { get => multiNoise1; set => multiNoise1 = value; }

        public MultiLeakNoiseDatasJson(string uptime, double multiNoise)
        {
            this.uptime = uptime;
            this.multiNoise = multiNoise;
        }
    }
}
