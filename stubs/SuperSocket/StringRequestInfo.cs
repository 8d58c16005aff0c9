// Stand-in for SuperSocket.SocketBase (not served by any registry): only what SensorHub calls.
namespace SuperSocket.SocketBase.Protocol
{
    public class StringRequestInfo
    {
        public StringRequestInfo(string key, string body, string[] parameters)
        {
            Key = key;
            Body = body;
            Parameters = parameters;
        }

        public string Key { get; private set; }

        public string Body { get; private set; }

        public string[] Parameters { get; private set; }
    }
}
