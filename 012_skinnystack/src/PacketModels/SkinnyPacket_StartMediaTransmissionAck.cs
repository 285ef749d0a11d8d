/*
 * Models the acknowledgement for a start media transmission request: call identifier, pass-through
 * party ID, second call identifier, an IP address, a port and a status code. ParsePacket reads
 * these six fields in the order that WritePacketFields writes them. The address goes through
 * ReadIPAddress and the matching Write overload rather than as a plain integer.
 */
using System;
using System.Linq;
using System.Net;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_StartMediaTransmissionAck : SkinnyPacketBase
    {
        /// <summary>
        /// Nothing is checked here, and the status is stored as the int given, with no mapping to
        /// SkinnyMediaStatus.
        /// </summary>
        public SkinnyPacket_StartMediaTransmissionAck(int call_identifier, int pass_thru_party_id, int call_identifier_2, IPAddress address, int port, int start_media_transmission_status_type)
        {
            this.CallIdentifier = call_identifier;
            this.PassThruPartyID = pass_thru_party_id;
            this.CallIdentifier2 = call_identifier_2;
            this.Address = address;
            this.Port = port;
            this.StartMediaTransmissionStatusType = start_media_transmission_status_type;
        }

        public SkinnyPacket_StartMediaTransmissionAck(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.StartMediaTransmissionAck; }
        }

        /// <summary>
        /// ID for connection blindly copied from StartMediaTransmission
        /// </summary>
        public int CallIdentifier
        {
            get;
            private set;
        }

        /// <summary>
        /// Pass through partyid for connection blindly copied from StartMediaTransmission
        /// </summary>
        public int PassThruPartyID
        {
            get;
            private set;
        }

        /// <summary>
        /// Call Identifier for connection blindly copied from StartMediaTransmission
        /// </summary>
        public int CallIdentifier2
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
        /// udp port on which the phone will send rtp packets
        /// </summary>
        public int Port
        {
            get;
            private set;
        }

        /// <summary>
        /// status code indicating phone's ability to satisfy request (SkinnyMediaStatus)
        /// </summary>
        public int StartMediaTransmissionStatusType
        {
            get;
            private set;
        }

        /// <summary>
        /// The body must hold at least 24 bytes before the six fields are read. A shorter one
        /// throws with ReadPos unchanged.
        /// </summary>
        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            if (msg_len < 24)
                throw new Exception("Invalid StartMediaTransmissionAck content length: " + msg_len.ToString());

            this.CallIdentifier = ReadInt32(data);
            this.PassThruPartyID = ReadInt32(data);
            this.CallIdentifier2 = ReadInt32(data);
            this.Address = ReadIPAddress(data);
            this.Port = ReadInt32(data);
            // This status is not checked with Enum.IsDefined, as statuses are in the other
            // messages, so any received number is kept as is. Code comparing it with
            // SkinnyMediaStatus members must allow for numbers that match none of them.
            this.StartMediaTransmissionStatusType = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The && chain stops at the first false, and the field order must match ParsePacket
            // for a written packet to parse back into the same fields.
            return Write(dst, this.CallIdentifier)
                && Write(dst, this.PassThruPartyID)
                && Write(dst, this.CallIdentifier2)
                && Write(dst, this.Address)
                && Write(dst, this.Port)
                && Write(dst, this.StartMediaTransmissionStatusType);
        }

        public override int MaxContentSize
        {
            get
            {
                return 24;
            }
        }

        public override string Summary
        {
            get
            {
                return "Start Media Transmission Acknowledgement Message";
            }
        }
    }
}
