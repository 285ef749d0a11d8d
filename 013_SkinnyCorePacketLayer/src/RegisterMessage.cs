/*
 * Represents a registration message whose body starts with a NUL-terminated device name padded to
 * whole words, followed by eight 32-bit fields, one of them a 4-byte IPv4 address. The field
 * constructor sizes the image from the name length and calls BuildPacket; ParsePacket reads the
 * same fields in the same order from a received image. Because GetCString always stops on a word
 * boundary, every field after the name stays 4-byte aligned.
 */
using System;
using System.Net;

namespace SkinnyCore.PacketLayer
{
    public class RegisterMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            if (Image.Length < 28)
                throw new Exception("Invalid RegisterMessage length: " + Image.Length);
        }

        protected override void ParsePacket()
        {
            PacketParser parser = new PacketParser(Image);
            // GetCString leaves the cursor on the word after the name's padding, which is where
            // StationUserId begins.
            DeviceName = parser.GetCString();
            StationUserId = parser.GetInt();
            StationInstance = parser.GetInt();
            IPAddress = parser.GetIPAddress();
            DeviceType = parser.GetInt();
            MaxStreams = parser.GetInt();
            ActiveStreams = parser.GetInt();
            PhoneFeatures = parser.GetInt();
            IPVersion = parser.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser parser = new PacketParser(Image);
            parser.Add(DeviceName);
            parser.Add(StationUserId);
            parser.Add(StationInstance);
            // Writes the four IPv4 octets taken from the address's numeric value; see
            // PacketParser.Add(IPAddress).
            parser.Add(IPAddress);
            parser.Add(DeviceType);
            parser.Add(MaxStreams);
            parser.Add(ActiveStreams);
            parser.Add(PhoneFeatures);
            parser.Add(IPVersion);
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.RegisterMessage; }
        }

        public override string Summary
        {
            get
            {
                return "Register Message";
            }
        }
        
        public string DeviceName
        {
            get;
            private set;
        }

        public int StationUserId
        {
            get;
            private set;
        }

        public int StationInstance
        {
            get;
            private set;
        }

        public IPAddress IPAddress
        {
            get;
            private set;
        }

        public int DeviceType
        {
            get;
            private set;
        }

        public int MaxStreams
        {
            get;
            private set;
        }

        public int ActiveStreams
        {
            get;
            private set;
        }

        public int PhoneFeatures
        {
            get;
            private set;
        }

        public int IPVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// The size is the name's words plus ten more. For a 4-character name that is (4 / 4 + 1 +
        /// 10) * 4 = 48 bytes: 4 for the leading word, 8 for the name with its NUL padding, 32 for
        /// the eight fields, and one final word after IPVersion. The name term matches the word
        /// count Add(string) uses, so the name is written unclamped; device_name must not be null.
        /// </summary>
        public RegisterMessage(string device_name,
                               int station_user_id,
                               int station_instance,
                               IPAddress ip_address,
                               int device_type,
                               int max_streams,
                               int active_streams,
                               int phone_features,
                               int ip_version)
            : base(((device_name.Length / 4 + 1) + 10) * 4)
        {
            DeviceName = device_name;
            StationUserId = station_user_id;
            StationInstance = station_instance;
            IPAddress = ip_address;
            DeviceType = device_type;
            MaxStreams = max_streams;
            ActiveStreams = active_streams;
            PhoneFeatures = phone_features;
            IPVersion = ip_version;

            // BuildPacket has to run after every property is set, because it writes the name first
            // and all later offsets depend on the name's padded length.
            BuildPacket();
        }

        public RegisterMessage(byte[] image)
            : base(image)
        {
        }
    }
}
