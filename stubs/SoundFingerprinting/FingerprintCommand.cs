// Stand-in for SoundFingerprinting.Command.FingerprintCommand (SoundFingerprinting is not served):
// only the type that RtpStack's PatternDetectorParams names; no caller uses a member of it.
using System;

namespace SoundFingerprinting.Command
{
    [Serializable]
    public class FingerprintCommand
    {
    }
}
