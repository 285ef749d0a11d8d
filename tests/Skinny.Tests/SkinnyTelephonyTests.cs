/*
 * Drives SkinnyTelephony phones against a CallManager on the loopback address, checking
 * registration, a full call with DTMF over RTP, keepalives and a connection dropped by the
 * manager. Each test builds the manager, its phones and any RTP drivers, and tears them all down
 * in a finally block so a failed assertion leaves nothing running. Phone ties one telephony
 * instance to one device line, while Wait, Record and Seen let assertions poll or read states
 * gathered on event threads. The state lists are locked both when handlers add to them and when
 * tests read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DomainModel;
using RtpStack;
using RtpStack.Audio;
using RtpStack.Audio.MediaSinks;
using RtpStack.Audio.MediaSource;
using RtpStack.Audio.RTPAudio;
using skinny_stack;
using SkinnyCallManager;
using Xunit;

// Two SkinnyTelephony devices against the stand-in call manager on 127.0.0.1.
public class SkinnyTelephonyTests
{
    const string DeviceA = "SEP00000000000A";
    const string DeviceB = "SEP00000000000B";
    /// <summary>
    /// Every wait in this class gives up after 20 s and fails the test, naming what it waited for.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    class Phone
    {
        public SkinnyTelephony Telephony = new SkinnyTelephony();
        public SkinnyLineConfiguration Line;
        public ILineRegistration Registration;
        public List<RegistrationState> RegistrationStates = new List<RegistrationState>();

        /// <summary>
        /// Each test starts the manager before building phones, so the port is read once the
        /// manager is listening.
        /// </summary>
        public Phone(CallManager manager, string device)
        {
            Telephony.UccmAddress = "127.0.0.1";
            Telephony.UccmPort = manager.Port;
            Line = new SkinnyLineConfiguration(device, 7);
        }

        /// <summary>
        /// The handler is attached before Register so Registering is recorded as well as
        /// Registered; calling this again adds to the same state list.
        /// </summary>
        public void Register()
        {
            Registration = Telephony.MakeRegistration(Line);
            Registration.StateChanged += (s, e) => { lock (RegistrationStates) RegistrationStates.Add(e.NewState); };
            Registration.Register();
            Wait(() => Registration.State == RegistrationState.Registered, "registered");
        }
    }

    static void Wait(Func<bool> condition, string what)
    {
        // SpinUntil returns false when the timeout passes, which turns a hang into a failed
        // assertion.
        Assert.True(SpinWait.SpinUntil(condition, Timeout), "timed out waiting for " + what);
    }

    /// <summary>
    /// Must be attached before the call changes state, or early states are lost; for the inbound
    /// call this happens inside the InboundCall handler.
    /// </summary>
    static List<CallState> Record(ICall call)
    {
        var states = new List<CallState>();
        call.StateChanged += (s, e) => { lock (states) states.Add(e.NewState); };
        return states;
    }

    /// <summary>
    /// Copies under the lock so an assertion never reads the list while a handler is still adding
    /// to it.
    /// </summary>
    static CallState[] Seen(List<CallState> states)
    {
        lock (states) return states.ToArray();
    }

    [Fact]
    public void DevicesRegisterCallAnswerSendDtmfHoldResumeAndHangUp()
    {
        // Each device name maps to the line id the manager assigns; the test checks 1001 and 1002
        // after registration.
        var manager = new CallManager(new Dictionary<string, string> { { DeviceA, "1001" }, { DeviceB, "1002" } });
        manager.Start();
        var transmitter_driver = new HighPerfTransmitterDriver();
        var receiver_driver = new HighPerfReceiverDriver();
        var a = new Phone(manager, DeviceA);
        var b = new Phone(manager, DeviceB);
        try
        {
            // A sends DTMF, B listens for it.
            var sender = new RtpSenderPipelineFactory(transmitter_driver);
            // The pipeline specs are set before any call is made, so the casts that later fetch
            // the DTMF source and detector find them on the call's audio streams.
            sender.AddMediaSourceSpecification(new DTMFSenderSourceSpecification(a.Telephony.UaCoreDispatcher));
            a.Telephony.DefaultAudioTransmitterSpec = sender;
            var receiver = new RtpReceiverPipelineFactory(JitterBufferType.Null, receiver_driver, null);
            receiver.AddMediaSinkSpecification(new DTMFDetectorSinkSpecification(b.Telephony.UaCoreDispatcher), null);
            b.Telephony.DefaultAudioReceiverSpec = receiver;

            ICall inbound = null;
            List<CallState> inbound_states = null;
            // States are recorded before inbound is published, so once the test sees inbound as
            // non-null, recording is already in place.
            b.Telephony.InboundCall += (s, e) =>
            {
                inbound_states = Record(e.Reference);
                inbound = e.Reference;
            };

            a.Register();
            b.Register();
            // Only A's sequence is checked: Registering, then Registered.
            Assert.Equal(new[] { RegistrationState.Registering, RegistrationState.Registered }, a.RegistrationStates.ToArray());
            Assert.Equal("1001", a.Registration.LineId);
            Assert.Equal("1002", b.Registration.LineId);

            var outbound = a.Telephony.MakeCall(a.Line, "1002");
            var outbound_states = Record(outbound);
            outbound.Run();
            Wait(() => inbound != null && outbound.State == CallState.Ringing, "ringing");
            // Run is called on the inbound call before Answer, and the call is still Ringing
            // afterwards.
            inbound.Run();
            Assert.Equal(CallState.Ringing, inbound.State);
            // 002 routes inbound calls by the line configuration id.
            Assert.Equal(b.Line.Id, inbound.LocalLineId);
            Assert.Equal(a.Line.Id, outbound.LocalLineId);

            inbound.Answer();
            Wait(() => outbound.State == CallState.InCall && inbound.State == CallState.InCall, "both in call");

            var detector = ((AudioRtpReceiver)inbound.AudioStream.Receiver).GetMediaSink<DTMFDetectorSink>();
            var detected = new ManualResetEventSlim();
            detector.DTMFDetected += (s, e) => detected.Set();
            // Detection is armed before the digits are sent, so the first digit cannot be missed.
            detector.StartDetect("159", false);
            ((AudioRtpTransmitter)outbound.AudioStream.Transmitter).GetMediaSource<DTMFSenderSource>().SendDTMF("159", 200, 200);
            Assert.True(detected.Wait(Timeout), "DTMF not detected at B");
            Assert.Equal("159", detector.ReceivedDigits);

            outbound.Hold();
            Wait(() => outbound.State == CallState.Hold && inbound.State == CallState.Hold, "both held");
            outbound.Unhold();
            Wait(() => outbound.State == CallState.InCall && inbound.State == CallState.InCall, "both resumed");

            outbound.Hangup();
            Wait(() => outbound.State == CallState.Ended && inbound.State == CallState.Ended, "both ended");

            // Neither side reports a state before Ringing, and both must see the same five states
            // in this order.
            var expected = new[] { CallState.Ringing, CallState.InCall, CallState.Hold, CallState.InCall, CallState.Ended };
            Assert.Equal(expected, Seen(outbound_states));
            Assert.Equal(expected, Seen(inbound_states));
        }
        finally
        {
            // Phones shut down first, then the drivers they used, then the manager.
            a.Telephony.ShutDown();
            b.Telephony.ShutDown();
            transmitter_driver.Shutdown(true);
            receiver_driver.Shutdown(true);
            manager.Stop();
        }
    }

    [Fact]
    public void KeepAlivesGoOnPastTwoIntervals()
    {
        // With a 1 s interval, three keepalives means the phone kept sending past two intervals.
        var manager = new CallManager(new Dictionary<string, string> { { DeviceA, "1001" } }, keep_alive_interval_seconds: 1);
        manager.Start();
        var a = new Phone(manager, DeviceA);
        try
        {
            a.Register();
            Wait(() => manager.KeepAliveCount(DeviceA) >= 3, "three keepalives");
            Assert.Equal(RegistrationState.Registered, a.Registration.State);
        }
        finally
        {
            a.Telephony.ShutDown();
            manager.Stop();
        }
    }

    [Fact]
    public void ACallManagerClosingTheConnectionIsNoticed()
    {
        // The keepalive interval (30 s) is longer than the wait, so no failed keepalive send
        // gives the close away.
        var manager = new CallManager(new Dictionary<string, string> { { DeviceA, "1001" } });
        manager.Start();
        var a = new Phone(manager, DeviceA);
        try
        {
            a.Register();
            manager.Disconnect(DeviceA);
            // Waits for any change first, then checks it is Failed, so a wrong state shows as a
            // clear mismatch rather than a timeout.
            Wait(() => a.Registration.State != RegistrationState.Registered, "registration to leave Registered");
            Assert.Equal(RegistrationState.Failed, a.Registration.State);

            // The failed device registers again.
            a.Register();
        }
        finally
        {
            a.Telephony.ShutDown();
            manager.Stop();
        }
    }
}
