using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using DomainModel;
using RtpStack;
using RtpStack.Audio;
using RtpStack.Audio.MediaSinks;
using RtpStack.Audio.MediaSource;
using RtpStack.Audio.RTPAudio;
using SipStack;
using SipStack.Transport;
using Xunit;

/// <summary>
/// The states one object raised, in order; waits on them instead of sleeping.
/// </summary>
sealed class Seen<T>
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    readonly List<T> _items = new List<T>();

    public void Add(T item)
    {
        lock (_items)
        {
            _items.Add(item);
            Monitor.PulseAll(_items);
        }
    }

    public T[] Items { get { lock (_items) return _items.ToArray(); } }

    /// <summary>
    /// Waits until item has been raised count times.
    /// </summary>
    public void WaitFor(T item, int count = 1)
    {
        var until = DateTime.UtcNow + Wait;
        lock (_items)
        {
            while (_items.Count(i => i.Equals(item)) < count)
            {
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    throw new TimeoutException(string.Format("{0} not seen; seen: {1}", item, string.Join(", ", _items)));
                Monitor.Wait(_items, left);
            }
        }
    }
}

/// <summary>
/// One SipTelephony with one line, its domain and proxy pointed at the server under test. The
/// caller side sends DTMF, the callee side detects it, through the default pipelines.
/// </summary>
sealed class Phone : IDisposable
{
    public readonly SipTelephony Telephony = new SipTelephony();
    public readonly SipLineConfiguration Line;
    public readonly Seen<RegistrationState> RegistrationStates = new Seen<RegistrationState>();
    public ILineRegistration Registration;
    public ICall Inbound;
    public readonly Seen<CallState> InboundStates = new Seen<CallState>();
    readonly ManualResetEvent _inboundArrived = new ManualResetEvent(false);

    public Phone(string host_port, string line_id, Media media, string password = "")
    {
        Line = new SipLineConfiguration(line_id, line_id, password);
        Telephony.Domain = host_port;
        Telephony.Proxy = host_port;

        var sender = new RtpSenderPipelineFactory(media.TransmitterDriver);
        sender.AddMediaSourceSpecification(new SilenceSenderSourceSpecification(Telephony.UaCoreDispatcher));
        sender.AddMediaSourceSpecification(new DTMFSenderSourceSpecification(Telephony.UaCoreDispatcher));
        Telephony.DefaultAudioTransmitterSpec = sender;
        var receiver = new RtpReceiverPipelineFactory(JitterBufferType.AlmostReal, media.ReceiverDriver, media.RtpDispatcher);
        receiver.AddMediaSinkSpecification(new DTMFDetectorSinkSpecification(Telephony.UaCoreDispatcher), null, false);
        Telephony.DefaultAudioReceiverSpec = receiver;

        // As WaitForCall does: the call is run when it arrives.
        Telephony.InboundCall += (s, e) =>
        {
            Inbound = e.Reference;
            Inbound.StateChanged += (s2, e2) => InboundStates.Add(e2.NewState);
            Inbound.Run();
            _inboundArrived.Set();
        };
    }

    public void Register()
    {
        Registration = Telephony.MakeRegistration(Line);
        Registration.StateChanged += (s, e) => RegistrationStates.Add(e.NewState);
        Registration.Register();
        RegistrationStates.WaitFor(RegistrationState.Registered);
    }

    public ICall Call(string target, Seen<CallState> states)
    {
        ICall call = Telephony.MakeCall(Line, target);
        call.StateChanged += (s, e) => states.Add(e.NewState);
        call.Run();
        return call;
    }

    public ICall WaitForInbound()
    {
        Assert.True(_inboundArrived.WaitOne(TimeSpan.FromSeconds(20)), "no inbound call");
        return Inbound;
    }

    /// <summary>
    /// A line still registered is unregistered first, so kamailio keeps no binding to a closed port.
    /// </summary>
    public void Dispose()
    {
        if (Registration != null && Registration.State == RegistrationState.Registered)
        {
            Registration.Unregister();
            RegistrationStates.WaitFor(RegistrationState.Removed);
        }
        Telephony.ShutDown();
    }
}

/// <summary>
/// The RTP drivers a host keeps for its calls (StaticTelephonyManager's part).
/// </summary>
sealed class Media : IDisposable
{
    public readonly HighPerfReceiverDriver ReceiverDriver = new HighPerfReceiverDriver();
    public readonly HighPerfTransmitterDriver TransmitterDriver = new HighPerfTransmitterDriver();
    public readonly RTPReceiverDispatcher RtpDispatcher = new RTPReceiverDispatcher();

    public void Dispose()
    {
        ReceiverDriver.Shutdown(true);
        TransmitterDriver.Shutdown(true);
        RtpDispatcher.Shutdown();
    }
}

