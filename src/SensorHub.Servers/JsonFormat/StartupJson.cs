/*
 * Body of a startup message: bType with the software and hardware version strings, serialized by
 * Json.NET under these names.
 */
namespace SensorHub.Servers.JsonFormat
{
    public class StartupJson
    {
        public StartupJson(string bType, string softVersion, string hardVersion)
        {
            this.bType = bType;
            this.softVersion = softVersion;
            this.hardVersion = hardVersion;
        }

        public string bType { get; set; }
        public string softVersion { get; set; }
        public string hardVersion { get; set; }
    }
}
