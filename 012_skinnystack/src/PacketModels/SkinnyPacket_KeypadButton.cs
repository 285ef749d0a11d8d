/*
 * Models the keypad button message as three 32-bit integers: button, line instance and call ID.
 * ParsePacket maps the button through SkinnyKeypadButton with a fallback and then reads the two
 * integers after it. WritePacketFields writes the same three values in the same order.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_KeypadButton : SkinnyPacketBase
    {
        public SkinnyPacket_KeypadButton(SkinnyKeypadButton btn, int line_instance, int call_id)
        {
            this.Button = btn;
            this.LineInstance = line_instance;
            this.CallID = call_id;
        }

        public SkinnyPacket_KeypadButton(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.KeyPadButtonMessage; }
        }

        public SkinnyKeypadButton Button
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

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            if(msg_len <= 4)
                throw new Exception("Invalid KeypadButton content length: " + msg_len.ToString());
            int button = ReadInt32(data);
            // A button number with no SkinnyKeypadButton member becomes Unknown, so a parsed
            // Button is always a defined member.
            this.Button = (SkinnyKeypadButton)(Enum.IsDefined(typeof(SkinnyKeypadButton), button) ? button : (int)SkinnyKeypadButton.Unknown);
            this.LineInstance = ReadInt32(data);
            this.CallID = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The enum is written as its integer value, and the && chain stops at the first failed
            // write.
            return Write(dst, (int)this.Button)
                && Write(dst, this.LineInstance)
                && Write(dst, this.CallID);
        }

        public override int MaxContentSize
        {
            get
            {
                // The value returned is 12.
                return 12;
            }
        }

        public override string Summary
        {
            get
            {
                return "KeypadButton Message";
            }
        }
    }
}
