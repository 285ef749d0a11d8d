/*
 * Holds fixed settings for an audio-player talk node on a named call: the zero-filling jitter
 * buffer, the AudioPlayer talk type, a file name and DTMF options passed to the constructor.
 */
namespace CallFlowFramework.Nodes.Settings
{
  using System;

  using RtpStack.Audio;
  using RTPAudio = RtpStack.Audio.RTPAudio;

  using CallFlowFramework.Factories;

  [Serializable]
  public class AudioPlayerSettings : TalkSettings
  {
    public override RTPAudio.JitterBufferType JitterBufferType
    {
      get { return RTPAudio.JitterBufferType.SimpleWithZeroFilling; }
    }

    public override CallFlowFramework.Factories.TalkType TalkType
    {
      get { return TalkType.AudioPlayer; }
    }

    public string FileNameToRecord { get; private set; }

    public bool OutOfBand { get; private set; }

    public TimeSpan DTMFDigitDuration { get; private set; }

    public TimeSpan DTMFPauseDuration { get; private set; }


    /// <summary>
    /// Returns false, while the detector and sender settings return true; every other property is
    /// set once in the constructor and has a private setter.
    /// </summary>
    public override bool TreatTimeoutAsError { get { return false; } } 

    public AudioPlayerSettings(string call_name, CallFlowContext ctx,
      TimeSpan timeout, string file_name_to_record, bool out_of_band, 
        TimeSpan dtmf_digit_duration, TimeSpan dtmf_pause_duration)
      : base(call_name, ctx, timeout)
    {
      FileNameToRecord   = file_name_to_record;
      OutOfBand          = out_of_band;
      DTMFDigitDuration  = dtmf_digit_duration;
      DTMFPauseDuration  = dtmf_pause_duration;
    }
  }
}
