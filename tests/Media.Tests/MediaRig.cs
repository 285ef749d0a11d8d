using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "media-tests-" + Guid.NewGuid().ToString("N"));
    readonly List<AudioStream> _streams = new List<AudioStream>();

    public MediaRig()
    {
        Directory.CreateDirectory(Dir);
    }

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
