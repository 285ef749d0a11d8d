/*
 * Models the register message that a device sends. It holds a device name in a fixed field of
 * cStationMaxDeviceNameSize bytes, then the user ID and instance as 32-bit integers, the device's
 * IP address, the device type and the maximum stream count. The first constructor sets every
 * property, and WritePacketFields emits them in that order.
 */
using System.Net;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_Register : SkinnyPacketBase
    {
        /// <summary>
        /// Values are stored as given with no checks, so a null name or address reaches
        /// WritePacketFields unchanged.
        /// </summary>
        public SkinnyPacket_Register(string device_name, int station_user_id, int station_instance, IPAddress ip_address, int device_type, int max_streams)
        {
            this.DeviceName = device_name;
            this.StationUserId = station_user_id;
            this.StationInstance = station_instance;
            this.IPAddress = ip_address;
            this.DeviceType = device_type; 
            this.MaxStreams = max_streams;
        }

        public SkinnyPacket_Register(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.RegisterMessage; }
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

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The name's fixed width keeps the later fields at fixed offsets. The && chain stops
            // at the first write that returns false, so dst may hold only the start of the body
            // when the result is false.
            return Write(dst, this.DeviceName, cStationMaxDeviceNameSize)
                && Write(dst, this.StationUserId)
                && Write(dst, this.StationInstance)
                && Write(dst, this.IPAddress)
                && Write(dst, this.DeviceType)
                && Write(dst, this.MaxStreams);
        }

        public override int MaxContentSize
        {
            get
            {
                return 36;
            }
        }

        public override string Summary
        {
            get
            {
                return "Register Message";
            }
        }
    }
}
