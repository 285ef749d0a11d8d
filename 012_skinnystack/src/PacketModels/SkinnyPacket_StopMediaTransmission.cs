/*
 * Models the stop media transmission message, a fixed body of four 32-bit integers: conference id,
 * pass-through party id, call id and a port handling flag, read and written in that order.
 */
using System;

using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_StopMediaTransmission : SkinnyPacketBase
    {
        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int length = message_end_offset - data.ReadPos;
            // Bodies shorter than 16 bytes throw; longer ones pass, and only their first 16 bytes
            // are consumed while the rest stays unread in the buffer.
            if (length < MaxContentSize)
            {
                throw new Exception("Invalid StopMediaTransmission content length: " + length);
            }

            ConferenceID = ReadInt32(data);
            PassThruPartyID = ReadInt32(data);
            CallID = ReadInt32(data);
            // PortHandlingFlag is kept as a raw integer, so any value read is written back
            // unchanged.
            PortHandlingFlag = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The && chain writes the fields in parse order and returns false as soon as one Write
            // fails.
            return Write(dst, ConferenceID)
                && Write(dst, PassThruPartyID)
                && Write(dst, CallID)
                && Write(dst, PortHandlingFlag);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.StopMediaTransmission; } }
        public override int MaxContentSize { get { return 16; } }
        public override string Summary { get { return "StopMediaTransmission Message"; } }

        // Fields
        public int ConferenceID { get; private set; }
        public int PassThruPartyID { get; private set; }
        public int CallID { get; private set; }
        public int PortHandlingFlag { get; private set; }

        public SkinnyPacket_StopMediaTransmission(int conference_id,
            int pass_thru_party_id,
            int call_id,
            int port_handling_flag)
        {
            ConferenceID = conference_id;
            PassThruPartyID = pass_thru_party_id;
            CallID = call_id;
            PortHandlingFlag = port_handling_flag;
        }

        public SkinnyPacket_StopMediaTransmission(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }
    }
}
