/*
 * Holds fixed settings for a DTMF-sender talk node on a named call: the transmitter jitter buffer
 * type, the DTMFSender talk type, an out-of-band flag, a digit sequence, and the digit and pause
 * durations, all set once in the constructor.
 */
namespace CallFlowFramework.Nodes.Settings
{
  using System;

  using RtpStack.Audio;
  using RTPAudio = RtpStack.Audio.RTPAudio;

  using CallFlowFramework.Factories;

  [Serializable]
  public class DTMFSenderSettings : TalkSettings
  {
    public override RTPAudio.JitterBufferType JitterBufferType
    {
      // Uses the transmitter-node jitter buffer, unlike the detector and player, which use the gap-filling one.
      get { return RTPAudio.JitterBufferType.NullForTransmitterNodes; }
    }

    public override CallFlowFramework.Factories.TalkType TalkType
    {
      get { return TalkType.DTMFSender; }
    }

    public bool OutOfBand { get; private set; }

    public string DTMFSeq { get; private set; }

    public TimeSpan DTMFDigitDuration { get; private set; }

    public TimeSpan DTMFPauseDuration { get; private set; }

    /// <summary>
    /// As in the detector settings, and unlike the audio player, a timeout counts as an error.
    /// </summary>
    public override bool TreatTimeoutAsError { get { return true; } }

    public DTMFSenderSettings(string call_name, CallFlowContext ctx,
      TimeSpan timeout, bool out_of_band, string dtmf_seq, TimeSpan dtmf_digit_duration,
      TimeSpan dtmf_pause_duration)
      : base(call_name, ctx, timeout)
    {
      OutOfBand = out_of_band;
      DTMFSeq = dtmf_seq;
      DTMFDigitDuration = dtmf_digit_duration;
      DTMFPauseDuration = dtmf_pause_duration;
    }

  }
}
