/*
 * Represents a dialed-digit message in one of two fixed sizes: 8 bytes carrying only the key
 * symbol, or 16 bytes that add the line instance and call identifier. Image length alone selects
 * the layout in both ParsePacket and BuildPacket, so each constructor fixes the size before
 * BuildPacket writes the fields.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class KeyPadButtonMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // Only these two sizes pass; a 12-byte image with a symbol and line instance but no
            // call identifier is rejected.
            if (Image.Length != (4 * 2) &&
                Image.Length != (4 * 4))
                throw new Exception("Invalid KeyPadButton message length: " + Image.Length);
        }

        protected override void ParsePacket()
        {
            PacketParser parser = new PacketParser(Image);
            KeyPadSymbol = parser.GetInt();
            // On the 8-byte form, LineInstance and CallIdentifier stay at 0.
            if (Image.Length == 4 * 4)
            {
                LineInstance = parser.GetInt();
                CallIdentifier = parser.GetInt();
            }
        }

        protected override void BuildPacket()
        {
            PacketParser parser = new PacketParser(Image);
            parser.Add(KeyPadSymbol);
            if (Image.Length == 4 * 4)
            {
                parser.Add(LineInstance);
                parser.Add(CallIdentifier);
            }
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.KeyPadButtonMessage; }
        }

        public override string Summary
        {
            get
            {
                return "Dialed Digit";
            }
        }
        
        public int KeyPadSymbol
        {
            get;
            private set;
        }

        public int LineInstance
        {
            get;
            private set;
        }

        public int CallIdentifier
        {
            get;
            private set;
        }

        /// <summary>
        /// The short form is the leading word plus the symbol, 2 * 4 = 8 bytes, so BuildPacket
        /// writes the symbol only.
        /// </summary>
        public KeyPadButtonMessage(int key_pad_symbol)
            : base(2 * 4)
        {
            KeyPadSymbol = key_pad_symbol;
            BuildPacket();
        }

        public KeyPadButtonMessage(int key_pad_symbol,
                                   int line_instance,
                                   int call_identifier)
            : base(4 * 4)
        {
            KeyPadSymbol = key_pad_symbol;
            LineInstance = line_instance;
            CallIdentifier = call_identifier;
            BuildPacket();
        }

        public KeyPadButtonMessage(byte[] image)
            : base(image)
        {
        }
    }
}
