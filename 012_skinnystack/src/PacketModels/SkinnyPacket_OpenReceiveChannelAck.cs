using System;
using System.Net;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    /// <summary>
    /// The endpoint's reply to OpenReceiveChannel, carrying the status and the address and port to
    /// send media to.
    /// </summary>
    public class SkinnyPacket_OpenReceiveChannelAck : SkinnyPacketBase
    {
        public SkinnyPacket_OpenReceiveChannelAck(SkinnyMediaStatus status, IPAddress addr, int port, int pass_thru_party_id)
        {
            this.Status = status;
            this.Address = addr;
            this.Port = port;
            this.PassThruPartyID = pass_thru_party_id;
        }

        public SkinnyPacket_OpenReceiveChannelAck(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.OpenReceiveChannelAck; }
        }

        /// <summary>
        /// indicates whether the req was satisfied
        /// </summary>
        public SkinnyMediaStatus Status
        {
            get;
            private set;
        }

        /// <summary>
        /// ip address that the phone will send rtp packets to
        /// </summary>
        public IPAddress Address
        {
            get;
            private set;
        }

        /// <summary>
        /// udp port on which the phone wants to listen for rtp packets
        /// </summary>
        public int Port
        {
            get;
            private set;
        }

        /// <summary>
        /// passthru ID on which the phone wants to listen for rtp packets
        /// </summary>
        public int PassThruPartyID
        {
            get;
            private set;
        }

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            // The check requires 16 bytes; the fixed fields need 12, plus the address bytes that
            // ReadIPAddress reads.
            if (msg_len < 16)
                throw new Exception("Invalid OpenReceiveChannelAck content length: " + msg_len.ToString());

            int status = ReadInt32(data);
            // An undefined status maps to Unknown, so an odd value is never taken as success.
            this.Status = (SkinnyMediaStatus)(Enum.IsDefined(typeof(SkinnyMediaStatus), status) ? status : (int)SkinnyMediaStatus.Unknown);
            this.Address = ReadIPAddress(data);
            this.Port = ReadInt32(data);
            this.PassThruPartyID = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The order mirrors ParsePacket.
            return Write(dst, (int)this.Status)
                && Write(dst, this.Address)
                && Write(dst, this.Port)
                && Write(dst, this.PassThruPartyID);
        }

        public override int MaxContentSize
        {
            get
            {
                return 16;
            }
        }

        public override string Summary
        {
            get
            {
                return "OpenReceiveChannelAck Message";
            }
        }
    }
}
