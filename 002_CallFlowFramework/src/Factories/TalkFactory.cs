/*
 * Holds the settings of one talk step and turns them into a Talk node. OnCreate fills the
 * properties from attributes of an XML element, using a fallback for each missing attribute, and
 * OnSerialize writes the same attributes back so a saved element loads again. Both run the base
 * class first, so shared attributes such as the call name and timeout are handled before these.
 * Create reads TalkType to choose which Talk maker to call and which properties it receives, so
 * most properties matter only in some modes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Speech.Synthesis;
using System.Xml.Linq;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.Factories
{
    public class TalkFactory : NamedCallFlowNodeFactory
    {
        /// <summary>
        /// Passed only to the WaitForPrompt, WaitForPrompt2 and WaitForPrompts nodes; when the
        /// attribute is absent it is read as 75.
        /// </summary>
        public int FidelityThreshold { get; set; }

        /// <summary>
        /// Kept in XML as whole seconds: read from SilenceDurationSec as an integer and written
        /// back truncated, so 5.7 s is saved as 5. Used by the WaitForSilence and WaitForSound
        /// nodes.
        /// </summary>
        public System.TimeSpan SilenceDuration { get; set; }

        /// <summary>The sequence of dTMF symbols to send or detect</summary>
        public string DTMFSequence { get; set; }

        /// <summary>The pause between the dTMF symbol endings and the next dTMF symbol beginnings</summary>
        public System.TimeSpan DTMFPause { get; set; }

        /// <summary>The dTMF symbol actual duration (usually lesser than dTMFSymbolTimeout)</summary>
        public System.TimeSpan DTMFSymbolDuration { get; set; }

        /// <summary>The flag indicating that dTMF is sent out of band in RTP message extensions, as opposed to being generated as RTP data</summary>
        public bool OutOfBandDTMF { get; set; }

        /// <summary>The text to turn in speech bitstream</summary>
        public string TextToSpeechText { get; set; }

        /// <summary>The name of the TTS voice</summary>
        public string TextToSpeechVoiceName { get; set; }

        /// <summary>The TTS voice rate in range [-10; 10]</summary>
        public int TextToSpeechRate { get; set; }

        /// <summary>The TTS voice volume in range [0; 100]</summary>
        public int TextToSpeechVolume { get; set; }

        /// <summary>The source file name of the voice bitstream to send</summary>
        public string FileNameToSend { get; set; }

        /// <summary>The flag indicating that voice bitstream sinding should be looped</summary>
        public bool LoopPlayback { get; set; }

        /// <summary>The target file name, to which the recorded voice bitstream should be saved</summary>
        public string FileNameToRecord { get; set; }

        /// <summary>The pattern file name, which is being compared with voice being recorded</summary>
        public string PatternFileName { get; set; }

        /// <summary>The pattern file names, which are being compared with voice being recorded</summary>
        public List<string> PatternFileNames { get; set; }

        /// <summary>The type of talk being run</summary>
        public TalkType TalkType  { get; set; }

        /// <summary>
        /// SkipDTMF and SkipSilence reach only the DTMFDetector and VoiceRecorder nodes.
        /// </summary>
        public bool SkipDTMF { get; set; }
        public bool SkipSilence { get; set; }

        protected override void OnCreate(XElement parent_element)
        {
            // The base attributes are read first; each attribute below falls back to the default
            // shown when it is absent.
            base.OnCreate(parent_element);

            DTMFSequence = GetStringFromElement(parent_element, @"", @"DtmfSequence");
            // Pause and symbol length are read as millisecond doubles; a missing DtmfPauseMs gives
            // 50 ms and a missing DtmfSymbolDurationMs gives 250 ms.
            DTMFPause = System.TimeSpan.FromMilliseconds(ParseDoubleFromElement(parent_element, 50, @"DtmfPauseMs"));
            DTMFSymbolDuration = System.TimeSpan.FromMilliseconds(ParseDoubleFromElement(parent_element, 250, @"DtmfSymbolDurationMs"));
            OutOfBandDTMF = ParseBoolFromElement(parent_element, false, @"OutOfBandDTMF");
            TextToSpeechText = GetStringFromElement(parent_element, @"", @"TextToSpeechText");
            TextToSpeechVoiceName = GetStringFromElement(parent_element, @"", @"TextToSpeechVoiceName");
            TextToSpeechRate = ParseIntFromElement(parent_element, 0, @"TextToSpeechRate");
            TextToSpeechVolume = ParseIntFromElement(parent_element, 100, @"TextToSpeechVolume");
            FileNameToSend = GetStringFromElement(parent_element, @"", @"FileNameToSend");
            LoopPlayback = ParseBoolFromElement(parent_element, true, @"LoopPlayback");
            FileNameToRecord = GetStringFromElement(parent_element, @"", @"FileNameToRecord");
            PatternFileName = GetStringFromElement(parent_element, @"", @"PatternFileName");

            // One attribute holds several names separated by '|', so "a.wav|b.wav" becomes two
            // entries. When the attribute is absent the list is set empty rather than null, giving
            // string.Join in OnSerialize a list to work on.
            XAttribute name = parent_element.Attribute(@"PatternFileNames");
            if (null != name)
            {
                var sFileNames = name.Value;
                PatternFileNames = sFileNames.Split('|').ToList();
            }
            else
            {
                PatternFileNames = new List<string>();
            }

            SilenceDuration = System.TimeSpan.FromSeconds(ParseIntFromElement(parent_element, 5, @"SilenceDurationSec"));
            FidelityThreshold = ParseIntFromElement(parent_element, 75, @"FidelityThreshold");
            SkipDTMF = ParseBoolFromElement(parent_element, false, @"SkipDTMF");
            SkipSilence = ParseBoolFromElement(parent_element, false, @"SkipSilence");

            // When the TalkType attribute is missing, the string "DTMFSender" is parsed, which
            // yields that mode.
            var mode = TalkType.DTMFSender;
            System.Enum.TryParse(GetStringFromElement(parent_element, @"DTMFSender", @"TalkType"), out mode);
            TalkType = mode;
        }

        protected override void OnSerialize(XElement parent_element)
        {
            // The attribute names here must match the ones read in OnCreate, or a saved element
            // will not load back. XElement.Add throws if an attribute name is added twice, and
            // XAttribute throws on a null value, so every string property must be non-null by this
            // point.
            base.OnSerialize(parent_element);

            parent_element.Add(new XAttribute(@"DtmfSequence", DTMFSequence));
            // Milliseconds are written with the invariant culture so the decimal separator does
            // not depend on the machine's locale; a 100 ms pause is written as "100".
            parent_element.Add(new XAttribute(@"DtmfPauseMs", DTMFPause.TotalMilliseconds.ToString(CultureInfo.InvariantCulture)));
            parent_element.Add(new XAttribute(@"DtmfSymbolDurationMs", DTMFSymbolDuration.TotalMilliseconds.ToString(CultureInfo.InvariantCulture)));
            parent_element.Add(new XAttribute(@"OutOfBandDTMF", OutOfBandDTMF));
            parent_element.Add(new XAttribute(@"TextToSpeechText", TextToSpeechText));
            parent_element.Add(new XAttribute(@"TextToSpeechVoiceName", TextToSpeechVoiceName));
            parent_element.Add(new XAttribute(@"TextToSpeechRate", TextToSpeechRate));
            parent_element.Add(new XAttribute(@"TextToSpeechVolume", TextToSpeechVolume));
            parent_element.Add(new XAttribute(@"FileNameToSend", FileNameToSend));
            parent_element.Add(new XAttribute(@"LoopPlayback", LoopPlayback));
            parent_element.Add(new XAttribute(@"FileNameToRecord", FileNameToRecord));
            parent_element.Add(new XAttribute(@"PatternFileName", PatternFileName));
            // Uses the same '|' separator that OnCreate splits on, so a file name containing '|'
            // would load back as two names.
            parent_element.Add(new XAttribute(@"PatternFileNames", string.Join("|", PatternFileNames)));
            // The enum is written by its name, which is the form the TryParse in OnCreate reads.
            parent_element.Add(new XAttribute(@"TalkType", TalkType));
            parent_element.Add(new XAttribute(@"SilenceDurationSec", (int) SilenceDuration.TotalSeconds));
            parent_element.Add(new XAttribute(@"FidelityThreshold", FidelityThreshold.ToString()));
            parent_element.Add(new XAttribute(@"SkipDTMF", SkipDTMF));
            parent_element.Add(new XAttribute(@"SkipSilence", SkipSilence));
        }

        public override CallFlowNode Create(CallFlowContext ctx)
        {
            // Each mode passes only the properties its node uses. A TalkType value not listed here
            // falls through to return null, so callers must be ready for a null node.
            switch (TalkType)
            {
                case TalkType.DTMFDetector:
                    return Nodes.Talk.CreateDTMFDetector(CallName, ctx, Timeout, FileNameToRecord, DTMFSequence, SkipDTMF, SkipSilence);
                case TalkType.DTMFSender:
                    return Nodes.Talk.CreateDTMFSender(CallName, ctx, Timeout, OutOfBandDTMF, DTMFSequence, DTMFSymbolDuration, DTMFPause);
                case TalkType.TextToSpeech:
                    return Nodes.Talk.CreateTextToSpeech(CallName, ctx, Timeout, TextToSpeechText, TextToSpeechVoiceName, TextToSpeechRate, TextToSpeechVolume);
                case TalkType.VoiceRecorder:
                    return Nodes.Talk.CreateVoiceRecorder(CallName, ctx, Timeout, FileNameToRecord, true, SkipDTMF, SkipSilence);
                case TalkType.VoiceSender:
                    return Nodes.Talk.CreateVoiceSender(CallName, ctx, Timeout, FileNameToSend, LoopPlayback);
                case TalkType.WaitForPrompt:
                    return Nodes.Talk.CreateWaitForPrompt(CallName, ctx, Timeout, FileNameToRecord, PatternFileName,FidelityThreshold);
                case TalkType.WaitForPrompt2:
                    return Nodes.Talk.CreateWaitForPrompt2(CallName, ctx, Timeout, FileNameToRecord, PatternFileName,FidelityThreshold);
                case TalkType.WaitForPrompts:
                    // Only this mode uses the list of pattern files; the other pattern modes take
                    // the single PatternFileName.
                    return Nodes.Talk.CreateWaitForPrompts(CallName, ctx, Timeout, FileNameToRecord, PatternFileNames,FidelityThreshold);
                case TalkType.WaitForSilence:
                    return Nodes.Talk.CreateWaitForSilence(CallName, ctx, Timeout, FileNameToRecord, SilenceDuration);
                case TalkType.WaitForSound:
                    return Nodes.Talk.CreateWaitForSound(CallName, ctx, Timeout, FileNameToRecord, SilenceDuration);
                case TalkType.Echo:
                    return Nodes.Talk.CreateEcho(CallName, ctx, Timeout);
                case TalkType.RTTTest:
                    return Nodes.Talk.CreateRTTTest(CallName, ctx, Timeout);
                case TalkType.PESQMark:
                    return Nodes.Talk.CreatePESQMark(CallName, ctx, Timeout, FileNameToRecord, PatternFileName, false);
                case TalkType.CrossPESQMark:
                    return Nodes.Talk.CreateCrossPESQMark(CallName, ctx, Timeout, FileNameToRecord, PatternFileName, false);
            }
            return null;
        }

        public TalkFactory(XElement image)
            : base(image)
        {
        }

        public TalkFactory()
            : base()
        {
            // Defaults for a factory built in code. They are set apart from the fallbacks in
            // OnCreate: the DTMF pause and symbol duration are 100 and 200 ms here, but 50 and 250
            // ms there.
            DTMFSequence = string.Empty;
            FileNameToRecord = string.Empty;
            FileNameToSend = string.Empty;
            LoopPlayback = true;
            PatternFileName = string.Empty;
            PatternFileNames = new List<string>();
            TalkType = TalkType.DTMFSender;
            SilenceDuration = System.TimeSpan.FromSeconds(5);
            DTMFPause = System.TimeSpan.FromMilliseconds(100);
            DTMFSymbolDuration = System.TimeSpan.FromMilliseconds(200);
            OutOfBandDTMF = false;
            TextToSpeechText = string.Empty;
            // The voice defaults to the first installed speech synthesis voice, or to an empty
            // name when none is installed.
            var synthesizer = new SpeechSynthesizer();
            var installedVoices = synthesizer.GetInstalledVoices();
            TextToSpeechVoiceName = installedVoices.Count > 0 ? installedVoices[0].VoiceInfo.Name : string.Empty;
            TextToSpeechRate = 0;
            TextToSpeechVolume = 100;
            FidelityThreshold = 75;
            SkipDTMF = false;
            SkipSilence = false;
        }
    }
}
