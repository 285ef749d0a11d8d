/*
 * Represents a call-state message whose image is at least 24 bytes: a leading 4-byte word that
 * PacketParser skips, five 32-bit fields, and any trailing words kept as UnknownPart. The field
 * constructor sizes the image and fills it through BuildPacket. The byte-array constructor keeps a
 * received image, which ParsePacket decodes in the same field order, so BuildPacket and
 * ParsePacket must always change together.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class CallStateMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 24 bytes is the leading word plus the five fixed fields (six words); any further
            // bytes count as trailing words.
            if (Image.Length < 24)
                throw new Exception("Invalid CallState message length: " + Image.Length);
        }

        protected override void ParsePacket()
        {
            PacketParser parser = new PacketParser(Image);
            int parsed_call_state = parser.GetInt();
            // Only the three CallStateType values are accepted; any other number makes parsing
            // throw rather than produce an unnamed enum value.
            if (!Enum.IsDefined(typeof(CallStateType), parsed_call_state))
                throw new Exception("Invalid CallState in  CallStateMessage: " + parsed_call_state);
            CallState = (CallStateType)parsed_call_state;

            LineIdentifier = parser.GetInt();
            CallIdentifier = parser.GetInt();
            Visibility = parser.GetInt();
            Priority = parser.GetInt();
            // Trailing bytes are read in whole words, so a 26-byte image gives (26 - 24) / 4 = 0
            // and UnknownPart is null, not an empty array.
            UnknownPart = parser.GetIntArrayTillEnd();
        }

        protected override void BuildPacket()
        {
            PacketParser parser = new PacketParser(Image);
            parser.Add((int)CallState);
            parser.Add(LineIdentifier);
            parser.Add(CallIdentifier);
            parser.Add(Visibility);
            parser.Add(Priority);
            parser.Add(UnknownPart);
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.CallStateMessage; }
        }

        public override string Summary
        {
            get
            {
                return "Call State";
            }
        }

        public enum CallStateType
        {
            OnHook      = 0x0002,
            Connected   = 0x0005,
            Proceed     = 0x0012
        }

        public CallStateType CallState
        {
            get;
            private set;
        }

        public int LineIdentifier
        {
            get;
            private set;
        }

        public int CallIdentifier
        {
            get;
            private set;
        }

        public int Visibility
        {
            get;
            private set;
        }

        public int Priority
        {
            get;
            private set;
        }

        public int[] UnknownPart
        {
            get;
            private set;
        }

        /// <summary>
        /// The image size is six words plus the trailing ones, so a two-element unknown_part gives
        /// (6 + 2) * 4 = 32 bytes; unknown_part must not be null because its Length is read in the
        /// base call.
        /// </summary>
        public CallStateMessage(CallStateType call_state,
                                int line_identifier,
                                int call_identifier,
                                int visibility,
                                int priority,
                                int[] unknown_part)
            : base((6 + unknown_part.Length) * 4)
        {
            CallState = call_state;
            LineIdentifier = line_identifier;
            CallIdentifier = call_identifier;
            Visibility = visibility; 
            Priority = priority;
            UnknownPart = unknown_part;                            

            // The properties are assigned first because BuildPacket writes from them into the
            // image that has already been sized.
            BuildPacket();
        }

        public CallStateMessage(byte[] image)
            : base(image)
        {
        }
    }
}
