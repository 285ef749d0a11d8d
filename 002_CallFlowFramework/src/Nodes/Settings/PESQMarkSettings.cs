/*
 * Immutable settings for the PESQMark talk, with the AlmostReal jitter buffer and a timeout that
 * is not an error. They store the record file name, the etalon file name and the preliminary
 * etalon search flag exactly as given.
 */
using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    [Serializable]
    public class PESQMarkSettings : TalkSettings
    {
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.PESQMark; } }
        /// <summary>
        /// Differs from CrossPESQMarkSettings here: running out of time is not an error for this
        /// talk.
        /// </summary>
        public override bool TreatTimeoutAsError { get { return false; } }
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.AlmostReal; } }

        public string FileNameToRecord { get; private set; }
        public string EtalonFileName { get; private set; }
        public bool PreliminaryEtalonSearching { get; private set; }      
        
        public PESQMarkSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string etalon_file_name, bool preliminary_etalon_searching)
            : base(call_name, ctx, timeout)
        {
            // No validation is done; null or empty names are kept as given.
            FileNameToRecord = file_name_to_record;
            EtalonFileName = etalon_file_name;
            PreliminaryEtalonSearching = preliminary_etalon_searching;
        }        
    }
}
