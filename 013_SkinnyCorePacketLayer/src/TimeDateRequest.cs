using System;
using System.Linq;

namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// TimeDateRequest from Phone to CallManager
    /// </summary>
    public class TimeDateRequest : SkinnyPacketBase
    {
        #region Properties
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.TimeDateRequest; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Time and Date Request"; } }
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        public TimeDateRequest() : base(4) { }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public TimeDateRequest(byte[] image) : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // This message has no fields, and the buffer is a single 4-byte word.
            if (Image.Length != 4)
                throw new Exception("Invalid TimeDateRequest message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket() {  }
        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket() {  }
    }
}