/// <summary>
/// Each test gets its own kamailio, so no binding or transaction of another test is left in it.
/// </summary>
public class SipTelephonyTests : IDisposable
{
    readonly Kamailio _kamailio = new Kamailio();
    readonly Media _media = new Media();
    readonly Phone _a, _b;

    public SipTelephonyTests()
    {
        _a = new Phone(_kamailio.HostPort, "1001", _media);
        _b = new Phone(_kamailio.HostPort, "1002", _media);
        _a.Register();
        _b.Register();
    }

    public void Dispose()
    {
        _a.Dispose();
        _b.Dispose();
        _media.Dispose();
        _kamailio.Dispose();
    }

    /// <summary>
    /// Calls 1002 from 1001 and answers it; both sides then are in the call.
    /// </summary>
    ICall _establish(Seen<CallState> caller_states)
    {
        ICall call = _a.Call("1002", caller_states);
        ICall inbound = _b.WaitForInbound();
        _b.InboundStates.WaitFor(CallState.LocalNotAnswered);
        inbound.Answer();
        caller_states.WaitFor(CallState.InCall);
        _b.InboundStates.WaitFor(CallState.InCall);
        return call;
    }

    [Fact]
    public void AnsweredCallCarriesDtmfAndCallerHangupEndsBothSides()
    {
        var caller = new Seen<CallState>();
        ICall call = _establish(caller);

        var detector = ((AudioRtpReceiver)_b.Inbound.AudioStream.Receiver).GetMediaSink<DTMFDetectorSink>();
        var detected = new ManualResetEvent(false);
        _b.Telephony.UaCoreDispatcher.Invoke(() =>
        {
            detector.DTMFDetected += (s, e) => detected.Set();
            detector.StartDetect("5", false);
        });
        var source = ((AudioRtpTransmitter)call.AudioStream.Transmitter).GetMediaSource<DTMFSenderSource>();
        _a.Telephony.UaCoreDispatcher.Invoke(() => source.SendDTMF("5", 400, 200));
        Assert.True(detected.WaitOne(TimeSpan.FromSeconds(20)), "DTMF not detected; got '" + detector.ReceivedDigits + "'");
        Assert.Equal("5", detector.ReceivedDigits);

        call.Hangup();
        caller.WaitFor(CallState.Ended);
        _b.InboundStates.WaitFor(CallState.Ended);
        // What MakeCall/WaitForAnswer/Hangup and WaitForCall/Answer/WaitForHangup wait for.
        Assert.Equal(new[] { CallState.Ringing, CallState.InCall, CallState.Ended }, caller.Items);
        Assert.Equal(new[] { CallState.LocalNotAnswered, CallState.InCall, CallState.Ended }, _b.InboundStates.Items);
    }

    [Fact]
    public void HoldAndUnholdAreSeenOnBothSidesAndCalleeHangupEndsBoth()
    {
        var caller = new Seen<CallState>();
        ICall call = _establish(caller);

        call.Hold();
        caller.WaitFor(CallState.Hold);
        _b.InboundStates.WaitFor(CallState.Hold);
        call.Unhold();
        caller.WaitFor(CallState.InCall, 2);
        _b.InboundStates.WaitFor(CallState.InCall, 2);

        _b.Inbound.Hangup();
        caller.WaitFor(CallState.Ended);
        _b.InboundStates.WaitFor(CallState.Ended);
        Assert.Equal(new[] { CallState.Ringing, CallState.InCall, CallState.Hold, CallState.InCall, CallState.Ended }, caller.Items);
        Assert.Equal(new[] { CallState.LocalNotAnswered, CallState.InCall, CallState.Hold, CallState.InCall, CallState.Ended }, _b.InboundStates.Items);
    }

    [Fact]
    public void HangupBeforeAnswerCancelsTheCall()
    {
        var caller = new Seen<CallState>();
        ICall call = _a.Call("1002", caller);
        _b.WaitForInbound();
        _b.InboundStates.WaitFor(CallState.LocalNotAnswered);

        call.Hangup();
        caller.WaitFor(CallState.Ended);
        _b.InboundStates.WaitFor(CallState.Ended);
        Assert.Equal(new[] { CallState.Ringing, CallState.Ended }, caller.Items);
        Assert.Equal(new[] { CallState.LocalNotAnswered, CallState.Ended }, _b.InboundStates.Items);
    }

    [Fact]
    public void LineRegistersThenUnregistersAndIsNoLongerReachable()
    {
        _b.Registration.Unregister();
        _b.RegistrationStates.WaitFor(RegistrationState.Removed);
        Assert.Equal(new[] { RegistrationState.Registering, RegistrationState.Registered, RegistrationState.Unregistering, RegistrationState.Removed },
            _b.RegistrationStates.Items);

        // kamailio has no binding left for 1002 and rejects the call.
        var caller = new Seen<CallState>();
        _a.Call("1002", caller);
        caller.WaitFor(CallState.Ended);
        Assert.Null(_b.Inbound);
    }
}

