// Stand-in for SuperSocket.SocketBase (not served by any registry): only what SensorHub calls.
using System;
using System.Net.Sockets;
using System.Text;
using log4net;

namespace SuperSocket.SocketBase
{
    public abstract class AppSession<TAppSession, TRequestInfo>
        where TAppSession : AppSession<TAppSession, TRequestInfo>
    {
        internal TcpClient Client { get; private set; }

        public string SessionID { get; private set; }

        public ILog Logger { get; private set; }

        internal void Initialize(TcpClient client, ILog logger)
        {
            Client = client;
            Logger = logger;
            SessionID = Guid.NewGuid().ToString();
        }

        public void Send(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            Send(data, 0, data.Length);
        }

        public void Send(byte[] data, int offset, int length)
        {
            // Writes synchronously in this stub, whereas SuperSocket queues the data and sends it
            // asynchronously.
            Client.GetStream().Write(data, offset, length);
        }

        public void Close()
        {
            Client.Close();
        }
    }
}
