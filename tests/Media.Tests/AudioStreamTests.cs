/*
 * Runs the RTP audio pipeline between pairs of AudioStreams on loopback built with MediaRig. The
 * near stream's transmitter carries media sources (file, silence, DTMF, echo, RTT), and the far
 * stream's receiver feeds sinks (recorder, detectors, correlator). Each test wires the pipeline
 * factories and calls MediaRig.Connect, which starts the far receiver and then the near
 * transmitter. It then waits on events raised by the sinks, using MediaRig.Wait as the limit.
 * Recorded audio is judged by comparing the Goertzel power at the 600 Hz tone that was sent with
 * the power at 1500 Hz.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BuildingBlocksForThreadedDesigns.General;
using RtpStack.Audio;
using RtpStack.Audio.MediaSinks;
using RtpStack.Audio.MediaSource;
using RtpStack.Audio.RTPAudio;
using Xunit;

/// <summary>
/// Two AudioStreams on 127.0.0.1 exchanging RTP through the media drivers, as a call's Talk steps
/// set them up.
/// </summary>
public class AudioStreamTests
{
    /// <summary>
    /// The sent file must come out of the recorder at its own tone and nearly its full length,
    /// though a packet from a foreign source arrives mid-stream.
    /// </summary>
    [Theory]
    [InlineData(AudioCodec.G711u)]
    [InlineData(AudioCodec.G711a)]
    [InlineData(AudioCodec.G722)]
    [InlineData(AudioCodec.G729)]
    public void WavFileSentIsRecorded(AudioCodec codec)
    {
        // Disposing the rig closes the streams, drivers and dispatchers and deletes its directory.
        using (var rig = new MediaRig())
        {
            // 600 Hz for 2 s at 8 kHz gives 16000 samples.
            var wav = rig.WriteWav("tone.wav", MediaRig.Tone(600, 2));
            var send = rig.Sender();
            send.AddMediaSourceSpecification(new FirstPassEncodingFileSenderSourceSpecification(rig.Dispatcher, wav, false));
            var record = rig.Receiver(JitterBufferType.AlmostReal);
            record.AddMediaSinkSpecification(new FileRecorderSinkSpecification(System.IO.Path.Combine(rig.Dir, "rec"), rig.Dispatcher), null);

            // Stream a only sends and stream b only records; the other halves get pipelines with
            // nothing in them.
            var a = rig.Stream(rig.Receiver(), send);
            var b = rig.Stream(record, rig.Sender());
            var transmitter = (AudioRtpTransmitter)a.Transmitter;
            var receiver = (AudioRtpReceiver)b.Receiver;
            var sent = new ManualResetEventSlim();
            transmitter.GetMediaSource<FirstPassEncodingFileSenderSource>().SourceStopped += (s, e) => sent.Set();

            // Starts b's receiver expecting a's endpoint, then points a's transmitter at b.
            MediaRig.Connect(a, b, codec);
            // More than ten packets have arrived, so the stream is running before the foreign
            // packet is sent.
            MediaRig.WaitUntil(() => receiver.ReceivedPacketCount > 10);
            // RTP version 2, payload type 96, another SSRC.
            var foreign = new byte[12 + 160];
            foreign[0] = 0x80; foreign[1] = 96; foreign[11] = 0x55;
            using (var other = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                other.SendTo(foreign, MediaRig.EndPoint(b));

            Assert.True(sent.Wait(MediaRig.Wait));
            MediaRig.WaitUntil(() => receiver.ReceivedPacketCount >= transmitter.SentPacketCount);
            Thread.Sleep(500); // play-out of what the jitter buffer still holds
            receiver.Close();

            var recorded = MediaRig.ReadWav(receiver.GetMediaSink<FileRecorderSink>().RecordedFileName);
            // 8000 * 2 * 8 / 10 = 12800 samples, 80 % of the 16000 that were sent.
            Assert.True(recorded.Length >= 8000 * 2 * 8 / 10, "recorded " + recorded.Length + " samples");
            int middle = recorded.Length / 2;
            // A window of 1600 samples (200 ms) at the middle; the 600 Hz power must be over a
            // hundred times the power at 1500 Hz.
            Assert.True(MediaRig.Power(recorded, middle, 1600, 600) > 100 * MediaRig.Power(recorded, middle, 1600, 1500));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DtmfSentIsDetected(bool out_of_band)
    {
        using (var rig = new MediaRig())
        {
            var send = rig.Sender();
            send.AddMediaSourceSpecification(new SilenceSenderSourceSpecification(rig.Dispatcher));
            send.AddMediaSourceSpecification(new DTMFSenderSourceSpecification(rig.Dispatcher, out_of_band, 2000));
            var detect = rig.Receiver();
            detect.AddMediaSinkSpecification(new DTMFDetectorSinkSpecification(rig.Dispatcher), null);

            var a = rig.Stream(rig.Receiver(), send);
            var b = rig.Stream(detect, rig.Sender());
            var sink = ((AudioRtpReceiver)b.Receiver).GetMediaSink<DTMFDetectorSink>();
            var detected = new ManualResetEventSlim();
            sink.DTMFDetected += (s, e) => detected.Set();

            MediaRig.Connect(a, b, AudioCodec.G711u);
            // Detection of "159#" starts before the digits are sent.
            sink.StartDetect("159#", false);
            ((AudioRtpTransmitter)a.Transmitter).GetMediaSource<DTMFSenderSource>().SendDTMF("159#", 200, 200);

            Assert.True(detected.Wait(MediaRig.Wait));
            // All four digits arrived, in order.
            Assert.Equal("159#", sink.ReceivedDigits);
        }
    }

    [Fact]
    public void SoundThenSilenceAreDetected()
    {
        using (var rig = new MediaRig())
        {
            var wav = rig.WriteWav("tone.wav", MediaRig.Tone(600, 1));
            var send = rig.Sender();
            send.AddMediaSourceSpecification(new FirstPassEncodingFileSenderSourceSpecification(rig.Dispatcher, wav, false));
            send.AddMediaSourceSpecification(new SilenceSenderSourceSpecification(rig.Dispatcher));
            var detect = rig.Receiver();
            detect.AddMediaSinkSpecification(new SoundDetectorSinkSpecification(300, 0.01, rig.Dispatcher), null);
            detect.AddMediaSinkSpecification(new SilenceDetectorSinkSpecification(500, 0.01, rig.Dispatcher), null);

            var a = rig.Stream(rig.Receiver(), send);
            var b = rig.Stream(detect, rig.Sender());
            var receiver = (AudioRtpReceiver)b.Receiver;
            // MaxValue marks an event not yet seen; the countdown opens only once both detectors
            // have fired.
            DateTime sound = DateTime.MaxValue, silence = DateTime.MaxValue;
            var both = new CountdownEvent(2);
            receiver.GetMediaSink<SoundDetectorSink>().SoundDetected += (s, e) => { sound = DateTime.Now; both.Signal(); };
            receiver.GetMediaSink<SilenceDetectorSink>().SilenceDetected += (s, e) => { silence = DateTime.Now; both.Signal(); };

            MediaRig.Connect(a, b, AudioCodec.G711a);
            receiver.GetMediaSink<SoundDetectorSink>().StartDetecting();
            receiver.GetMediaSink<SilenceDetectorSink>().StartDetecting();

            Assert.True(both.Wait(MediaRig.Wait));
            // The one-second tone comes before the silence source, so sound must be reported
            // first.
            Assert.True(sound < silence);
        }
    }

    /// <summary>
    /// One side plays back what it hears; the other records its own tone coming back.
    /// </summary>
    [Fact]
    public void EchoReturnsTheSound()
    {
        using (var rig = new MediaRig())
        {
            var wav = rig.WriteWav("tone.wav", MediaRig.Tone(600, 1.5));
            var send = rig.Sender();
            send.AddMediaSourceSpecification(new FirstPassEncodingFileSenderSourceSpecification(rig.Dispatcher, wav, false));
            var record = rig.Receiver();
            record.AddMediaSinkSpecification(new FileRecorderSinkSpecification(System.IO.Path.Combine(rig.Dir, "rec"), rig.Dispatcher), null);
            // One EchoBuffer is shared: the echo sink fills it with what b hears, and the echo
            // source plays it back.
            var echo_buffer = new EchoBuffer();
            var echo_in = rig.Receiver(JitterBufferType.Simple);
            echo_in.AddMediaSinkSpecification(new EchoSinkSpecification(echo_buffer, rig.Dispatcher), null);
            var echo_out = rig.Sender();
            echo_out.AddMediaSourceSpecification(new EchoSourceSpecification(echo_buffer, rig.Dispatcher));

            var a = rig.Stream(record, send);
            var b = rig.Stream(echo_in, echo_out);
            var sent = new ManualResetEventSlim();
            ((AudioRtpTransmitter)a.Transmitter).GetMediaSource<FirstPassEncodingFileSenderSource>().SourceStopped += (s, e) => sent.Set();

            // b's direction is started first, so a's receiver is listening before any echo is sent
            // back.
            MediaRig.Connect(b, a, AudioCodec.G711u);
            MediaRig.Connect(a, b, AudioCodec.G711u);
            Assert.True(sent.Wait(MediaRig.Wait));
            var receiver = (AudioRtpReceiver)a.Receiver;
            // 75 packets of 20 ms each is 1.5 s.
            MediaRig.WaitUntil(() => receiver.ReceivedPacketCount >= 75); // 1.5 s of echo has come back
            receiver.Close();

            var recorded = MediaRig.ReadWav(receiver.GetMediaSink<FileRecorderSink>().RecordedFileName);
            Assert.True(recorded.Length >= 8000);
            // Window of 1600 samples starting at sample 4000, which is 0.5 s into the recording.
            Assert.True(MediaRig.Power(recorded, 4000, 1600, 600) > 100 * MediaRig.Power(recorded, 4000, 1600, 1500));
        }
    }

    /// <summary>
    /// With nothing heard yet, the echo plays one frame of silence: 160 samples at 8 kHz and 20 ms.
    /// </summary>
    [Fact]
    public void EchoWithNothingHeardSendsOneFrameOfSilenceOnG729()
    {
        var dispatcher = new BuildingBlocksForThreadedDesigns.OwnThreadDispatcher();
        try
        {
            var echo = new EchoSource(new EchoBuffer(), dispatcher);
            // The endpoint can be null because GetSamples is called directly, with no stream.
            echo.SetStartCondition(new AudioChannelStartCondition(AudioCodec.G729, 20, 8000, null));
            // Nothing was ever written into the buffer.
            echo.GetSamples(out Array data, out int pos);
            Assert.Equal(160, data.Length);
        }
        finally
        {
            dispatcher.Shutdown();
        }
    }

    /// <summary>
    /// RTT tones sent towards an echo come back; the measured round trip on loopback (mostly the
    /// echo's jitter buffer, about 180 ms) stays well below the tone buffer's second.
    /// </summary>
    [Fact]
    public void RoundTripTimeIsMeasured()
    {
        using (var rig = new MediaRig())
        {
            // The same join is given to both specifications, and the test reads the sink back from
            // it.
            var join = new SinkSourceJoin<RTTSink, RTTSource>();
            var send = rig.Sender();
            send.AddMediaSourceSpecification(new RTTSourceSpecification(rig.Dispatcher, join));
            var measure = rig.Receiver();
            measure.AddMediaSinkSpecification(new RTTSinkSpecification(join, rig.Dispatcher), null);
            var echo_buffer = new EchoBuffer();
            var echo_in = rig.Receiver(JitterBufferType.Simple);
            echo_in.AddMediaSinkSpecification(new EchoSinkSpecification(echo_buffer, rig.Dispatcher), null);
            var echo_out = rig.Sender();
            echo_out.AddMediaSourceSpecification(new EchoSourceSpecification(echo_buffer, rig.Dispatcher));

            var a = rig.Stream(measure, send);
            var b = rig.Stream(echo_in, echo_out);
            var latencies = new System.Collections.Concurrent.ConcurrentQueue<TimeSpan>();
            var three = new CountdownEvent(3);
            // Signal on a countdown already at zero throws InvalidOperationException, so later
            // updates only queue their value.
            join.Sink.LatencyUpdated += (s, e) => { latencies.Enqueue(e.Value); if (three.CurrentCount > 0) three.Signal(); };

            MediaRig.Connect(b, a, AudioCodec.G711u);
            MediaRig.Connect(a, b, AudioCodec.G711u);

            Assert.True(three.Wait(MediaRig.Wait));
            // Every measured round trip lies between 1 and 700 ms.
            Assert.All(latencies, l => Assert.InRange(l.TotalMilliseconds, 1, 700));
        }
    }

    [Fact]
    public void PatternCorrelatorFindsThePrompt()
    {
        using (var rig = new MediaRig())
        {
            var random = new Random(7);
            // 1.5 s of tone whose frequency term rises by 5 Hz every 80 samples, from 300 Hz up to
            // 1050 Hz, plus noise. The fixed seed 7 makes every run send the same samples.
            var prompt = new short[12000];
            for (int i = 0; i < prompt.Length; i++)
                prompt[i] = (short)(6000 * Math.Sin(2 * Math.PI * (300 + 5 * i / 80.0) * i / 8000) + random.Next(-2000, 2000));
            var pattern = rig.WriteWav("prompt.wav", prompt);
            var send = rig.Sender();
            send.AddMediaSourceSpecification(new FirstPassEncodingFileSenderSourceSpecification(rig.Dispatcher, pattern, false));
            send.AddMediaSourceSpecification(new SilenceSenderSourceSpecification(rig.Dispatcher));
            var detect = rig.Receiver(JitterBufferType.AlmostReal);
            detect.AddMediaSinkSpecification(new PatternCorrelatorSinkSpecification(pattern, 0.7, rig.Dispatcher, 4000), null);

            var a = rig.Stream(rig.Receiver(), send);
            var b = rig.Stream(detect, rig.Sender());
            var sink = ((AudioRtpReceiver)b.Receiver).GetMediaSink<PatternCorrelatorSink>();
            var detected = new ManualResetEventSlim();
            double coef = 0;
            sink.PatternDetected += (s, e) => { coef = e.Value; detected.Set(); };

            MediaRig.Connect(a, b, AudioCodec.G711u);
            sink.StartDetecting();

            Assert.True(detected.Wait(MediaRig.Wait));
            // The correlation reported must exceed 0.9.
            Assert.True(coef > 0.9, "coefficient " + coef);
        }
    }
}
