/*
 * Settings for the RTTTest talk. It has no extra fields, uses the Simple jitter buffer and does
 * not count a timeout as an error.
 */
using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    [Serializable]
    public class RTTSettings : TalkSettings
    {
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.RTTTest; } }
        public override bool TreatTimeoutAsError { get { return false; } }
        /// <summary>
        /// Simple buffer, as in EchoSettings; the other talks here use AlmostReal.
        /// </summary>
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.Simple; } }

        public RTTSettings(string call_name, CallFlowContext ctx, TimeSpan timeout)
            : base(call_name, ctx, timeout)
        {
        }
    }
}
