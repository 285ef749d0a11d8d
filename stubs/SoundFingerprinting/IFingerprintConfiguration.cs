// Stand-in for SoundFingerprinting.Configuration.IFingerprintConfiguration (SoundFingerprinting is
// not served): only the type that RtpStack's PatternDetectorParams names; no caller uses a member
// of it.
namespace SoundFingerprinting.Configuration
{
    public interface IFingerprintConfiguration
    {
    }
}
