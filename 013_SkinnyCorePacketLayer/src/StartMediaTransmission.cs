/*
 * Represents a media-start message: a leading word, ten fixed 32-bit fields (one of them a 4-byte
 * IPv4 address), then any trailing words kept as UnknownPart. The field constructor sizes the
 * image from the trailing count and fills it with BuildPacket, and ParsePacket reads the same
 * fields back in the same order, so the two field lists must change together.
 */
using System;
using System.Net;

namespace SkinnyCore.PacketLayer
{
    public class StartMediaTransmission : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 44 bytes is the leading word plus the ten fixed fields, eleven words in all.
            if (Image.Length < 44)
                throw new Exception("Invalid StartMediaTransmission message length: " + Image.Length);
        }

        protected override void ParsePacket()
        {
            PacketParser parser = new PacketParser(Image);
            ConferenceID = parser.GetInt();
            PassThroughPartyID = parser.GetInt();
            // The address takes one word, read as four octets in byte order.
            RemoteIPAddress = parser.GetIPAddress();
            // The port is a full 32-bit word in host byte order, not a 16-bit value.
            RemotePort = parser.GetInt();
            MS_Packet = parser.GetInt();
            PayloadCapability = parser.GetInt();
            Precedence = parser.GetInt();
            SilenceSupression = parser.GetInt();
            MaxFramesPerPacket = parser.GetInt();
            G723Capability = parser.GetInt();
            // With exactly 44 bytes nothing is left, so UnknownPart is null, and stray bytes that
            // don't fill a word are ignored.
            UnknownPart = parser.GetIntArrayTillEnd();
        }

        protected override void BuildPacket()
        {
            PacketParser parser = new PacketParser(Image);
            parser.Add(ConferenceID);
            parser.Add(PassThroughPartyID);
            parser.Add(RemoteIPAddress);
            parser.Add(RemotePort);
            parser.Add(MS_Packet);
            parser.Add(PayloadCapability);
            parser.Add(Precedence);
            parser.Add(SilenceSupression);
            parser.Add(MaxFramesPerPacket);
            parser.Add(G723Capability);
            // Requires a non-null UnknownPart, whose words fill the image after G723Capability.
            parser.Add(UnknownPart);
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.StartMediaTransmission; }
        }

        public override string Summary
        {
            get
            {
                return "Start Media Transmission";
            }
        }

        public int ConferenceID
        {
            get;
            private set;
        }

        public int PassThroughPartyID
        {
            get;
            private set;
        }

        public IPAddress RemoteIPAddress
        {
            get;
            private set;
        }

        public int RemotePort
        {
            get;
            private set;
        }

        public int MS_Packet
        {
            get;
            private set;
        }

        public int PayloadCapability
        {
            get;
            private set;
        }

        public int Precedence
        {
            get;
            private set;
        }

        public int SilenceSupression
        {
            get;
            private set;
        }

        public int MaxFramesPerPacket
        {
            get;
            private set;
        }

        public int G723Capability
        {
            get;
            private set;
        }

        public int[] UnknownPart
        {
            get;
            private set;
        }

        /// <summary>
        /// The size is (n + 3 + 8) * 4 for n trailing words, which is the leading word plus ten
        /// fields plus n. So n = 0 gives 44 bytes, the minimum ValidatePacketLength accepts, and
        /// unknown_part must not be null because its Length is read in the base call.
        /// </summary>
        public StartMediaTransmission( int conference_id,
                                       int pass_through_party_id,
                                       IPAddress remote_ip_address,
                                       int remote_port,
                                       int ms_packet,
                                       int payload_capability,
                                       int precedence,
                                       int silence_supression,
                                       int max_frames_per_packet,
                                       int g723_capability,
                                       int[] unknown_part)
            : base((unknown_part.Length + 3 + 8) * 4)
        {
            ConferenceID = conference_id;
            PassThroughPartyID = pass_through_party_id;
            RemoteIPAddress = remote_ip_address;
            RemotePort = remote_port;
            MS_Packet = ms_packet;
            PayloadCapability = payload_capability;
            Precedence = precedence;
            SilenceSupression = silence_supression;
            MaxFramesPerPacket = max_frames_per_packet;
            G723Capability = g723_capability;
            UnknownPart = unknown_part;

            // BuildPacket reads the properties, so it has to come after all the assignments.
            BuildPacket();
        }

        public StartMediaTransmission(byte[] image)
            : base(image)
        {
        }
    }
}
