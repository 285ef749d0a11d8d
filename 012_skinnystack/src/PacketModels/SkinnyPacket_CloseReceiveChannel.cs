/*
 * Models the close receive channel message as three 32-bit integers: conference ID, pass-through
 * party ID and call ID. ParsePacket and WritePacketFields handle them in that same order. The
 * 12-byte minimum and MaxContentSize both equal the three 4-byte fields.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_CloseReceiveChannel : SkinnyPacketBase
    {
        public SkinnyPacket_CloseReceiveChannel(int conference_id, int pass_thru_party_id, int call_id)
        {
            this.ConferenceID = conference_id;
            this.PassThruPartyID = pass_thru_party_id;
            this.CallID = call_id;
        }

        public SkinnyPacket_CloseReceiveChannel(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.CloseReceiveChannel; }
        }

        public int ConferenceID
        {
            get;
            private set;
        }

        public int PassThruPartyID
        {
            get;
            private set;
        }

        public int CallID
        {
            get;
            private set;
        }

        /// <summary>
        /// A body shorter than 12 bytes throws before any read, so ReadPos is not moved.
        /// </summary>
        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            if (msg_len < 12)
                throw new Exception("Invalid CloseReceiveChannel content length: " + msg_len.ToString());

            this.ConferenceID = ReadInt32(data);
            this.PassThruPartyID = ReadInt32(data);
            this.CallID = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The && chain stops at the first failed write, so a false result can leave only part
            // of the body in dst.
            return Write(dst, this.ConferenceID)
                && Write(dst, this.PassThruPartyID)
                && Write(dst, this.CallID);
        }

        public override int MaxContentSize
        {
            get
            {
                return 12;
            }
        }

        public override string Summary
        {
            get
            {
                return "Close Receive Channel Message";
            }
        }
    }
}
