// Stand-in SIP provisioning service, started as:
//   mono ProvisioningServer.exe <port> <provisionings.json>
// provisionings.json is a JSON array of { ProvisioningId, Start, End, Lines: [ { LineId,
// AuthorizationName, Password, Domain, Proxy } ] }. Listens on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace ProvisioningServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ProvisioningServer.exe <port> <provisionings.json>");
                return 2;
            }
            var provisionings = JsonConvert.DeserializeObject<List<Provisioning>>(File.ReadAllText(args[1]));
            var server = new ProvisioningHttpServer(int.Parse(args[0]), provisionings);
            server.Start();
            Console.WriteLine("provisioning server listening on http://127.0.0.1:{0}/", server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
