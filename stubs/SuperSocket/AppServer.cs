// Stand-in for SuperSocket.SocketBase (not served by any registry): a TCP listener on loopback that
// reads the command-line protocol (KEY P0 P1 ...\r\n) and runs the command whose class name is KEY.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using log4net;
using log4net.Config;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase
{
    public class AppServer<TAppSession>
        where TAppSession : AppSession<TAppSession, StringRequestInfo>, new()
    {
        private static readonly ILog logger = CreateLogger();
        private Dictionary<string, CommandBase<TAppSession, StringRequestInfo>> commands;
        private TcpListener listener;

        private static ILog CreateLogger()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(TAppSession).Assembly));
            return LogManager.GetLogger(typeof(TAppSession).Assembly, typeof(TAppSession).Name);
        }

        /// <summary>
        /// Returns nothing and binds only the loopback address in this stub, unlike SuperSocket,
        /// whose Setup(port) returns a bool and listens on any address.
        /// </summary>
        public void Setup(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            commands = typeof(TAppSession).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(CommandBase<TAppSession, StringRequestInfo>).IsAssignableFrom(t))
                .Select(t => (CommandBase<TAppSession, StringRequestInfo>)Activator.CreateInstance(t))
                .ToDictionary(c => c.Name);
        }

        /// <summary>
        /// Returns nothing here, unlike SuperSocket's Start, which returns whether the server
        /// started.
        /// </summary>
        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            TAppSession session = new TAppSession();
            session.Initialize(client, logger);
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                for (string line; (line = reader.ReadLine()) != null;)
                    Execute(session, line);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // the peer or the command closed the connection
            }
            client.Close();
        }

        private void Execute(TAppSession session, string line)
        {
            int space = line.IndexOf(' ');
            string key = space < 0 ? line : line.Substring(0, space);
            string body = space < 0 ? "" : line.Substring(space + 1);
            if (!commands.TryGetValue(key, out CommandBase<TAppSession, StringRequestInfo> command))
            {
                logger.Error("Unknown request: " + line);
                return;
            }
            try
            {
                command.ExecuteCommand(session, new StringRequestInfo(key, body, body.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            }
            catch (Exception ex)
            {
                logger.Error("Command " + key + " failed", ex);
            }
        }
    }
}
