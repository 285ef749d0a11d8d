using System;
using System.Linq;

namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// SoftKeyEvent from Phone to CallManager
    /// </summary>
    public class SoftKeyEventMessage : SkinnyPacketBase
    {
        #region Properties
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.SoftKeyEventMessage; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Soft Key Event"; } }

        /// <summary>
        /// The event is held as a plain int, not as an enum.
        /// </summary>
        public int SoftKeyEvent { get; private set; }
        public int LineInstance { get; private set; }
        public int CallIdentifier { get; private set; }
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="key_pad_symbol">Soft key event</param>
        /// <param name="line_instance">Line instance of key event</param>
        /// <param name="call_identifier">Call Identifier of key event</param>
        public SoftKeyEventMessage(int key_pad_symbol, int line_instance, int call_identifier)
            : base(4 * 4) {
            // The key_pad_symbol argument becomes SoftKeyEvent.
            SoftKeyEvent = key_pad_symbol;
            LineInstance = line_instance;
            CallIdentifier = call_identifier;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image"></param>
        public SoftKeyEventMessage(byte[] image) : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // The payload is exactly 16 bytes: three fields and one word the build leaves
            // unwritten.
            if (Image.Length != 4 * 4)
                throw new Exception("Invalid SoftKeyEvent message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            SoftKeyEvent = parser.GetInt();
            LineInstance = parser.GetInt();
            CallIdentifier = parser.GetInt();
        }

        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            var parser = new PacketParser(Image);
            parser.Add(SoftKeyEvent);
            parser.Add(LineInstance);
            parser.Add(CallIdentifier);
        }
    }
}
