/*
 * Models the line status message: a 32-bit line number followed by three fixed-width strings for
 * the directory number, the fully qualified display name and the display name. The widths come
 * from cStationMaxDirnumSize, cStationMaxNameSize and cStationMaxDisplayNameSize. ParsePacket and
 * WritePacketFields use them in the same order, so each string starts at the same offset in both
 * directions.
 */
using System;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
    public class SkinnyPacket_LineStat : SkinnyPacketBase
    {
        public SkinnyPacket_LineStat(int line_number, string dir_number, string fqdn, string display_name)
        {
            this.LineNumber = line_number;
            this.DirNumber = dir_number;
            this.FullyQualifiedDisplayName = fqdn;
            this.DisplayName = display_name;
        }

        public SkinnyPacket_LineStat(ByteBuffer data, int message_end_offset)
            : base(data, message_end_offset)
        {
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.LineStatMessage; }
        }

        public int LineNumber
        {
            get;
            private set;
        }

        public string DirNumber
        {
            get;
            private set;
        }

        public string FullyQualifiedDisplayName
        {
            get;
            private set;
        }

        public string DisplayName
        {
            get;
            private set;
        }

        protected override void ParsePacket(ByteBuffer data, int message_end_offset)
        {
            int msg_len = message_end_offset - data.ReadPos;
            // The 112-byte minimum equals MaxContentSize, so only a body of at least full size is
            // accepted.
            if (msg_len < 112)
                throw new Exception("Invalid LineStat content length: " + msg_len.ToString());

            this.LineNumber = ReadInt32(data);
            this.DirNumber = ReadString(data, cStationMaxDirnumSize);
            this.FullyQualifiedDisplayName = ReadString(data, cStationMaxNameSize);
            this.DisplayName = ReadString(data, cStationMaxDisplayNameSize);
        }

        protected override bool WritePacketFields(ByteBuffer dst)
        {
            // The order and widths here must stay in step with ParsePacket, since changing one
            // width shifts every field after it.
            bool all_written = Write(dst, this.LineNumber)
                && Write(dst, this.DirNumber, cStationMaxDirnumSize)
                && Write(dst, this.FullyQualifiedDisplayName, cStationMaxNameSize)
                && Write(dst, this.DisplayName, cStationMaxDisplayNameSize);

            return all_written;
        }

        public override int MaxContentSize
        {
            get
            {
                return 112;
            }
        }

        public override string Summary
        {
            get
            {
                return "LineStat Message";
            }
        }
    }
}
