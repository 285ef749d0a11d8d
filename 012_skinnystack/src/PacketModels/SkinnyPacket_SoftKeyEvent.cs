/*
 * Models the soft key event message, a body of three 32-bit integers for key, line instance and
 * call id, read and written in that same order.
 */
using System;

using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_SoftKeyEvent : SkinnyPacketBase
    {
        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int length = message_end_offset - data.ReadPos;
            // A MaxContentSize of 12 acts as a minimum here: shorter bodies throw, and longer ones
            // are accepted with only their first 12 bytes read.
            if (length < MaxContentSize)
            {
                throw new Exception("Invalid SoftKeyEvent content length: " + length);
            }

            int key = ReadInt32(data);
            // A key number not defined in SkinnySoftKey becomes the enum's zero value, so the
            // original number is lost and is not written back.
            Key = Enum.IsDefined(typeof(SkinnySoftKey), key) ? (SkinnySoftKey)key : default(SkinnySoftKey);
            LineInstance = ReadInt32(data);
            CallID = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The && chain stops at the first Write that returns false and reports false.
            return Write(dst, (int)Key)
                && Write(dst, LineInstance)
                && Write(dst, CallID);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.SoftKeyEventMessage; } }
        public override int MaxContentSize { get { return 12; } }
        public override string Summary { get { return string.Format("SoftKeyEvent[{0:X8}] {1}", CallID, Key); } }

        public SkinnySoftKey Key { get; private set; }
        public int LineInstance { get; private set; }
        public int CallID { get; private set; }

        public SkinnyPacket_SoftKeyEvent(SkinnySoftKey key, int line_instance, int call_id)
        {
            Key = key;
            LineInstance = line_instance;
            CallID = call_id;
        }

        public SkinnyPacket_SoftKeyEvent(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }
    }
}
