using System;
using System.Linq;

namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// CapabilitiesResponse from Phone to CallManager
    /// </summary>
    public class CapabilitiesResponse : SkinnyPacketBase
    {
        #region Properties
        
        /// <summary>
        /// The count is written from the array length, so on build it always matches.
        /// </summary>
        public int CapabilitiesCount { get; private set; }

        /// <summary>
        /// Array of capabilities: [unknown, payload capacity, non-standard, ?]
        /// </summary>
        public Tuple<int, int, int, int>[] PayloadCapabilities { get; private set; }

        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.CapabilitiesResponse; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Capabilities Response"; } }
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="payload_capabilities">Capabilities of server ([?, payload capacity, non-standard, ?])</param>
        public CapabilitiesResponse(Tuple<int, int, int, int>[] payload_capabilities) : base((payload_capabilities.Length * 4 + 2) * 4)
        {
            CapabilitiesCount = payload_capabilities.Length;
            PayloadCapabilities = payload_capabilities;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public CapabilitiesResponse(byte[] image) : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone socket specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // Miufimum packet length
            if (Image.Length < 2 * 4 || (Image.Length - 2 * 4) % (4 * 4) != 0)
                throw new Exception("Invalid CapabilitiesResponse message length: " + Image.Length);
        }
      
        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            CapabilitiesCount = parser.GetInt();
        
            // The count must match the length exactly. For example, a count of 2 needs 2 * 16 + 8
            // = 40 bytes.
            if (CapabilitiesCount * 4 * 4 + 2 * 4 != Image.Length)
                throw new Exception("Invalid CapabilitiesResponse message length. Expected length = " + (CapabilitiesCount * 4 * 4  + 8) + ", Real length = " + Image.Length);

            int[] payloadCapabilities = parser.GetIntArrayTillEnd();

            // With a count of zero, PayloadCapabilities stays null.
            if (payloadCapabilities.Length > 0)
            {
                PayloadCapabilities = new Tuple<int, int, int, int>[payloadCapabilities.Length / 4];
                for (int i = 0; i < PayloadCapabilities.Length; i++)
                {
                    PayloadCapabilities[i] = new Tuple<int, int, int, int>(payloadCapabilities[i * 4],
                                                                           payloadCapabilities[i * 4 + 1], 
                                                                           payloadCapabilities[i * 4 + 2],
                                                                           payloadCapabilities[i * 4 + 3]);
                }
            }
        }

        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            // Serialize packet data

            var parser = new PacketParser(Image);
            parser.Add(CapabilitiesCount);
            foreach (Tuple<int, int, int, int> payloadCapability in PayloadCapabilities)
            {
                parser.Add(payloadCapability.Item1);
                parser.Add(payloadCapability.Item2);
                parser.Add(payloadCapability.Item3);
                parser.Add(payloadCapability.Item4);
            }
        }
    }
}
