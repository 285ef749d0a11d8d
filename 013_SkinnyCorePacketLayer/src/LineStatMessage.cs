using System;
using System.Linq;

namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// LineStat from CallManager to Phone
    /// </summary>
    public class LineStatMessage : SkinnyPacketBase
    {
        #region Properties
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.LineStatMessage; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Line Status"; } }

    
        /// <summary>
        /// Two ints are followed by two C strings.
        /// </summary>
        public int LineNumber { get; private set; }
        public int LineDirectoryNumber { get; private set; }
        public string FullyQualifiedDisplayName { get; private set; }
        public string DisplayName { get;private set; }
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="line_number">Line number</param>
        /// <param name="line_directory_number">Line direcotyr number</param>
        /// <param name="fully_qualified_display_name">Fully qualified name</param>
        /// <param name="display_name">Display name</param>
        public LineStatMessage(int line_number, int line_directory_number, string fully_qualified_display_name, string display_name)
            : base((5 + fully_qualified_display_name.Length / 4 + display_name.Length / 4) * 4)
        {
            LineNumber = line_number;
            LineDirectoryNumber = line_directory_number;
            FullyQualifiedDisplayName = fully_qualified_display_name;
            DisplayName = display_name;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public LineStatMessage(byte[] image)
            : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // The minimum of 20 bytes is five words.
            if (Image.Length < 5 * 4)
                throw new Exception("Invalid LineStat message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            LineNumber = parser.GetInt();
            LineDirectoryNumber = parser.GetInt();
            // The strings are read in sequence, so the display name starts where the first
            // string's read stops.
            FullyQualifiedDisplayName = parser.GetCString();
            DisplayName = parser.GetCString();
        }
        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            var parser = new PacketParser(Image);
            parser.Add(LineNumber);
            parser.Add(LineDirectoryNumber);
            parser.Add(FullyQualifiedDisplayName);
            parser.Add(DisplayName);
        }
    }
}
