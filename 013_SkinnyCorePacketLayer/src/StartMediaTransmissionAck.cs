using System;
using System.Linq;
using System.Net;

namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// StartMediaTransmissionAck from Phone to CallManager
    /// </summary>
    public class StartMediaTransmissionAck : SkinnyPacketBase
    {
        #region Properties
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.StartMediaTransmissionAck; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Start Media Transmission Acknowledgement"; } }

        /// <summary>
        /// Six 4-byte fields, including the IP address, give the fixed 7 * 4 byte length, one word
        /// of which is left unwritten.
        /// </summary>
        public int CallIdentifier { get;private set; }
        public int PassThroughPartyID { get; private set; }
        public int CallIdentifier2 { get; private set; }
        public IPAddress IPAddress { get; private set; }
        public int PortNumber { get; private set; }
        public int StartMediaTransmissionStatusType { get; private set; }
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="call_identifier">Call Identifier as reported by StationOpenReceiveChannel message</param>
        /// <param name="pass_through_party_id">Conference ID from StationOpenReceiveChannel message</param>
        /// <param name="call_identifier_2">Call Identifier from StationStartMediaTransmission message</param>
        /// <param name="ip_address">IP Address of phone RTP/RTCP receiver</param>
        /// <param name="port_number">Port of phone RTP/RTCP receiver</param>
        /// <param name="start_media_transmission_status_type">Status, always 0</param>
        public StartMediaTransmissionAck(int call_identifier, int pass_through_party_id, int call_identifier_2, IPAddress ip_address, int port_number, int start_media_transmission_status_type)
            : base(7 * 4)
        {
            // Values are stored first because BuildPacket serializes from the properties.
            CallIdentifier = call_identifier;
            PassThroughPartyID = pass_through_party_id;
            CallIdentifier2 = call_identifier_2;
            IPAddress = ip_address;
            PortNumber = port_number;
            StartMediaTransmissionStatusType = start_media_transmission_status_type;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public StartMediaTransmissionAck(byte[] image)
            : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // An exact length is required, so any extra or missing word is rejected before
            // parsing.
            if (Image.Length != 7 * 4)
                throw new Exception("Invalid StartMediaTransmissionAck message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            CallIdentifier = parser.GetInt();
            PassThroughPartyID = parser.GetInt();
            CallIdentifier2 = parser.GetInt();
            // The address sits between CallIdentifier2 and PortNumber; the build writes it in the
            // same position.
            IPAddress = parser.GetIPAddress();
            PortNumber = parser.GetInt();
            StartMediaTransmissionStatusType = parser.GetInt();
        }

        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            var parser = new PacketParser(Image);
            parser.Add(CallIdentifier);
            parser.Add(PassThroughPartyID);
            parser.Add(CallIdentifier2);
            parser.Add(IPAddress);
            parser.Add(PortNumber);
            parser.Add(StartMediaTransmissionStatusType);
        }
    }
}
