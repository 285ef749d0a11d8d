/*
 * Holds fixed settings for a DTMF-detector talk node on a named call: the zero-filling jitter
 * buffer, the DTMFDetector talk type, a file name, a sequence string and two skip flags, all set
 * once in the constructor.
 */
namespace CallFlowFramework.Nodes.Settings
{
  using System;

  using RtpStack.Audio;
  using RTPAudio = RtpStack.Audio.RTPAudio;

  using CallFlowFramework.Factories;

  [Serializable]
  public class DTMFDetectorSettings : TalkSettings
  {
    public override RTPAudio.JitterBufferType JitterBufferType
    {
      // Uses the gap-filling jitter buffer for recording, unlike the sender.
      get { return RTPAudio.JitterBufferType.SimpleWithZeroFilling; }
    }

    public override CallFlowFramework.Factories.TalkType TalkType
    {
      get { return TalkType.DTMFDetector; }
    }

    public string FileNameToRecord { get; private set; }

    public string DetectedSequence { get; private set; }

    public bool SkipDTMF           { get; private set; }

    public bool SkipSilence { get; private set; }

    /// <summary>
    /// A timeout counts as an error here, while AudioPlayerSettings returns false for it.
    /// </summary>
    public override bool TreatTimeoutAsError { get { return true; } }

    public DTMFDetectorSettings(string call_name, CallFlowContext ctx,
      TimeSpan timeout, string file_name_to_record, string detected_sequence, bool skip_dtmf, bool skip_silence)
      : base(call_name, ctx, timeout)
    {
      FileNameToRecord   = file_name_to_record;
      DetectedSequence   = detected_sequence;
      SkipDTMF           = skip_dtmf;
      SkipSilence        = skip_silence;
    }
  }
}
