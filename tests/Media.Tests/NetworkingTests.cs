/*
 * Two networking tests run against loopback. The first starts a STUN-only turnserver process on a
 * free port and checks that a media stream from UdpMediaStreamFactory takes the reflexive endpoint
 * the server reports. The second resolves an IP literal through the RFC 3263 workflow. Each test
 * builds its own dispatcher and DNS manager and tears down its threads in finally.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BuildingBlocksForThreadedDesigns;
using HeartBeat;
using Logging;
using NetworkingUtils.Dns;
using NetworkingUtils.Dns.Rfc3263DnsResolve;
using NetworkingUtils.Stun;
using RtpStack;
using RtpStack.Audio;
using Xunit;

public class NetworkingTests
{
    static int FreeUdpPort()
    {
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            // Binding to port 0 lets the operating system pick an unused port; disposing the
            // socket releases it again so turnserver can bind it.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }
    }

    /// <summary>
    /// A media stream made by the factory joins the STUN manager; once enabled against coturn on
    /// 127.0.0.1 its inbound endpoint is the reflexive one the server saw.
    /// </summary>
    [Fact]
    public void StunBindingGivesTheReflexiveEndpoint()
    {
        int port = FreeUdpPort();
        var log = System.IO.Path.GetTempFileName();
        // With no shell in between, the Process object is turnserver itself, so Kill and HasExited
        // in finally act on it; its log goes to a temp file deleted afterwards.
        var server = Process.Start(new ProcessStartInfo("turnserver",
            string.Format("-n --stun-only --no-cli --no-tls --no-dtls -L 127.0.0.1 -p {0} --log-file {1} --no-stdout-log", port, log))
            { UseShellExecute = false });
        var dispatcher = new OwnThreadDispatcher("stun-test");
        // The clock ticks every 100 ms and drives the SynchronizedTimer handed to the STUN
        // manager.
        var time_source = new TimeSource(LogServices.Log, "stun-test-clock") { Resolution = TimeSpan.FromMilliseconds(100) };
        var driver = new HighPerfReceiverDriver();
        var dns = new DNSManager(dispatcher, 1);
        IMediaStream stream = null;
        try
        {
            time_source.Start();
            var manager = new StunClientManager(new SynchronizedTimer(LogServices.Log, time_source, dispatcher), dns);
            var factory = new UdpMediaStreamFactory(IPAddress.Loopback, manager, 0, 0, 40000, 49998);
            stream = factory.CreateAudioStream(new RtpReceiverPipelineFactory(RtpStack.Audio.RTPAudio.JitterBufferType.Null, driver, null),
                                               new NullAudioTransmitterSpecification());
            var bound = new ManualResetEventSlim();
            // InboundEndpointSet can fire before binding completes, so the event is set only once
            // an endpoint exists and the agent reports StunBindingComplete.
            stream.InboundEndpointSet += (s, e) => { if (stream.InboundEndpoint != null && ((SingleSocketMediaStreamBase)stream).StunAgent.CurrentState == StunAgentStateTag.StunBindingComplete) bound.Set(); };

            // The server needs a moment to listen; the agent resends unanswered requests.
            manager.StunServerHost = "127.0.0.1:" + port;
            // Enable is posted to the dispatcher rather than called on the test thread.
            dispatcher.BeginInvoke(() => manager.Enable());

            Assert.True(bound.Wait(TimeSpan.FromSeconds(10)));
            // Loopback has no address translation, so the server-reflexive address equals the
            // socket's own local endpoint.
            Assert.Equal(((SingleSocketMediaStreamBase)stream).Socket.LocalEndPoint, stream.InboundEndpoint);
        }
        finally
        {
            // The stream stays null if anything before its creation threw.
            if (stream != null)
                stream.Dispose();
            driver.Shutdown(true);
            dns.ShutDownThreads(true);
            time_source.Stop();
            dispatcher.Shutdown();
            if (!server.HasExited)
                server.Kill();
            // Waiting for exit keeps the log file from being deleted while turnserver may still
            // hold it.
            server.WaitForExit();
            System.IO.File.Delete(log);
        }
    }

    /// <summary>
    /// An IP literal needs no DNS: it resolves to itself with the transport's default port.
    /// </summary>
    [Fact]
    public void Rfc3263ResolvesAnIpLiteralTarget()
    {
        var dispatcher = new OwnThreadDispatcher("dns-test");
        var dns = new DNSManager(dispatcher, 1);
        try
        {
            IDnsQueryResult result = null;
            var done = new ManualResetEventSlim();
            var query = new RelayDnsRfc3263Query("127.0.0.1", (q, r) => { result = r; done.Set(); }) { ResolveDomain = true };
            new DnsRfc3263ResolveWorkflow(query, dns).Resolve(5060);

            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            // Single() also asserts that the literal yields exactly one result.
            var address = ((IDnsRfc_3263_QueryResult)result).Results.Single().Address;
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 5060), address);
        }
        finally
        {
            dns.ShutDownThreads(true);
            dispatcher.Shutdown();
        }
    }
}