/// <summary>
/// A REGISTER challenged with 401 by sipp (sip-tester), whose scenario checks the digest of the
/// retried REGISTER before it accepts it or refuses it with 403.
/// </summary>
public class DigestAuthenticationTests
{
    [Theory]
    [InlineData("s3cret", RegistrationState.Registered, "")]
    [InlineData("wrong", RegistrationState.Failed, "Forbidden")]
    public void ChallengedRegisterIsRetriedWithTheDigestAndEndsAsTheRegistrarAnswers(string password, RegistrationState end, string reason)
    {
        Servers.AgainstSipp("register-401.xml", password, phone =>
        {
            var registration = phone.Telephony.MakeRegistration(phone.Line);
            string end_reason = null;
            registration.StateChanged += (s, e) =>
            {
                if (e.NewState == end)
                    end_reason = e.Reason;
                phone.RegistrationStates.Add(e.NewState);
            };
            registration.Register();
            phone.RegistrationStates.WaitFor(end);
            Assert.Equal(reason, end_reason);
        });
    }
}

/// <summary>
/// Registrar and callee behaviours kamailio does not show, played by sipp or a bare UDP socket.
/// </summary>
public class SipPeerTests
{
    [Fact]
    public void RemovalChallengedAgainAfterItsDigestEndsFailed()
    {
        Servers.AgainstSipp("unregister-401.xml", "s3cret", phone =>
        {
            phone.Register();
            phone.Registration.Unregister();
            phone.RegistrationStates.WaitFor(RegistrationState.Failed);
        });
    }

    [Fact]
    public void CallAnsweredWithAnUnreadableAnswerAfterRingingIsEndedWithBye()
    {
        Servers.AgainstSipp("invite-bad-answer.xml", "", phone =>
        {
            var states = new Seen<CallState>();
            phone.Call("2000", states);
            states.WaitFor(CallState.Ended);
        });
    }

    /// <summary>
    /// A REGISTER over UDP is answered with 100 Trying only; the 200 OK goes out when the request
    /// comes again, so the line registers only if the request is retransmitted after the 100.
    /// </summary>
    [Fact]
    public void RegisterIsRetransmittedAfterAProvisionalResponse()
    {
        using (var registrar = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        using (var media = new Media())
        using (var phone = new Phone("127.0.0.1:" + ((IPEndPoint)registrar.Client.LocalEndPoint).Port, "1001", media))
        {
            registrar.Client.ReceiveTimeout = 20000;
            var answered = Task.Run(() =>
            {
                _answer(registrar, "100 Trying");
                _answer(registrar, "200 OK\r\nExpires: 60");
            });
            var registration = phone.Telephony.MakeRegistration(phone.Line);
            registration.StateChanged += (s, e) => phone.RegistrationStates.Add(e.NewState);
            registration.Register();
            phone.RegistrationStates.WaitFor(RegistrationState.Registered);
            answered.Wait();
        }
    }

    static void _answer(UdpClient registrar, string status)
    {
        IPEndPoint from = null;
        var copied = Encoding.ASCII.GetString(registrar.Receive(ref from)).Split(new[] { "\r\n" }, StringSplitOptions.None)
            .Where(h => new[] { "Via:", "From:", "To:", "Call-ID:", "CSeq:", "Contact:" }.Any(n => h.StartsWith(n, StringComparison.OrdinalIgnoreCase)))
            .Select(h => h.StartsWith("To:", StringComparison.OrdinalIgnoreCase) ? h + ";tag=r1" : h);
        var response = Encoding.ASCII.GetBytes("SIP/2.0 " + status + "\r\n" + string.Join("\r\n", copied) + "\r\nContent-Length: 0\r\n\r\n");
        registrar.Send(response, response.Length, from);
    }
}

/// <summary>
/// Mono sets SO_REUSEADDR on every socket, so without the transport's own guard a later UDP bind
/// (an RTP socket on a random port) takes over a signalling port and receives its packets.
/// </summary>
public class UdpTransportTests
{
    [Fact]
    public void SignallingPortCannotBeTakenOverByAnotherSocket()
    {
        var dispatcher = new OwnThreadDispatcher();
        var transport = new UdpTransport(IPAddress.Loopback, dispatcher);
        try
        {
            using (var other = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                Assert.Throws<SocketException>(() => other.Bind(transport.LocalEndpoint));
        }
        finally
        {
            transport.Shutdown();
            dispatcher.Shutdown();
        }
    }
}
