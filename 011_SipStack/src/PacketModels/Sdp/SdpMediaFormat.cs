namespace SipStack.PacketModels.Sdp
{
    /// <summary>
    /// One payload format of an "m=" line and its "a=rtpmap" value, when one was given.
    /// </summary>
    public class SdpMediaFormat
    {
        public int FormatId { get; private set; }
        public string FormatAttribute { get; set; }

        public SdpMediaFormat(int format_id)
        {
            FormatId = format_id;
        }
    }
}
