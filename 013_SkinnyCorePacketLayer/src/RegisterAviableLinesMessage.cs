using System;
using System.Linq;

namespace SkinnyCore.PacketLayer 
{
    /// <summary>
    /// RegisterAviableLines from CallManager to Phone
    /// </summary>
    public class RegisterAviableLinesMessage : SkinnyPacketBase
    {
        #region Properties
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.RegisterAvailableLinesMessage; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Register Aviable Line"; } }

        /// <summary>
        /// The line count is the single field of an 8-byte message.
        /// </summary>
        public int NumberOfLines { get;private set;}

        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="number_of_lines">Number of lines Phone can accept</param>
        public RegisterAviableLinesMessage(int number_of_lines) : base(2 * 4) 
        {
            NumberOfLines = number_of_lines;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public RegisterAviableLinesMessage(byte[] image) : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // The payload must be exactly 8 bytes.
            if (Image.Length != 2 * 4)
                throw new Exception("Invalid RegisterAviableLine message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            NumberOfLines = parser.GetInt();
          
        }
        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            var parser = new PacketParser(Image);
            parser.Add(NumberOfLines);
        }
    }
}
