// Stand-in for the SIP provisioning service's HTTP endpoint
//   GET {Url}Provisioning/GetLineCredentials?provisioning_id=<guid>
// as SipProvisioningProxyService (002) calls it. 200: all lines of the provisioning as a JSON array,
// turned into UTF-16 bytes, XORed with the 8-byte key the service's CryptoHelper uses, then base64.
// 404: no such provisioning; 420: not started yet; 421: expired; 400: no valid provisioning_id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ProvisioningServer
{
    public class ProvisioningHttpServer
    {
        static readonly byte[] _key = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

        HttpListener _listener = new HttpListener();
        Dictionary<Guid, Provisioning> _provisionings;
        Thread _thread;

        public int Port { get; private set; }

        /// <summary>
        /// Listens on 127.0.0.1:port; port 0 takes a free port.
        /// </summary>
        public ProvisioningHttpServer(int port, IEnumerable<Provisioning> provisionings)
        {
            _provisionings = provisionings.ToDictionary(p => p.ProvisioningId);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(_serve) { IsBackground = true, Name = "provisioning http" };
            _thread.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
        }

        void _serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    _answer(ctx);
                }
                catch (Exception e)
                {
                    Console.WriteLine("provisioning request failed: " + e.Message);
                }
            }
        }

        void _answer(HttpListenerContext ctx)
        {
            var response = ctx.Response;
            Guid provisioning_id;
            Provisioning provisioning;
            DateTime now = DateTime.UtcNow;

            if (ctx.Request.HttpMethod != "GET" || ctx.Request.Url.AbsolutePath != "/Provisioning/GetLineCredentials")
                _status(response, 404, "Not Found");
            else if (!Guid.TryParse(ctx.Request.QueryString["provisioning_id"], out provisioning_id))
                _status(response, 400, "Bad Request");
            else if (!_provisionings.TryGetValue(provisioning_id, out provisioning))
                _status(response, 404, "Not Found");
            else if (now < provisioning.Start.ToUniversalTime())
                _status(response, 420, "Provisioning Not Started");
            else if (now > provisioning.End.ToUniversalTime())
                _status(response, 421, "Provisioning Expired");
            else
            {
                string json = JsonConvert.SerializeObject(provisioning.Lines ?? new List<LineCredentials>());
                byte[] data = Encoding.Unicode.GetBytes(json);
                for (int i = 0; i < data.Length; i++)
                    data[i] = (byte)(data[i] ^ _key[i % _key.Length]);
                byte[] body = Encoding.ASCII.GetBytes(Convert.ToBase64String(data));

                response.StatusCode = 200;
                response.ContentType = "text/plain";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            Console.WriteLine("{0} {1} -> {2}", ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, response.StatusCode);
            response.Close();
        }

        static void _status(HttpListenerResponse response, int code, string description)
        {
            response.StatusCode = code;
            response.StatusDescription = description;
            response.ContentLength64 = 0;
        }
    }
}
