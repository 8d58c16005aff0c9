/*
 * getTags fills these: CollectTime from a two-byte minute count, and DataValue as hex of the Len
 * bytes after five header bytes.
 */
namespace SensorHub.Servers.Commands.RALDEZACommands
{
    //数据上传TAG(60000200)
    public class UploadTag : Tag
    {
        public int BizType { get; set; }
        public int CollectInter { get; set; }
        public string CollectTime { get; set; }
        public int Len { get; set; }
        public string DataValue { get; set; }
    }
}
