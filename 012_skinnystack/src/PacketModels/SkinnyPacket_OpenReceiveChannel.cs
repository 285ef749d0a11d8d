/*
 * Models the open receive channel message. ParsePacket reads six 32-bit fields: conference ID,
 * pass-through party ID, packet interval, payload code, echo cancel flag and G.723 bit rate.
 * WritePacketFields writes those six, then the conference ID again, then 64 zero bytes. The echo
 * cancel flag travels as an integer in which only 1 means true.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_OpenReceiveChannel : SkinnyPacketBase
    {
        public SkinnyPacket_OpenReceiveChannel(int conference_id, int pass_thru_party_id, int ms_per_packet, SkinnyPayload.PayloadCode payload_code, bool echo_cancel, int g723bitrate)
        {
            this.ConferenceID = conference_id;
            this.PassThruPartyID = pass_thru_party_id;
            this.MsPerPacket = ms_per_packet;
            this.PayloadCode = payload_code;
            this.EchoCancel = echo_cancel;
            this.G723BitRate = g723bitrate;
        }

        public SkinnyPacket_OpenReceiveChannel(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.OpenReceiveChannel; }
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

        public int MsPerPacket
        {
            get;
            private set;
        }

        public SkinnyPayload.PayloadCode PayloadCode
        {
            get;
            private set;
        }

        public bool EchoCancel
        {
            get;
            private set;
        }

        public int G723BitRate
        {
            get;
            private set;
        }

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            // ParsePacket needs only the first 24 bytes, which hold the six fields it reads.
            if (msg_len < 24)
                throw new Exception("Invalid OpenReceiveChannel content length: " + msg_len.ToString());

            this.ConferenceID = ReadInt32(data);
            this.PassThruPartyID = ReadInt32(data);
            this.MsPerPacket = ReadInt32(data);
            int payload_code = ReadInt32(data);
            // An undefined payload code maps to G711_u_64k.
            this.PayloadCode = (SkinnyPayload.PayloadCode)(Enum.IsDefined(typeof(SkinnyPayload.PayloadCode), payload_code) ? payload_code : (int)SkinnyPayload.PayloadCode.G711_u_64k);
            // Only exactly 1 counts as true; 0, 2 or -1 all give false, while writing always emits
            // 1 or 0.
            this.EchoCancel = (1 == ReadInt32(data));
            this.G723BitRate = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // Writes 6 × 4 = 24 bytes of fields, a second 4-byte ConferenceID and 64 zero bytes,
            // so 24 + 4 + 64 = 92, which is MaxContentSize.
            return Write(dst, this.ConferenceID)
                && Write(dst, this.PassThruPartyID)
                && Write(dst, this.MsPerPacket)
                && Write(dst, (int)this.PayloadCode)
                && Write(dst, this.EchoCancel ? 1 : 0)
                && Write(dst, this.G723BitRate)
                && Write(dst, this.ConferenceID)               // Also written on original receive message
                && Zero(dst, 64);
        }

        public override int MaxContentSize
        {
            get
            {
                return 92;
            }
        }

        public override string Summary
        {
            get
            {
                return "OpenReceiveChannel Message";
            }
        }
    }
}
