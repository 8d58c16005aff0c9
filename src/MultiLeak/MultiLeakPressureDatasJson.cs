using SensorHub.Servers.JsonFormat;

namespace SensorHub.MultiLeak
{
    public class MultiLeakPressureDatasJson : DatasJson
    {
        private double multiPressure1;
        public double multiPressure { get => multiPressure1; set => multiPressure1 = value; }

        public MultiLeakPressureDatasJson(string uptime, double multiPressure)
        {
            this.uptime = uptime;
            this.multiPressure = multiPressure;
        }
    }
}
