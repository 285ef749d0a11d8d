// Stand-in for SoundFingerprinting.IModelService (SoundFingerprinting is not served): only the type
// that RtpStack's PatternDetectorParams names; no caller uses a member of it.
namespace SoundFingerprinting
{
    public interface IModelService
    {
    }
}
