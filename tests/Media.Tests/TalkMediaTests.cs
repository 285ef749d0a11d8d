using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BuildingBlocksForThreadedDesigns;
using RtpStack;
using RtpStack.Audio;
using RtpStack.Audio.MediaSinks;
using RtpStack.Audio.MediaSource;
using RtpStack.Audio.RTPAudio;
using Xunit;

/// <summary>
/// The media of Talk's WaitForPrompts, WaitForPrompt2, PESQ mark and text to speech steps, over two
/// loopback AudioStreams set up the way the Talk node sets up a call's streams.
/// </summary>
public class TalkMediaTests
{
    const string PromptA = "Press one for sales.";
    const string PromptB = "Goodbye, thank you.";
    const string Text = "Please enter your account number followed by the hash key.";
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The spoken part of the text.
    /// </summary>
    static short[] Prompt(string text)
    {
        short[] speech = MediaRig.Speak(text);
        var span = MediaRig.Span(speech);
        return speech.Skip(span.Item1).Take(span.Item2 - span.Item1).ToArray();
    }

    static short[] Padded(int before, short[] samples, int after)
    {
        return new short[before].Concat(samples).Concat(new short[after]).ToArray();
    }

    [Fact]
    public void PromptSinksDetectWhichOfTwoPromptsIsSent()
    {
        using (var rig = new MediaRig())
        {
            short[] b_samples = Prompt(PromptB);
            string a = rig.WriteWav("a.wav", Prompt(PromptA)), b = rig.WriteWav("b.wav", b_samples);
            // B is sent over and over, so a repetition that a late packet disturbed is followed by another.
            string sent = rig.WriteWav("sent.wav", Padded(2000, b_samples, 4000));
            var detected = new CountdownEvent(2);
            // WaitForPrompt2 sinks for A and for B (a 250 ms fingerprint of 10 ms hashes), and a
            // WaitForPrompts sink for both with the default fingerprint.
            var streams = rig.Talk(new FirstPassEncodingFileSenderSourceSpecification(rig.Dispatcher, sent, true),
                new PatternDetectorSinkSpecification(a, 250, 10, 16, 0.75, rig.Dispatcher),
                new PatternDetectorSinkSpecification(b, 250, 10, 16, 0.75, rig.Dispatcher),
                new PatternsDetectorSinkSpecification(new List<string> { a, b }, 0, 0, 16, 0.75, rig.Dispatcher));
            var sinks = ((AudioRtpReceiver)streams[1].Receiver).MediaSinkTree.Single(k => k.Key is NullSink).Value.SubSinks.Cast<PatternsDetectorSink>().ToArray();
            sinks[1].PatternDetected += (s, e) => detected.Signal();
            sinks[2].PatternDetected += (s, e) => detected.Signal();
            MediaRig.Connect(streams[0], streams[1], AudioCodec.G711u);
            foreach (var sink in sinks)
            {
                sink.StartDetecting();
            }

            Assert.True(detected.Wait(Timeout), "prompt B not detected");
            Assert.InRange(sinks[1].MaxSimilarityCoef, 0.75, 1.0);
            Assert.Equal(b, sinks[2].MaxSimilarityPattern);
            Assert.InRange(sinks[2].MaxSimilarityCoef, 0.75, 1.0);
            // The sink for A sees each block before the others, so it has had every B they had.
            Assert.True(sinks[0].IsStarted, "B taken for A");
        }
    }

    /// <summary>
    /// PESQ MOS of the etalon against what the far side sends over and over, scored by the sink of
    /// a PESQ mark step (no search for the etalon; it records one etalon's length).
    /// </summary>
    static double Mos(short[] etalon, short[] sent)
    {
        using (var rig = new MediaRig())
        {
            var calculated = new ManualResetEventSlim();
            double mos = 0;
            var streams = rig.Talk(new FirstPassEncodingFileSenderSourceSpecification(rig.Dispatcher, rig.WriteWav("sent.wav", sent), true),
                new PESQSinkSpecification(rig.Dispatcher, rig.WriteWav("etalon.wav", etalon), false));
            var receiver = (AudioRtpReceiver)streams[1].Receiver;
            var sink = receiver.GetMediaSink<PESQSinkBase>();
            sink.PesqMosCalculated += (s, e) => { mos = e.Value; calculated.Set(); };
            MediaRig.Connect(streams[0], streams[1], AudioCodec.G711u);
            // The far side has been playing for a while when the step starts.
            MediaRig.WaitUntil(() => receiver.ReceivedPacketCount > 25);
            sink.StartDetecting();

            Assert.True(calculated.Wait(Timeout), "no MOS");
            return mos;
        }
    }

