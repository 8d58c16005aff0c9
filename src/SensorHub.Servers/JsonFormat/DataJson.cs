/*
 * Body of a data message, written by Json.NET under these exact names; the tests expect cell -1 or
 * datas null in some uploads.
 */
using System.Collections.Generic;

namespace SensorHub.Servers.JsonFormat
{
    public class DataJson
    {
        public DataJson(string bType, int cell, List<DatasJson> datas, string logTime)
        {
            this.bType = bType;
            this.cell = cell;
            this.datas = datas;
            this.logTime = logTime;
        }

        public string bType { get; set; }
        public int cell { get; set; }
        public List<DatasJson> datas { get; set; }
        public string logTime { get; set; }
    }
}
