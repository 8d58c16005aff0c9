/*
 * Reads the Port app setting, starts a RaldezaSession server on that port, then parks the main
 * thread forever so the process keeps serving.
 */
using System;
using System.Configuration;
using System.Threading;
using SuperSocket.SocketBase;
using SensorHub.Servers;

namespace SensorHub
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(ConfigurationManager.AppSettings["Port"]);
            AppServer<RaldezaSession> appServer = new AppServer<RaldezaSession>();
            appServer.Setup(port);
            appServer.Start();
            Console.WriteLine("服务器已启动，监听端口：" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
