/*
 * Models the call state message as six 32-bit integers: state, line instance, call ID, visibility,
 * priority and a trailing field kept as Unknown. One constructor fills the properties for sending.
 * The buffer constructor goes through the base class, and ParsePacket reads the six values in the
 * same order that WritePacketFields writes them. When parsed, a state, visibility or priority
 * value with no member in its enum is replaced by a fallback member, so each of those three
 * properties holds a defined enum value.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_CallState : SkinnyPacketBase
    {
        /// <summary>
        /// The trailing field is set to zero here, so an outgoing packet built by this constructor
        /// carries 0 in its last four bytes.
        /// </summary>
        public SkinnyPacket_CallState(SkinnyCallState call_state, int line_instance, int call_id, SkinnyCallVisibility visibility, SkinnyCallPriority priority)
        {
            this.CallState = call_state;
            this.LineInstance = line_instance;
            this.CallID = call_id;
            this.Visibility = visibility;
            this.Priority = priority;
            this.Unknown = 0;
        }

        public SkinnyPacket_CallState(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.CallStateMessage; }
        }

        public SkinnyCallState CallState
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

        public SkinnyCallVisibility Visibility
        {
            get;
            private set;
        }

        public SkinnyCallPriority Priority
        {
            get;
            private set;
        }

        public int Unknown
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads from data.ReadPos. The 24-byte check covers the six 4-byte reads, so a shorter
        /// body throws before ReadPos moves.
        /// </summary>
        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            if (msg_len < 24)
                throw new Exception("Invalid CallState content length: " + msg_len.ToString());

            int state = ReadInt32(data);
            // Enum.IsDefined guards the cast, so a state number with no SkinnyCallState member
            // becomes Unspecified instead of an unnamed enum value.
            this.CallState = (SkinnyCallState)(Enum.IsDefined(typeof(SkinnyCallState), state) ? state : (int)SkinnyCallState.Unspecified);
            this.LineInstance = ReadInt32(data);
            this.CallID = ReadInt32(data);
            int visibility = ReadInt32(data);
            // An unknown visibility value maps to DEFAULT.
            this.Visibility = (SkinnyCallVisibility)(Enum.IsDefined(typeof(SkinnyCallVisibility), visibility) ? visibility : (int)SkinnyCallVisibility.DEFAULT);
            int priority = ReadInt32(data);
            // An unknown priority value maps to NORMAL, the lowest.
            this.Priority = (SkinnyCallPriority)(Enum.IsDefined(typeof(SkinnyCallPriority), priority) ? priority : (int)SkinnyCallPriority.NORMAL);
            this.Unknown = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The Write calls are chained with &&, so writing stops at the first field that
            // returns false, and the method then reports false.
            return Write(dst, (int)this.CallState)
                && Write(dst, this.LineInstance)
                && Write(dst, this.CallID)
                && Write(dst, (int)this.Visibility)
                && Write(dst, (int)this.Priority)
                && Write(dst, this.Unknown);
        }

        public override int MaxContentSize
        {
            get
            {
                return 24;
            }
        }

        public override string Summary
        {
            get
            {
                // The call ID is formatted as eight hex digits. For example, CallID 255 gives
                // "CallState[000000FF]=" followed by the state name.
                return string.Format("CallState[{0:X8}]={1}", this.CallID, this.CallState);
            }
        }
    }
}
