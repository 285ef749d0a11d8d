using System;
using System.Linq;

namespace SkinnyCore.PacketLayer 
{
    /// <summary>
    /// StopMediaTransmission from CallManager to Phone
    /// </summary>
    public class StopMediaTransmission : SkinnyPacketBase
    {
        #region Properties
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.StopMediaTransmission; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Close Receive Channel"; } }

        /// <summary>
        /// Three fixed ints followed by a variable run of ints that fills the rest of the packet.
        /// </summary>
        public int ConferenceID { get; private set; }
        public int PathThruPartyID { get;private set; }
        public int ConferenceID2 { get;private set; }
        public int[] UnknownPart { get;private set; }

        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="conference_id">Conference ID from StationOpenReceiveChannel message</param>
        /// <param name="path_thru_party_id">Pass Thru party ID from StationOpenReceiveChannel message</param>
        /// <param name="conference_id2">Conference ID from StationOpenReceiveChannel message</param>
        /// <param name="unknown_part">Same as in StationOpenReceiveChannel</param>
        public StopMediaTransmission (int conference_id, int path_thru_party_id, int conference_id2, int[] unknown_part)
            : base((4 + unknown_part.Length) * 4)
        {
            // The buffer was sized as (4 + unknown_part.Length) * 4, so an empty unknown_part
            // still gives 16 bytes.
            ConferenceID = conference_id;
            PathThruPartyID = path_thru_party_id;
            ConferenceID2 = conference_id2;
            UnknownPart = unknown_part;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public StopMediaTransmission(byte[] image)
            : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // Only a minimum is enforced; any trailing bytes go into UnknownPart.
            if (Image.Length < 4 * 4)
                throw new Exception("Invalid CloseReceiveChannel message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            ConferenceID = parser.GetInt();
            PathThruPartyID = parser.GetInt();
            ConferenceID2 = parser.GetInt();
            // Everything after the three fixed ints is read as UnknownPart, so its length depends
            // on the packet size.
            UnknownPart = parser.GetIntArrayTillEnd();
        }

        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            var parser = new PacketParser(Image);
            parser.Add(ConferenceID);
            parser.Add(PathThruPartyID);
            parser.Add(ConferenceID2);
            parser.Add(UnknownPart);
        }
    }
}
