/*
 * Builds Talk nodes in the telephony domain, with one static factory for each kind of audio task.
 * Each factory makes a fresh TalkProxy and packs its arguments, together with the context's remote
 * reference, into a task-specific settings object. It then passes that single object to
 * CreateNodeInTelephonyDomain with typeof(Talk), so the settings type alone decides what the node
 * does. RecordedFileName and ReceivedDigits read results back through Node. A null ctx fails at
 * ctx.RemoteRef before any node is created.
 */
using System;

using CallFlowFramework.Nodes;
using CallFlowFramework;

namespace CallFlowFramework.CrossDomainExecution
{
    // This class creates properly constructed Talk node, returns its proxy
    // and invokes Execute method on it
    public class TalkProxy : CallFlowNodeProxyBase
    {
        /// <summary>
        /// Reads through Node cast to Talk; when Node is null or not a Talk, this returns the empty
        /// string instead of null, so callers need no null check.
        /// </summary>
        public string RecordedFileName
        {
            get
            {
                Talk tn = Node as Talk;
                if (tn != null)
                    return tn.RecordedFileName;

                return string.Empty;
            }
        }
        /// <summary>
        /// Uses the same fallback as RecordedFileName: the empty string whenever Node is not a
        /// Talk.
        /// </summary>
        public string ReceivedDigits
        {
            get
            {
                Talk tn = Node as Talk;
                if (tn != null)
                    return tn.ReceivedDigits;

                return string.Empty;
            }
        }

