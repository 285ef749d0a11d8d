// Stand-in for the licensing server that ValmeLinProxy (002) talks to. It grants no licence: every
// request read with 007's BRIVEVIOLicenceRequestMessage is answered with a
// BRIVEVIOLicenceResponseMessage carrying AllowContext = false and an error message.
// Wire format as ValmeLinProxy uses it: a 4-byte little-endian length, then the packet packed with
// the all-zero key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ValmeLin.Messages;

namespace LicensingServer
{
    public class LicenceRefusingServer
    {
        public const string RefusalMessage = "No licence is available: this licensing server grants none";

        Guid _key = Guid.Empty;
        TcpListener _listener;
        Thread _acceptThread;
        List<TcpClient> _clients = new List<TcpClient>();
        volatile bool _stopped;

        public int Port { get; private set; }

        public LicenceRefusingServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptThread = new Thread(_accept) { IsBackground = true, Name = "licence accept" };
            _acceptThread.Start();
        }

        public void Stop()
        {
            _stopped = true;
            _listener.Stop();
            lock (_clients)
            {
                foreach (var client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        void _accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                lock (_clients)
                    _clients.Add(client);
                new Thread(() => _serve(client)) { IsBackground = true, Name = "licence client" }.Start();
            }
        }

        void _serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                byte[] length = new byte[4];
                while (_readExactly(stream, length))
                {
                    byte[] packet = new byte[BitConverter.ToInt32(length, 0)];
                    if (!_readExactly(stream, packet))
                        break;

                    var request = new BRIVEVIOLicenceRequestMessage(packet, _key);
                    Console.WriteLine("licence request for context {0} (removed: {1}): refused", request.ContextId, request.IsRemoved);

                    var response = new BRIVEVIOLicenceResponseMessage(request.ContextId, false, RefusalMessage);
                    byte[] reply = response.GetPacket(_key);
                    stream.Write(BitConverter.GetBytes(reply.Length), 0, 4);
                    stream.Write(reply, 0, reply.Length);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidCastException e)
            {
                Console.WriteLine("bad licence request: " + e.Message);
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        static bool _readExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }
    }
}
