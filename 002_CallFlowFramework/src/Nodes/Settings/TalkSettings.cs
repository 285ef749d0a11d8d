using System;
using RtpStack.Audio;
using RTPAudio = RtpStack.Audio.RTPAudio;
using CallFlowFramework.Factories;

namespace CallFlowFramework.Nodes.Settings
{
    /// <summary>
    /// The serialized structure for talk settings state
    /// </summary>
    [Serializable]
    public abstract class TalkSettings : CallOwnerNodeSettings
    {
        /// <summary>
        /// Desirable JitterBufferType mode
        /// </summary>
        abstract public RTPAudio.JitterBufferType JitterBufferType
        {
            // The three abstract members are read-only and computed by each derived type, so they
            // carry no stored state and cannot be set through the constructor.
            get;
        }
        /// <summary>
        /// Talking type
        /// </summary>
        abstract public TalkType TalkType
        {
            get;
        }
        /// <summary>
        /// Flag to define the behavior on talk node timeout occuring - in a case of true the timeout is treated as error and a call will be finished
        /// </summary>
        abstract public bool TreatTimeoutAsError
        {
            get;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="call_name"></param>
        /// <param name="ctx"></param>
        /// <param name="timeout"></param>
        public TalkSettings(string call_name, CallFlowContext ctx, TimeSpan timeout)
            : base(call_name, ctx, timeout)
        {
        }
    }
}
