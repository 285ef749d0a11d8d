/*
 * Models the start media transmission message, whose ten fields say where and how to send media:
 * conference and party ids, remote address and port, packet timing, payload code and codec
 * options. ParsePacket and WritePacketFields handle the fields in one fixed order, and that order
 * must stay the same in both for a written packet to parse back to the same values.
 */
using System;
using System.Net;

using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_StartMediaTransmission : SkinnyPacketBase
    {
        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int length = message_end_offset - data.ReadPos;
            // The 40-byte MaxContentSize is checked as a minimum: a shorter body throws before any
            // field is read, and any bytes past the ten fields are left unread.
            if (length < MaxContentSize)
            {
                throw new Exception("Invalid StartMediaTransmission content length: " + length);
            }

            ConferenceID = ReadInt32(data);
            PassThruPartyID = ReadInt32(data);
            RemoteAddress = ReadIPAddress(data);
            RemotePort = ReadInt32(data);
            MsPerPacket = ReadInt32(data);
            int payload_code = ReadInt32(data);
            // A payload number missing from the PayloadCode enum, such as 17, is stored as Unknown
            // and is later written out as 0.
            PayloadCode = Enum.IsDefined(typeof(SkinnyPayload.PayloadCode), payload_code) ? (SkinnyPayload.PayloadCode)payload_code : SkinnyPayload.PayloadCode.Unknown;
            Precedence = ReadInt32(data);
            // Only the value 1 means true; 0, 2 or any other value gives false, and writing sends
            // back 1 or 0.
            SilenceSuppression = (1 == ReadInt32(data)) ? true : false;
            MaxFramesPerPacket = ReadInt32(data);
            G723BitRate = ReadInt32(data);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // Each Write runs only if the ones before it succeeded, and the first failure ends the
            // chain with false.
            return Write(dst, ConferenceID)
                && Write(dst, PassThruPartyID)
                && Write(dst, RemoteAddress)
                && Write(dst, RemotePort)
                && Write(dst, MsPerPacket)
                && Write(dst, (int)PayloadCode)
                && Write(dst, Precedence)
                && Write(dst, SilenceSuppression ? 1 : 0)
                && Write(dst, MaxFramesPerPacket)
                && Write(dst, G723BitRate);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.StartMediaTransmission; } }
        public override int MaxContentSize { get { return 40; } }
        public override string Summary { get { return "StartMediaTransmission Message"; } }

        // Fields
        public int ConferenceID { get; private set; }
        public int PassThruPartyID { get; private set; }
        public IPAddress RemoteAddress { get; private set; }
        public int RemotePort { get; private set; }
        public int MsPerPacket { get; private set; }
        public SkinnyPayload.PayloadCode PayloadCode { get; private set; }
        public int Precedence { get; private set; }
        public bool SilenceSuppression { get; private set; }
        public int MaxFramesPerPacket { get; private set; }
        public int G723BitRate { get; private set; }

        /// <summary>
        /// The field constructor stores its values as given, with no range checks, including a null
        /// remote address.
        /// </summary>
        public SkinnyPacket_StartMediaTransmission(int conference_id,
            int pass_thru_party_id,
            IPAddress remote_addr,
            int remote_port,
            int ms_per_packet,
            SkinnyPayload.PayloadCode payload_code,
            int precedence,
            bool silence_suppression,
            int max_frames_per_packet,
            int g723bitrate)
        {
            ConferenceID = conference_id;
            PassThruPartyID = pass_thru_party_id;
            RemoteAddress = remote_addr;
            RemotePort = remote_port;
            MsPerPacket = ms_per_packet;
            PayloadCode = payload_code;
            Precedence = precedence;
            SilenceSuppression = silence_suppression;
            MaxFramesPerPacket = max_frames_per_packet;
            G723BitRate = g723bitrate;
        }

        public SkinnyPacket_StartMediaTransmission(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }
    }
}
