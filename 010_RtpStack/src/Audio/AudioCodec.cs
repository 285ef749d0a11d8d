namespace RtpStack.Audio
{
    // Represents an RTP payload type audio codec
    public enum AudioCodec
    {
        /// <summary>
        /// Values are RTP payload type numbers, so members are not in numeric order and must not be
        /// renumbered.
        /// </summary>
        G711u = 0,
        G711a = 8,
        GSM = 3,
        // http://www.iana.org/assignments/rtp-parameters/rtp-parameters.xml
        Speex = 97,
        G721 = 2,
        G722 = 9,
        G728 = 15,
        G729 = 18,
        ComfortNoise = 13,
        RTPEvent = 101,
    }
}
