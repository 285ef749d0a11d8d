namespace RtpStack
{
	using RtpStack.Utils;
	using RtpStack.Audio;

    public interface IMediaSourceMixer
    {
        /// <summary>
        /// Returns only the mixed bytes; use the overload below when the payload type must travel
        /// with them.
        /// </summary>
        byte[] GetMixedSamples();

        // Data with the mixed samples and which audio codec to use
        // position on data buffer if any
        void GetMixedSamplesAndPayloadType(out byte[] data, out int pos, out AudioCodec audio_codec);
    }

}
