using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
/// What a telephony's media side holds (dispatcher, RTP drivers, play-out dispatcher), plus
/// streams on 127.0.0.1 built from pipeline factories as the Talk node builds them.
/// </summary>
sealed class MediaRig : IDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    public readonly OwnThreadDispatcher Dispatcher = new OwnThreadDispatcher("media-test");
    public readonly HighPerfReceiverDriver ReceiverDriver = new HighPerfReceiverDriver();
    public readonly HighPerfTransmitterDriver TransmitterDriver = new HighPerfTransmitterDriver();
    public readonly RTPReceiverDispatcher RtpDispatcher = new RTPReceiverDispatcher();
    public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "media-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly List<AudioStream> _streams = new List<AudioStream>();

    public RtpReceiverPipelineFactory Receiver(JitterBufferType jitter = JitterBufferType.Null)
    {
        return new RtpReceiverPipelineFactory(jitter, ReceiverDriver, RtpDispatcher);
    }

    public RtpSenderPipelineFactory Sender()
    {
        return new RtpSenderPipelineFactory(TransmitterDriver);
    }

    public AudioStream Stream(RtpReceiverPipelineFactory receiver, RtpSenderPipelineFactory sender)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var stream = new AudioStream(Dispatcher, receiver.CreateChannel(), sender.CreateChannel(), socket);
        _streams.Add(stream);
        return stream;
    }

    /// <summary>
    /// A near stream sending through the source and a far one receiving into the sinks behind an
    /// AlmostReal jitter buffer, as Talk wires a call's streams; Connect(near, far, ...) starts them.
    /// </summary>
    public AudioStream[] Talk(IMediaSourceSpecification source, params IMediaSinkSpecification[] sinks)
    {
        var send = Sender();
        send.AddMediaSourceSpecification(source);
        var receive = Receiver(JitterBufferType.AlmostReal);
        foreach (var sink in sinks)
            receive.AddMediaSinkSpecification(sink, null);
        return new[] { Stream(Receiver(), send), Stream(receive, Sender()) };
    }

    public static IPEndPoint EndPoint(AudioStream stream)
    {
        return (IPEndPoint)stream.Socket.LocalEndPoint;
    }

    /// <summary>
    /// Starts from's transmitter towards to, and to's receiver.
    /// </summary>
    public static void Connect(AudioStream from, AudioStream to, AudioCodec codec)
    {
        to.Receiver.Start(new AudioChannelStartCondition(codec, 20, 8000, EndPoint(from)));
        from.Transmitter.Start(new AudioChannelStartCondition(codec, 20, 8000, EndPoint(to)));
    }

    public string WriteWav(string name, short[] samples)
    {
        var path = Path.Combine(Dir, name);
        using (var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1)))
        {
            writer.WriteSamples(samples, 0, samples.Length);
        }
        return path;
    }

    public static short[] ReadWav(string path)
    {
        using (var reader = new WaveFileReader(path))
        {
            var bytes = new byte[reader.Length];
            int read = reader.Read(bytes, 0, bytes.Length);
            var samples = new short[read / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, read / 2 * 2);
            return samples;
        }
    }

    public static short[] Tone(double frequency, double seconds, double amplitude = 8000)
    {
        var samples = new short[(int)(8000 * seconds)];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (short)(amplitude * Math.Sin(2 * Math.PI * frequency * i / 8000));
        return samples;
    }

    /// <summary>
    /// Power at frequency over samples[from, from + len), compared by the tests between tones.
    /// </summary>
    public static double Power(short[] samples, int from, int len, double frequency)
    {
        var block = new short[len];
        Array.Copy(samples, from, block, 0, len);
        return GoertzelAlgorithm.GetFreqValue(block, frequency / 8000);
    }

    public static void WaitUntil(Func<bool> condition)
    {
        var until = DateTime.UtcNow + Wait;
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Waits until every packet near has sent so far has reached far and the jitter buffer has
    /// handed them all on (the play-out clock has stood still for a quarter of a second).
    /// </summary>
    public static void WaitAllReceived(AudioStream near, AudioStream far, TimeSpan timeout)
    {
        var transmitter = (AudioRtpTransmitter)near.Transmitter;
        var receiver = (AudioRtpReceiver)far.Receiver;
        var sw = Stopwatch.StartNew();
        while (receiver.ReceivedPacketCount < transmitter.SentPacketCount)
        {
            Assert(sw.Elapsed < timeout, "packets lost: sent " + transmitter.SentPacketCount + ", received " + receiver.ReceivedPacketCount);
            Thread.Sleep(20);
        }
        long played = receiver.LastPacketTimeTicks;
        var still = Stopwatch.StartNew();
        while (still.ElapsedMilliseconds < 250)
        {
            Assert(sw.Elapsed < timeout, "jitter buffer not drained");
            Thread.Sleep(20);
            if (receiver.LastPacketTimeTicks != played)
            {
                played = receiver.LastPacketTimeTicks;
                still.Restart();
            }
        }
    }

    static void Assert(bool condition, string message)
    {
        if (!condition) throw new TimeoutException(message);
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

    /// <summary>
    /// Index of the first and one past the last sample above the level (0, 0 for silence).
    /// </summary>
    public static Tuple<int, int> Span(short[] samples, int level = 500)
    {
        int first = Array.FindIndex(samples, s => Math.Abs((int)s) > level);
        int last = Array.FindLastIndex(samples, s => Math.Abs((int)s) > level);
        return first < 0 ? Tuple.Create(0, 0) : Tuple.Create(first, last + 1);
    }

    public void Dispose()
    {
        foreach (var stream in _streams)
        {
            try { stream.Dispose(); } catch (ObjectDisposedException) { }
        }
        ReceiverDriver.Shutdown(true);
        TransmitterDriver.Shutdown(true);
        RtpDispatcher.Shutdown();
        Dispatcher.Shutdown();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
