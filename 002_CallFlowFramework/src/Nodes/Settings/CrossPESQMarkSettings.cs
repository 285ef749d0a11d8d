/*
 * Immutable settings for the CrossPESQMark talk. They fix the talk type, count a timeout as an
 * error and choose the AlmostReal jitter buffer. They also store the record file name, the etalon
 * file name and the preliminary etalon search flag.
 */
using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    [Serializable]
    public class CrossPESQMarkSettings : TalkSettings
    {        
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.CrossPESQMark; } }
        /// <summary>
        /// Unlike PESQMarkSettings, which otherwise carries the same fields, a timeout here is
        /// reported as an error.
        /// </summary>
        public override bool TreatTimeoutAsError { get { return true; } }
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.AlmostReal; } }

        public string FileNameToRecord { get; private set; }
        public string EtalonFileName { get; private set; }
        public bool PreliminaryEtalonSearching { get; private set; }

        public CrossPESQMarkSettings(string call_name, CallFlowContext ctx, TimeSpan timeout, string file_name_to_record, string etalon_file_name, bool preliminary_etalon_searching)
            : base(call_name, ctx, timeout)
        {
            // Stored without checks, so null or empty file names pass through unchanged.
            FileNameToRecord = file_name_to_record;
            EtalonFileName = etalon_file_name;
            PreliminaryEtalonSearching = preliminary_etalon_searching;
        }        
    }
}
