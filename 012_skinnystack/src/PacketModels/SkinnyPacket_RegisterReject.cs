/*
 * Models the register reject message, whose body is a single display text string. The parsing
 * constructor reads the text from the bytes left before the message end, and the text constructor
 * builds a packet to be written by WritePacketFields.
 */
using System;

using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_RegisterReject : SkinnyPacketBase
    {
        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            // The bytes between the read position and the message end form the text; for example,
            // ReadPos 20 and end 52 give 32 bytes.
            int content_length = message_end_offset - data.ReadPos;
            // An empty or negative span throws, and a span longer than the display text limit is
            // cut to that limit, leaving trailing bytes unread.
            if (content_length <= 0)
            {
                throw new Exception("Invalid RegisterReject content length: " + content_length);
            }
            else if (content_length > MaxContentSize)
            {
                content_length = MaxContentSize;
            }

            DisplayText = ReadString(data, content_length);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            return Write(dst, DisplayText, MaxContentSize);
        }

        
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.RegisterRejectMessage; } }
        public override int MaxContentSize { get { return cStationMaxDisplayTextSize; } }
        public override string Summary { get { return "Register Reject Message"; } }

        public string DisplayText { get; private set; }

        public SkinnyPacket_RegisterReject(string display_text)
        {
            DisplayText = display_text;
        }

        public SkinnyPacket_RegisterReject(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }
    }
}
