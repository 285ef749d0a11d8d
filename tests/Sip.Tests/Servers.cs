using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

/// <summary>
/// Starts and stops the real SIP servers the tests talk to, on 127.0.0.1 and a free port.
/// </summary>
static class Servers
{
    public static int FreeUdpPort()
    {
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }
    }

    public static Process Start(string file, string args, List<string> output)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        var process = Process.Start(psi);
        DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        process.OutputDataReceived += keep;
        process.ErrorDataReceived += keep;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// sipp (sip-tester) on 127.0.0.1 and a free port plays one call of a scenario from the test
    /// folder against a phone of line 1001; after the phone's steps sipp must end without an error.
    /// </summary>
    public static void AgainstSipp(string scenario, string password, Action<Phone> steps)
    {
        int port = FreeUdpPort();
        var output = new List<string>();
        Process sipp = Start("sipp", string.Format("-sf {0} -i 127.0.0.1 -p {1} -m 1 -nostdin -timeout 30s -timeout_error",
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, scenario), port), output);
        using (var media = new Media())
        using (var phone = new Phone("127.0.0.1:" + port, "1001", media, password))
        {
            try
            {
                steps(phone);
                Assert.True(sipp.WaitForExit(20000), "sipp still running");
                Assert.True(sipp.ExitCode == 0, "sipp: " + string.Join("\n", output));
            }
            finally
            {
                Stop(sipp);
            }
        }
    }

    /// <summary>
    /// SIGTERM, so kamailio's main process takes its children down with it.
    /// </summary>
    public static void Stop(Process process)
    {
        if (process == null || process.HasExited) return;
        using (var kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + process.Id) { UseShellExecute = false }))
            kill.WaitForExit();
        if (!process.WaitForExit(10000)) process.Kill();
        process.Dispose();
    }
}

/// <summary>
/// kamailio from Debian with its stock /etc/kamailio/kamailio.cfg, told on the command line to
/// listen on udp:127.0.0.1:Port only and to keep its runtime files in a temp folder.
/// </summary>
public sealed class Kamailio : IDisposable
{
    public int Port { get; private set; }
    public string HostPort { get { return "127.0.0.1:" + Port; } }

    readonly string _dir = Path.Combine(Path.GetTempPath(), "kamailio-" + Guid.NewGuid().ToString("N"));
    readonly List<string> _output = new List<string>();
    Process _process;

    public Kamailio()
    {
        Directory.CreateDirectory(_dir);
        Port = Servers.FreeUdpPort();
        _process = Servers.Start("kamailio", string.Format(
            "-f /etc/kamailio/kamailio.cfg -l udp:127.0.0.1:{0} -DD -E -n 2 -m 64 -M 8 -Y {1} -P {1}/kamailio.pid -w {1}",
            Port, _dir), _output);
        _waitUntilAnswering();
    }

    /// <summary>
    /// The stock config answers an OPTIONS to itself with 200.
    /// </summary>
    void _waitUntilAnswering()
    {
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            socket.ReceiveTimeout = 200;
            int local = ((IPEndPoint)socket.LocalEndPoint).Port;
            var until = DateTime.UtcNow.AddSeconds(20);
            var buffer = new byte[4096];
            while (DateTime.UtcNow < until && !_process.HasExited)
            {
                string options = string.Format(
                    "OPTIONS sip:{0} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{1};branch=z9hG4bK{2}\r\nMax-Forwards: 70\r\n" +
                    "From: <sip:probe@127.0.0.1>;tag=p\r\nTo: <sip:{0}>\r\nCall-ID: {2}\r\nCSeq: 1 OPTIONS\r\nContent-Length: 0\r\n\r\n",
                    HostPort, local, Guid.NewGuid().ToString("N"));
                socket.SendTo(Encoding.ASCII.GetBytes(options), new IPEndPoint(IPAddress.Loopback, Port));
                try
                {
                    int n = socket.Receive(buffer);
                    if (Encoding.ASCII.GetString(buffer, 0, n).StartsWith("SIP/2.0 200")) return;
                }
                catch (SocketException)
                {
                }
            }
        }
        throw new InvalidOperationException("kamailio did not start: " + string.Join("\n", _output));
    }

    public void Dispose()
    {
        Servers.Stop(_process);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
