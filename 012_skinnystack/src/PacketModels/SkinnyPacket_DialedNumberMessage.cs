/*
 * Models the dialed number message: a called-party number in a fixed field of
 * cStationMaxDirnumSize bytes, then line instance and call ID as 32-bit integers. ParsePacket and
 * WritePacketFields use the same field order and the same string width.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_DialedNumberMessage : SkinnyPacketBase
    {
        public enum CallTypes
        {
            InBoundCall = 1,
            OutBoundCall = 2
        }

        public SkinnyPacket_DialedNumberMessage(string called_party_number, int line_instance, int call_id)
        {
            this.CalledPartyNumber = called_party_number;
            this.LineInstance = line_instance;
            this.CallID = call_id;
        }

        public SkinnyPacket_DialedNumberMessage(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.DialedNumberMessage; }
        }

        public string CalledPartyNumber
        {
            get;
            private set;
        }

        public int LineInstance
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
        /// The body must be longer than 12 bytes before the fixed-width number and the two integers
        /// after it are read.
        /// </summary>
        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            if (msg_len <= 12)
                throw new Exception("Invalid DialedNumberMessage content length: " + msg_len.ToString());

            this.CalledPartyNumber = ReadString(data, cStationMaxDirnumSize);
            this.LineInstance = ReadInt32(data);
            this.CallID = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The number is written with the same fixed width that ParsePacket reads, so the two
            // integers after it sit at the same offset on both sides.
            return Write(dst, this.CalledPartyNumber, cStationMaxDirnumSize)
                && Write(dst, this.LineInstance)
                && Write(dst, this.CallID);
        }

        public override int MaxContentSize
        {
            get
            {
                return 100;
            }
        }

        public override string Summary
        {
            get
            {
                return "Dialed Number Message";
            }
        }
    }
}
