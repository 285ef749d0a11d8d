using System;
using System.Linq;

namespace SkinnyCore.PacketLayer 
{
    /// <summary>
    /// RegisterReject from CallManager to Phone
    /// </summary>
    public class RegisterRejectMessage : SkinnyPacketBase
    {
        #region Properties
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.RegisterRejectMessage; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Register Reject"; } }

        /// <summary>
        /// A C string is followed by a run of ints that fills the rest of the packet.
        /// </summary>
        public string DisplayMessage { get; private set; }
        public int[] UnknownPart { get; private set; }
        
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="display_message">Display message</param>
        /// <param name="unknown_part">Same as in StationRegisterAck and StationRegister.</param>
        public RegisterRejectMessage(string display_message, int[] unknown_part)
            : base((1 + display_message.Length / 4 + 1 + unknown_part.Length) * 4)
        {
            DisplayMessage = display_message;
            UnknownPart = unknown_part;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public RegisterRejectMessage(byte[] image)
            : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacifie incorrectly / Phone specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // The minimum length is 8 bytes.
            if (Image.Length < 2 * 4)
                throw new Exception("Invalid RegisterReject message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            DisplayMessage = parser.GetCString();
            // Whatever follows the string up to the end of the packet becomes UnknownPart.
            UnknownPart = parser.GetIntArrayTillEnd();
        }

        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            var parser = new PacketParser(Image);
            parser.Add(DisplayMessage);
            parser.Add(UnknownPart);
        }
    }
}
