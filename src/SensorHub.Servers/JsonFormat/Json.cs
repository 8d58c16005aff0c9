/*
 * Envelope of a message to the third party; Json.NET keeps these lowercase names, mBody nests any
 * object as JSON, and sendSetResponse fills ts with Unix milliseconds.
 */
namespace SensorHub.Servers.JsonFormat
{
    public class Json
    {
        public Json(string mType, string devType, string devCode, object mBody, long ts)
        {
            this.mType = mType;
            this.devType = devType;
            this.devCode = devCode;
            this.mBody = mBody;
            this.ts = ts;
        }

        public string mType { get; set; }
        public string devType { get; set; }
        public string devCode { get; set; }
        public object mBody { get; set; }
        public long ts { get; set; }
    }
}