        /// <summary>
        /// The optional flags default to false and are always forwarded, so the settings object
        /// receives every value explicitly.
        /// </summary>
        public static TalkProxy CreateVoiceRecorder(string call_name, CallFlowContextProxy ctx, TimeSpan timeout, string file_name, bool measure_first_packet_time = false, bool skip_dtmf = false, bool skip_silence = false)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.VoiceRecorderSettings(call_name, ctx.RemoteRef, timeout, file_name, measure_first_packet_time, skip_dtmf, skip_silence) });
            return tp;
        }

        /// <summary>
        /// Unlike the recorder, loop_playback has no default and must be given by every caller.
        /// </summary>
        public static TalkProxy CreateVoiceSender(string call_name, CallFlowContextProxy ctx, TimeSpan timeout, string file_name, bool loop_playback)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.VoiceSenderSettings(call_name, ctx.RemoteRef, timeout, file_name, loop_playback) });
            return tp;
        }

        /// <summary>
        /// out_of_band is forwarded ahead of the digit sequence and the two durations, in the same
        /// order as this method's parameters.
        /// </summary>
        public static TalkProxy CreateDTMFSender(   string call_name, CallFlowContextProxy ctx, TimeSpan timeout, 
                                                    bool out_of_band,
                                                    string dtmf_seq, TimeSpan dtmf_symb_duration, TimeSpan dtmf_pause_duration)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.DTMFSenderSettings(      call_name, ctx.RemoteRef, timeout,
                                                                                                         out_of_band,
                                                                                                        dtmf_seq, dtmf_symb_duration, dtmf_pause_duration) });
            return tp;
        }

        /// <summary>
        /// The expected digit sequence sits between file_name and the skip flags, which default to
        /// false.
        /// </summary>
        public static TalkProxy CreateDTMFDetector(string call_name, CallFlowContextProxy ctx, TimeSpan timeout, string file_name, string dtmf_seq, bool skip_dtmf = false, bool skip_silence = false)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.DTMFDetectorSettings(call_name, ctx.RemoteRef, timeout, file_name, dtmf_seq, skip_dtmf, skip_silence) });
            return tp;
        }

        /// <summary>
        /// rate and volume are passed through as given, with no range check here.
        /// </summary>
        public static TalkProxy CreateTextToSpeech(string call_name, CallFlowContextProxy ctx, TimeSpan timeout, string text, string voice_name, int rate, int volume)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.TextToSpeechSettings(call_name, ctx.RemoteRef, timeout, text, voice_name, rate, volume) });
            return tp;
        }

        /// <summary>
        /// The silence wait and the sound wait share one shape, a file name plus a duration, and
        /// differ only in the settings type they build.
        /// </summary>
        public static TalkProxy CreateWaitForSilence(string call_name, CallFlowContextProxy ctx, TimeSpan timeout, string file_name, TimeSpan silence_duration)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.WaitForSilenceSettings(call_name, ctx.RemoteRef, timeout, file_name, silence_duration) });
            return tp;
        }

        public static TalkProxy CreateWaitForSound(string call_name, CallFlowContextProxy ctx, TimeSpan timeout, string file_name, TimeSpan sound_duration)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.WaitForSoundSettings(call_name, ctx.RemoteRef, timeout, file_name, sound_duration) });
            return tp;
        }

        /// <summary>
        /// Uses WaitForPromptSettings, which takes only the threshold after the two file names,
        /// unlike the Prompt2 variants.
        /// </summary>
        public static TalkProxy CreateWaitForPrompt(string call_name, CallFlowContextProxy ctx, TimeSpan timeout,
                                                    string file_name_to_record, string pattern_file_name, int threshold_percent)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.WaitForPromptSettings(call_name, ctx.RemoteRef, timeout, file_name_to_record, pattern_file_name, threshold_percent ) });
            return tp;
        }

        // !!! The detailed constructor shall be used for experiments only !!! 
        public static TalkProxy CreateWaitForPrompt2(string call_name, CallFlowContextProxy ctx, TimeSpan timeout,
                                                    string file_name_to_record, string pattern_file_name, 
                                                    int signal_fingerprint_len_ms, int fingerprint_hashing_step_ms, int etalon_step_ms, int threshold_percent)
        {
            TalkProxy tp = new TalkProxy();
            // The argument order differs from this method's parameters: threshold_percent comes
            // right after pattern_file_name, followed by the fingerprint length, the hashing step
            // and the etalon step. Because all of these are int, reordering either list still
            // compiles and silently swaps values.
            tp.CreateNodeInTelephonyDomain(typeof(Talk),    new object[] { new Nodes.Settings.WaitForPrompt2Settings(call_name, ctx.RemoteRef, timeout, file_name_to_record, pattern_file_name,
                                                                                                               threshold_percent, signal_fingerprint_len_ms, fingerprint_hashing_step_ms, etalon_step_ms)});
            return tp;
        }

        /// <summary>
        /// This shorter overload keeps the caller's threshold and supplies fixed values for the
        /// three trailing slots instead of taking them as parameters.
        /// </summary>
        public static TalkProxy CreateWaitForPrompt2(string call_name, CallFlowContextProxy ctx, TimeSpan timeout,
                                                 string file_name_to_record, string pattern_file_name, int threshold_percent)
        {
            TalkProxy tp = new TalkProxy();
            // threshold_percent comes right after the pattern file, and the fixed numbers fill the
            // three length and step slots after it.
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.WaitForPrompt2Settings(call_name, ctx.RemoteRef, timeout,
                                                                                                            file_name_to_record, pattern_file_name, threshold_percent, 0, 0, 16)});
            return tp;
        }
        /// <summary>
        /// Takes a list of pattern files and passes the same fixed trailing values as the short
        /// CreateWaitForPrompt2, forwarding the list as is.
        /// </summary>
        public static TalkProxy CreateWaitForPrompts(string call_name, CallFlowContextProxy ctx, TimeSpan timeout,
                                                     string file_name_to_record, System.Collections.Generic.List<string> pattern_file_names, int threshold_percent)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.WaitForPromptsSettings(call_name, ctx.RemoteRef, timeout, file_name_to_record, pattern_file_names, threshold_percent, 0, 0, 16) });
            return tp;
        }
        /// <summary>
        /// preliminary_etalon_searching defaults to false and is forwarded unchanged;
        /// CreateCrossPESQMark below has the same parameters but builds CrossPESQMarkSettings.
        /// </summary>
        public static TalkProxy CreatePESQMark(string call_name, CallFlowContextProxy ctx, TimeSpan timeout,
                                                   string file_name_to_record, string pattern_file_name, bool preliminary_etalon_searching = false)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.PESQMarkSettings(call_name, ctx.RemoteRef, timeout, file_name_to_record, pattern_file_name, preliminary_etalon_searching) });
            return tp;
        }
        public static TalkProxy CreateCrossPESQMark(string call_name, CallFlowContextProxy ctx, TimeSpan timeout,
                                                   string file_name_to_record, string pattern_file_name, bool preliminary_etalon_searching = false)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.CrossPESQMarkSettings(call_name, ctx.RemoteRef, timeout, file_name_to_record, pattern_file_name, preliminary_etalon_searching) });
            return tp;
        }

        /// <summary>
        /// The RTT and echo factories need only the call name, context and timeout.
        /// </summary>
        public static TalkProxy CreateRTTTest(string call_name, CallFlowContextProxy ctx, TimeSpan timeout)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.RTTSettings(call_name, ctx.RemoteRef, timeout) });
            return tp;
        }

        public static TalkProxy CreateEcho(string call_name, CallFlowContextProxy ctx, TimeSpan timeout)
        {
            TalkProxy tp = new TalkProxy();
            tp.CreateNodeInTelephonyDomain(typeof(Talk), new object[] { new Nodes.Settings.EchoSettings(call_name, ctx.RemoteRef, timeout) });
            return tp;
        }
    }
}
