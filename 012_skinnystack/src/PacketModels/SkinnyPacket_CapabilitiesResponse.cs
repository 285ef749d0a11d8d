/*
 * Models the capabilities response: a 4-byte payload count followed by 16 bytes per payload. The
 * array constructor and ParsePacket both cap the count at cDeviceMaxCapabilities.
 * WritePacketFields emits the count and then each payload's four integers in the order that
 * ParsePacket reads them back.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_CapabilitiesResponse: SkinnyPacketBase
    {
        /// <summary>
        /// Rejects a null array or one longer than cDeviceMaxCapabilities. An empty array passes.
        /// </summary>
        public SkinnyPacket_CapabilitiesResponse(SkinnyPayload[] payloads)
        {
            if(payloads == null || payloads.Length > cDeviceMaxCapabilities)
                throw new Exception("Invalid payloads");

            this.Payloads = payloads;
        }

        public SkinnyPacket_CapabilitiesResponse(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.CapabilitiesResponse; }
        }

        public SkinnyPayload[] Payloads
        {
            get;
            private set;
        }

        /// <summary>
        /// Checks the length in two steps. First the body must hold more than the 4-byte count.
        /// Then, once the count is known to be in range, it must hold 4 + 16 bytes per payload; for
        /// 3 payloads that is 52 bytes.
        /// </summary>
        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            if(msg_len <= 4)
                throw new Exception("Invalid CapabilitiesResponse content length: " + msg_len.ToString());

            int payload_count = ReadInt32(data);
            if(payload_count < 0 || payload_count > cDeviceMaxCapabilities)
                throw new Exception("Invalid payload count in CapabilitiesResponse: " + payload_count.ToString());

            if(msg_len < 4+payload_count*16)
                throw new Exception("Invalid CapabilitiesResponse content length: " + msg_len.ToString());

            var pp = new SkinnyPayload[payload_count];
            for(int i=0; i<payload_count; ++i)
            {
                // C# evaluates arguments left to right, so the four reads reach the SkinnyPayload
                // constructor in wire order.
                pp[i] = new SkinnyPayload(ReadInt32(data), ReadInt32(data), ReadInt32(data), ReadInt32(data));
            }

            this.Payloads = pp;
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            bool all_written = Write(dst, this.Payloads.Length);
            // all_written is part of the loop condition, so the loop ends at the first payload
            // whose fields fail to write.
            for(int i=0; all_written && i<this.Payloads.Length; ++i)
            {
                var pp = this.Payloads[i];
                all_written = Write(dst, (int)pp.Code) && Write(dst, pp.FramesPerPacket) && Write(dst, pp.G723BitRate) && Write(dst, pp.Unknown);
            }

            return all_written;
        }

        public override int MaxContentSize
        {
            get
            {
                // Grows with the payload count: 2 payloads give 4 + 32 = 36 bytes, and a null
                // array counts as just the 4-byte count.
                return 4 + (this.Payloads != null ? 16 * this.Payloads.Length : 0);
            }
        }

        public override string Summary
        {
            get
            {
                return "CapabilitiesResponse Message";
            }
        }
    }
}
