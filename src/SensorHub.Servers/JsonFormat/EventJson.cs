/*
 * Body of an event message: bType and a list of event names such as MultiLeakFlowFail, serialized
 * under these names.
 */
using System.Collections.Generic;

namespace SensorHub.Servers.JsonFormat
{
    public class EventJson
    {
        public EventJson(string bType, List<string> events, string logTime)
        {
            this.bType = bType;
            this.events = events;
            this.logTime = logTime;
        }

        public string bType { get; set; }
        public List<string> events { get; set; }
        public string logTime { get; set; }
    }
}
