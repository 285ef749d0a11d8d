// Stand-in licensing server, started as: mono LicensingServer.exe [port]   (port defaults to 11010,
// the graphs' LicensingServerPort default). Listens on 127.0.0.1 and refuses every licence request.
using System;
using System.Threading;

namespace LicensingServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 11010;
            var server = new LicenceRefusingServer(port);
            server.Start();
            Console.WriteLine("licensing server (refuses every licence) listening on 127.0.0.1:{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
