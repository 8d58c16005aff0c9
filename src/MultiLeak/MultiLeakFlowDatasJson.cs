/*
 * Carries one flow sample with its upload time; the constructor takes forward, backward, then
 * flow, the order in which FlowTagHandler appends readings to DataList.
 */
using SensorHub.Servers.JsonFormat;

namespace SensorHub.MultiLeak
{
    public class MultiLeakFlowDatasJson : DatasJson
    {
        public double multiFlow { get; set; }
        public double multiForwardFlow { get; set; }
        public double multiBackwardFlow { get; set; }

        public MultiLeakFlowDatasJson(string uptime, double multiForwardFlow, double multiBackwardFlow, double multiFlow)
        {
            this.uptime = uptime;
            this.multiFlow = multiFlow;
            this.multiForwardFlow = multiForwardFlow;
            this.multiBackwardFlow = multiBackwardFlow;
        }
    }
}
