/*
 * Models the dynamic call info message. Line instance, call ID and call type come first as 32-bit
 * integers, then four party numbers in fixed 4-byte string fields. The first constructor sets
 * every property for sending. ParsePacket fills them from a buffer in the same sequence of fields
 * and widths that WritePacketFields emits.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_DynCallInfoMessage : SkinnyPacketBase
    {
        public enum CallTypes
        {
            InBoundCall = 1,
            OutBoundCall = 2
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SkinnyPacket_DynCallInfoMessage(int line_instance, int call_id, CallTypes call_type, string calling_party_number, string called_party_number, string original_called_party_number, string last_redirecting_party_number)
        {
            this.LineInstance = line_instance;
            this.CallID = call_id;
            this.CallType = call_type;
            this.CallingPartyNumber = calling_party_number;
            this.CalledPartyNumber = called_party_number;
            this.OriginalCalledPartyNumber = original_called_party_number;
            this.LastRedirectingPartyNumber = last_redirecting_party_number;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SkinnyPacket_DynCallInfoMessage(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.DynCallInfoMessage; }
        }

        /// <summary>
        /// instance number for line to which DynCallInfo pertains
        /// </summary>
        public int LineInstance
        {
            get;
            private set;
        }

        /// <summary>
        /// conferece ID for call to which message pertains
        /// </summary>
        public int CallID
        {
            get;
            private set;
        }

        /// <summary>
        /// type of call to which message pertains 
        /// </summary>
        public CallTypes CallType
        {
            get;
            private set;
        }

        /// <summary>
        /// Like the three number properties after it, this travels in a fixed 4-byte string field.
        /// </summary>
        public string CallingPartyNumber
        {
            get;
            private set;
        }

        public string CalledPartyNumber
        {
            get;
            private set;
        }

        public string OriginalCalledPartyNumber
        {
            get;
            private set;
        }

        public string LastRedirectingPartyNumber
        {
            get;
            private set;
        }

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            // Needs 28 bytes: 12 for the integers and 4 × 4 for the strings.
            if (msg_len < 28)
                throw new Exception("Invalid DynCallInfoMessage content length: " + msg_len.ToString());

            this.LineInstance = ReadInt32(data);
            this.CallID = ReadInt32(data);
            // The cast does not check the value, so CallType can hold an integer other than 1 or
            // 2, and WritePacketFields writes it back as that same integer.
            this.CallType = (CallTypes)ReadInt32(data);
            this.CallingPartyNumber = ReadString(data, 4);
            this.CalledPartyNumber = ReadString(data, 4);
            this.OriginalCalledPartyNumber = ReadString(data, 4);
            this.LastRedirectingPartyNumber = ReadString(data, 4);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The widths here must match ParsePacket: three 4-byte integers, then four strings of
            // width 4, in the order line instance, call ID, call type, calling, called, original
            // called and last redirecting number.
            return Write(dst, this.LineInstance)
                && Write(dst, this.CallID)
                && Write(dst, (int)this.CallType)
                && Write(dst, this.CallingPartyNumber, 4)
                && Write(dst, this.CalledPartyNumber, 4)
                && Write(dst, this.OriginalCalledPartyNumber, 4)
                && Write(dst, this.LastRedirectingPartyNumber, 4);
        }

        public override int MaxContentSize
        {
            get { return 100; }
        }

        public override string Summary
        {
            get { return "Dynamic Call Info Message"; }
        }
    }
}
