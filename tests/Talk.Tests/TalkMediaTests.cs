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
    /// The spoken part of the text as an 8 kHz WAV file in the folder.
    /// </summary>
    static string Prompt(string dir, string name, string text)
    {
        short[] speech = Audio.Speak(text);
        var span = Audio.Span(speech);
        return Audio.Write(dir, name, speech.Skip(span.Item1).Take(span.Item2 - span.Item1).ToArray());
    }

    [Fact]
    public void PromptSinksDetectWhichOfTwoPromptsIsSent()
    {
        string dir = Audio.NewDir();
        string a = Prompt(dir, "a.wav", PromptA), b = Prompt(dir, "b.wav", PromptB);
        // B is sent over and over, so a repetition that a late packet disturbed is followed by another.
        string sent = Audio.Write(dir, "sent.wav", Audio.Concat(new short[2000], Audio.Read(b), new short[4000]));
        using (var loop = new Loopback())
        {
            var detected = new CountdownEvent(2);
            loop.AddSource(new FirstPassEncodingFileSenderSourceSpecification(loop.Dispatcher, sent, true));
            // WaitForPrompt2 sinks for A and for B (a 250 ms fingerprint of 10 ms hashes), and a
            // WaitForPrompts sink for both with the default fingerprint.
            loop.AddSink(new PatternDetectorSinkSpecification(a, 250, 10, 16, 0.75, loop.Dispatcher));
            loop.AddSink(new PatternDetectorSinkSpecification(b, 250, 10, 16, 0.75, loop.Dispatcher));
            loop.AddSink(new PatternsDetectorSinkSpecification(new List<string> { a, b }, 0, 0, 16, 0.75, loop.Dispatcher));
            loop.Build();
            var sinks = loop.Receiver.MediaSinkTree.Single(k => k.Key is NullSink).Value.SubSinks.Cast<PatternsDetectorSink>().ToArray();
            sinks[1].PatternDetected += (s, e) => detected.Signal();
            sinks[2].PatternDetected += (s, e) => detected.Signal();
            loop.Start();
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
    /// PESQ MOS of the etalon against the file sent once, scored by the sink of a PESQ mark step
    /// that searches the etalon in the received signal.
    /// </summary>
    static double Mos(string etalon, string sent)
    {
        using (var loop = new Loopback())
        {
            var sentAll = new ManualResetEventSlim();
            var calculated = new ManualResetEventSlim();
            double mos = 0;
            loop.AddSource(new FirstPassEncodingFileSenderSourceSpecification(loop.Dispatcher, sent, false));
            loop.AddSink(new PESQSinkSpecification(loop.Dispatcher, etalon, true));
            loop.Build();
            var sink = loop.Receiver.GetMediaSink<PESQSinkBase>();
            sink.PesqMosCalculated += (s, e) => { mos = e.Value; calculated.Set(); };
            loop.Transmitter.GetMediaSource<FirstPassEncodingFileSenderSource>().SourceStopped += (s, e) => sentAll.Set();
            loop.Start();
            sink.StartDetecting();

            Assert.True(sentAll.Wait(Timeout), "file not sent");
            loop.WaitAllReceived(Timeout);
            // The linear-buffer sink scores when it is closed.
            loop.Receiver.Close();
            Assert.True(calculated.Wait(Timeout), "no MOS");
            return mos;
        }
    }

    [Fact]
    public void PesqOfACleanPathIsHigherThanWithNoiseAdded()
    {
        string dir = Audio.NewDir();
        string etalon = Prompt(dir, "a.wav", PromptA);
        short[] a = Audio.Read(etalon);
        var random = new Random(1);
        short[] noisy = Array.ConvertAll(a, s => (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, s + random.Next(-1000, 1000))));
        string clean = Audio.Write(dir, "clean.wav", Audio.Concat(new short[4000], a, new short[4000]));
        string withNoise = Audio.Write(dir, "noisy.wav", Audio.Concat(new short[4000], noisy, new short[4000]));

        // The best of three runs each, as a busy machine's late RTP threads drop or insert frames.
        double cleanMos = Enumerable.Range(0, 3).Max(i => Mos(etalon, clean));
        double noisyMos = Enumerable.Range(0, 3).Max(i => Mos(etalon, withNoise));

        Assert.True(cleanMos <= 4.5 && cleanMos > noisyMos + 1.0 && noisyMos > 1.0, "clean " + cleanMos + ", with noise " + noisyMos);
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
        string dir = Audio.NewDir();
        using (var loop = new Loopback())
        {
            var spoken = new ManualResetEventSlim();
            loop.AddSource(new TextToSpeechSourceSpecification(loop.Dispatcher, Text, "English_(America)", 0, 100, true));
            loop.AddSink(new FileRecorderSinkSpecification(Path.Combine(dir, "rec"), loop.Dispatcher, false, false));
            loop.Build();
            loop.Transmitter.GetMediaSource<TextToSpeechSource>().SpeechSent += (s, e) => spoken.Set();
            loop.Start();

            Assert.True(spoken.Wait(Timeout), "speech not sent");
            loop.WaitAllReceived(Timeout);
            string recorded = loop.Receiver.GetMediaSink<FileRecorderSink>().RecordedFileName;
            loop.Receiver.Close();

            // espeak-ng's own output (22050 Hz) of the same text and voice.
            string espeakWav = Path.Combine(dir, "espeak.wav");
            var psi = new ProcessStartInfo("espeak-ng", "-v en-us -w \"" + espeakWav + "\" \"" + Text + "\"") { UseShellExecute = false };
            using (var p = Process.Start(psi)) { p.WaitForExit(); }
            var e1 = Audio.Span(Audio.Read(espeakWav));
            double espeakSec = (e1.Item2 - e1.Item1) / 22050.0;

            var r = Audio.Span(Audio.Read(recorded));
            double recordedSec = (r.Item2 - r.Item1) / 8000.0;
            Assert.True(espeakSec > 2.0, "espeak-ng spoke " + espeakSec + " s");
            // Some slack for frames a busy machine's late RTP threads drop or insert.
            Assert.InRange(recordedSec, espeakSec * 0.8, espeakSec * 1.2);
        }
    }
}
