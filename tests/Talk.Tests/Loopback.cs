using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using System.Threading;
using BuildingBlocksForThreadedDesigns;
using NAudio.Wave;
using RtpStack;
using RtpStack.Audio;
using RtpStack.Audio.RTPAudio;

/// <summary>
/// Two AudioStreams on 127.0.0.1, wired the way Talk wires a call's streams: the near one sends
/// through an RtpSenderPipelineFactory's sources, the far one receives into an
/// RtpReceiverPipelineFactory's sinks. G.711u, 20 ms, 8000 Hz.
/// </summary>
sealed class Loopback : IDisposable
{
    public readonly OwnThreadDispatcher Dispatcher = new OwnThreadDispatcher("talk-tests");
    readonly HighPerfReceiverDriver _rxDriver = new HighPerfReceiverDriver();
    readonly HighPerfTransmitterDriver _txDriver = new HighPerfTransmitterDriver();
    readonly RTPReceiverDispatcher _rtpDispatcher = new RTPReceiverDispatcher();
    readonly RtpSenderPipelineFactory _senderFactory;
    readonly RtpReceiverPipelineFactory _receiverFactory;
    AudioStream _near, _far;

    public AudioRtpTransmitter Transmitter { get; private set; }
    public AudioRtpReceiver Receiver { get; private set; }

    public Loopback()
    {
        _senderFactory = new RtpSenderPipelineFactory(_txDriver);
        _receiverFactory = new RtpReceiverPipelineFactory(JitterBufferType.AlmostReal, _rxDriver, _rtpDispatcher);
    }

    public void AddSource(IMediaSourceSpecification spec) { _senderFactory.AddMediaSourceSpecification(spec); }

    public void AddSink(IMediaSinkSpecification spec) { _receiverFactory.AddMediaSinkSpecification(spec, null, false); }

    static Socket NewSocket()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return socket;
    }

    /// <summary>
    /// Builds both streams with the channels of the factories.
    /// </summary>
    public void Build()
    {
        Transmitter = (AudioRtpTransmitter)_senderFactory.CreateChannel();
        Receiver = (AudioRtpReceiver)_receiverFactory.CreateChannel();
        _near = new AudioStream(Dispatcher, new NullAudioChannel(), Transmitter, NewSocket());
        _far = new AudioStream(Dispatcher, Receiver, new NullAudioChannel(), NewSocket());
    }

    /// <summary>
    /// Starts the far receiver, then the near transmitter.
    /// </summary>
    public void Start()
    {
        Receiver.Start(new AudioChannelStartCondition(AudioCodec.G711u, 20, 8000, (IPEndPoint)_near.Socket.LocalEndPoint));
        Transmitter.Start(new AudioChannelStartCondition(AudioCodec.G711u, 20, 8000, (IPEndPoint)_far.Socket.LocalEndPoint));
    }

    /// <summary>
    /// Waits until every packet sent so far has reached the receiver and the jitter buffer has
    /// handed them all on (the play-out clock has stood still for a quarter of a second).
    /// </summary>
    public void WaitAllReceived(TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (Receiver.ReceivedPacketCount < Transmitter.SentPacketCount)
        {
            Assert(sw.Elapsed < timeout, "packets lost: sent " + Transmitter.SentPacketCount + ", received " + Receiver.ReceivedPacketCount);
            Thread.Sleep(20);
        }
        long played = Receiver.LastPacketTimeTicks;
        var still = Stopwatch.StartNew();
        while (still.ElapsedMilliseconds < 250)
        {
            Assert(sw.Elapsed < timeout, "jitter buffer not drained");
            Thread.Sleep(20);
            if (Receiver.LastPacketTimeTicks != played)
            {
                played = Receiver.LastPacketTimeTicks;
                still.Restart();
            }
        }
    }

    static void Assert(bool condition, string message)
    {
        if (!condition) throw new TimeoutException(message);
    }

    public void Dispose()
    {
        if (_near != null) _near.Dispose();
        if (_far != null) _far.Dispose();
        _txDriver.Shutdown(true);
        _rxDriver.Shutdown(true);
        _rtpDispatcher.Shutdown();
        Dispatcher.Shutdown();
    }
}

static class Audio
{
    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "talk-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The text spoken by espeak-ng (through the System.Speech stand-in) as 8000 Hz 16-bit mono.
    /// </summary>
    public static short[] Speak(string text)
    {
        using (var synthesizer = new SpeechSynthesizer())
        using (var ms = new MemoryStream())
        {
            synthesizer.SetOutputToAudioStream(ms, new SpeechAudioFormatInfo(8000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
            synthesizer.Speak(text);
            var samples = new short[ms.Length / 2];
            Buffer.BlockCopy(ms.ToArray(), 0, samples, 0, samples.Length * 2);
            return samples;
        }
    }

    public static string Write(string dir, string name, short[] samples)
    {
        string path = Path.Combine(dir, name);
        using (var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1)))
        {
            writer.WriteSamples(samples, 0, samples.Length);
        }
        return path;
    }

    public static short[] Read(string path)
    {
        using (var reader = new WaveFileReader(path))
        {
            var bytes = new byte[reader.Length];
            reader.Read(bytes, 0, bytes.Length);
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }
    }

    public static short[] Concat(params short[][] parts)
    {
        return parts.SelectMany(p => p).ToArray();
    }

    /// <summary>
    /// Index of the first and one past the last sample above the level (0, 0 for silence).
    /// </summary>
    public static Tuple<int, int> Span(short[] samples, int level = 500)
    {
        int first = Array.FindIndex(samples, s => Math.Abs((int)s) > level);
        int last = Array.FindLastIndex(samples, s => Math.Abs((int)s) > level);
        return first < 0 ? Tuple.Create(0, 0) : Tuple.Create(first, last + 1);
    }
}
