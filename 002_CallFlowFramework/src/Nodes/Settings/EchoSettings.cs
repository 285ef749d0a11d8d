/*
 * Settings for the Echo talk. It carries no data beyond the base fields, treats a timeout as
 * normal completion and uses the Simple jitter buffer.
 */
using System;
using CallFlowFramework.Factories;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;

namespace CallFlowFramework.Nodes.Settings
{
    [Serializable]
    public class EchoSettings : TalkSettings
    {
        public override CallFlowFramework.Factories.TalkType TalkType { get { return CallFlowFramework.Factories.TalkType.Echo; } }
        /// <summary>
        /// False, so reaching the timeout is not reported as an error.
        /// </summary>
        public override bool TreatTimeoutAsError { get { return false; } }
        public override RTPAudio.JitterBufferType JitterBufferType { get { return RTPAudio.JitterBufferType.Simple; } }

        public EchoSettings(string call_name, CallFlowContext ctx, TimeSpan timeout)
            : base(call_name, ctx, timeout)
        {
        }
    }
}
