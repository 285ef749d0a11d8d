using System;
using System.Linq;

namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// LineStatReq from Phone to CallManager
    /// </summary>
    public class LineStatReqMessage : SkinnyPacketBase
    {
        #region Properties
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.LineStatReqMessage; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Line Status Request"; } }

        /// <summary>
        /// The line number fills the 8-byte buffer together with one other word.
        /// </summary>
        public int LineNumber { get; private set; }
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="line_number">Line number of requested line status</param>
        public LineStatReqMessage(int line_number) : base(2 * 4)
        {
            LineNumber = line_number;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public LineStatReqMessage(byte[] image) : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // The payload must be exactly 8 bytes.
            if (Image.Length != 2 * 4)
                throw new Exception("Invalid LineStatReq message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            LineNumber = parser.GetInt();
        }
        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            var parser = new PacketParser(Image);
            parser.Add(LineNumber);
        }


     
    }
}
