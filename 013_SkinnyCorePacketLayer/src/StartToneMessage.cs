using System;
using System.Linq;

namespace SkinnyCore.PacketLayer 
{
    /// <summary>
    /// StartTone from CallManager to Phone
    /// </summary>
    public class StartToneMessage : SkinnyPacketBase
    {
        #region Properties
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.StartToneMessage; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Start Tone"; } }

        /// <summary>
        /// Four ints are read and written in the order Tone, UnknownData, LineInstance,
        /// CallIdentifier, whatever order the constructor assigns them in.
        /// </summary>
        public int Tone { get; private set; }
        public int UnknownData { get; private set; }
        public int LineInstance { get; private set; }
        public int CallIdentifier { get; private set; }
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="tone">Tone type</param>
        /// <param name="unknown_data">?</param>
        /// <param name="line_instance">Instance of the line to play tone on</param>
        /// <param name="call_identifier">Connection Identifier</param>
        public StartToneMessage(int tone, int unknown_data, int line_instance, int call_identifier)
            : base(4 * 4)
        {
            Tone = tone;
            LineInstance = line_instance;
            CallIdentifier = call_identifier;
            // The order of these assignments does not matter; only BuildPacket fixes the wire
            // order.
            UnknownData = unknown_data;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public StartToneMessage(byte[] image) : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // The payload must be exactly 16 bytes.
            if (Image.Length != 4 * 4)
                throw new Exception("Invalid StartTone message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            Tone = parser.GetInt();
            UnknownData = parser.GetInt();
            LineInstance = parser.GetInt();
            CallIdentifier = parser.GetInt();
        }

        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            var parser = new PacketParser(Image);
            parser.Add(Tone);
            parser.Add(UnknownData);
            parser.Add(LineInstance);
            parser.Add(CallIdentifier);
        }
    }
}