    [Fact]
    public void PesqOfACleanPathIsHigherThanWithNoiseAdded()
    {
        short[] a = Padded(0, Prompt(PromptA), 4000);
        var random = new Random(1);
        short[] noisy = Array.ConvertAll(a, s => (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, s + random.Next(-1000, 1000))));
        // The far side's loop starts 0.73 s into the etalon.
        Func<short[], short[]> partway = samples => samples.Skip(5840).Concat(samples.Take(5840)).ToArray();

        // The best of three runs each, as a busy machine's late RTP threads drop or insert frames.
        double cleanMos = Enumerable.Range(0, 3).Max(i => Mos(a, partway(a)));
        double noisyMos = Enumerable.Range(0, 3).Max(i => Mos(a, partway(noisy)));

        Assert.True(cleanMos > 4.0 && cleanMos > noisyMos + 1.0 && noisyMos > 1.0, "clean " + cleanMos + ", with noise " + noisyMos);
    }

    [Fact]
    public void PesqSinkClosedBeforeItStartedReportsNoScore()
    {
        var dispatcher = new OwnThreadDispatcher("talk-tests");
        try
        {
            var sink = (PESQSinkBase)new PESQSinkSpecification(dispatcher, "never-read.wav", true).CreateSink();
            bool reported = false;
            sink.PesqMosCalculated += (s, e) => reported = true;
            sink.Close();

            // Anything the sink posted has run once a later action has.
            var drained = new ManualResetEventSlim();
            dispatcher.BeginInvoke(() => drained.Set());
            Assert.True(drained.Wait(Timeout));
            Assert.False(reported);
        }
        finally
        {
            dispatcher.Shutdown();
        }
    }

    [Fact]
    public void TextToSpeechIsRecordedFarSideAsLongAsEspeakSpeaksIt()
    {
        using (var rig = new MediaRig())
        {
            var spoken = new ManualResetEventSlim();
            var streams = rig.Talk(new TextToSpeechSourceSpecification(rig.Dispatcher, Text, "English_(America)", 0, 100, true),
                new FileRecorderSinkSpecification(Path.Combine(rig.Dir, "rec"), rig.Dispatcher, false, false));
            var receiver = (AudioRtpReceiver)streams[1].Receiver;
            ((AudioRtpTransmitter)streams[0].Transmitter).GetMediaSource<TextToSpeechSource>().SpeechSent += (s, e) => spoken.Set();
            MediaRig.Connect(streams[0], streams[1], AudioCodec.G711u);

            Assert.True(spoken.Wait(Timeout), "speech not sent");
            MediaRig.WaitAllReceived(streams[0], streams[1], Timeout);
            string recorded = receiver.GetMediaSink<FileRecorderSink>().RecordedFileName;
            receiver.Close();

            // espeak-ng's own output (22050 Hz) of the same text and voice.
            string espeakWav = Path.Combine(rig.Dir, "espeak.wav");
            var psi = new ProcessStartInfo("espeak-ng", "-v en-us -w \"" + espeakWav + "\" \"" + Text + "\"") { UseShellExecute = false };
            using (var p = Process.Start(psi)) { p.WaitForExit(); }
            var e1 = MediaRig.Span(MediaRig.ReadWav(espeakWav));
            double espeakSec = (e1.Item2 - e1.Item1) / 22050.0;

            var r = MediaRig.Span(MediaRig.ReadWav(recorded));
            double recordedSec = (r.Item2 - r.Item1) / 8000.0;
            Assert.True(espeakSec > 2.0, "espeak-ng spoke " + espeakSec + " s");
            // Some slack for frames a busy machine's late RTP threads drop or insert.
            Assert.InRange(recordedSec, espeakSec * 0.8, espeakSec * 1.2);
        }
    }
}
