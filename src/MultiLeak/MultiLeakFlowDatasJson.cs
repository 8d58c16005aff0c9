using SensorHub.Servers.JsonFormat;

namespace SensorHub.MultiLeak
{
    public class MultiLeakFlowDatasJson : DatasJson
    {
        private double multiFlow1;
        private double multiForwardFlow1;
        private double multiBackwardFlow1;
        public double multiFlow { get => multiFlow1; set => multiFlow1 = value; }
        public double multiForwardFlow { get => multiForwardFlow1; set => multiForwardFlow1 = value; }
        public double multiBackwardFlow { get => multiBackwardFlow1; set => multiBackwardFlow1 = value; }

        public MultiLeakFlowDatasJson(string uptime, double multiForwardFlow, double multiBackwardFlow, double multiFlow)
        {
            this.uptime = uptime;
            this.multiFlow = multiFlow;
            this.multiForwardFlow = multiForwardFlow;
            this.multiBackwardFlow = multiBackwardFlow;
        }
    }
}
