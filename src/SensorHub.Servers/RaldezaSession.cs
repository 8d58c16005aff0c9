/*
 * One per TCP connection; commands receive it with each parsed request.
 */
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;

namespace SensorHub.Servers
{
    public class RaldezaSession : AppSession<RaldezaSession, StringRequestInfo>
    {
        public string HubAddr { get; set; }
    }
}
