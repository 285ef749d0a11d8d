using System;

namespace RtpStack.Audio.RTPAudio
{
    /// <summary>
    /// The fixed RTP header of RFC 3550: parsed from received packets (CSRC list and header
    /// extension are skipped and counted in Size) and written into sent ones.
    /// </summary>
    public class RTPHeader
    {
        private const int _fixedSize = 12;

        private bool   _marker;

        public Int32   Size { get; private set; }
        public Int32   Version { get; private set; }
        public Int32   PayloadType { get; private set; }
        public UInt16  SequenceNumber { get; private set; }
        public UInt32  Timestamp { get; private set; }
        public UInt32  SSRC { get; private set; }

        /// <summary>
        /// False when the data is too short for the header it announces.
        /// </summary>
        public bool ParsePacket(Byte[] data)
        {
            if (data == null || data.Length < _fixedSize)
                return false;

            Version        = data[0] >> 6;
            PayloadType    = data[1] & 0x7f;
            SequenceNumber = (UInt16)((data[2] << 8) | data[3]);
            Timestamp      = ((UInt32)data[4] << 24) | ((UInt32)data[5] << 16) | ((UInt32)data[6] << 8) | data[7];
            SSRC           = ((UInt32)data[8] << 24) | ((UInt32)data[9] << 16) | ((UInt32)data[10] << 8) | data[11];

            // The first byte holds the CSRC count in its low four bits and the extension flag 0x10.
            Size = _fixedSize + 4 * (data[0] & 0x0f);
            if ((data[0] & 0x10) != 0)
            {
                if (data.Length < Size + 4)
                    return false;
                // Extension header: 16-bit profile word, then its length in 32-bit words.
                Size += 4 + 4 * ((data[Size + 2] << 8) | data[Size + 3]);
            }

            return data.Length >= Size;
        }

        public void Prepare(UInt16 sequence_number, UInt32 timestamp, AudioCodec codec, bool marker)
        {
            SequenceNumber = sequence_number;
            Timestamp      = timestamp;
            PayloadType    = (Int32)codec;
            _marker        = marker;
        }

        /// <summary>
        /// Writes the 12-byte header at the start of packet.
        /// </summary>
        public void WriteToPacket(Byte[] packet)
        {
            packet[0]  = (Byte)(Version << 6);
            packet[1]  = (Byte)((_marker ? 0x80 : 0) | (PayloadType & 0x7f));
            packet[2]  = (Byte)(SequenceNumber >> 8);
            packet[3]  = (Byte)SequenceNumber;
            packet[4]  = (Byte)(Timestamp >> 24);
            packet[5]  = (Byte)(Timestamp >> 16);
            packet[6]  = (Byte)(Timestamp >> 8);
            packet[7]  = (Byte)Timestamp;
            packet[8]  = (Byte)(SSRC >> 24);
            packet[9]  = (Byte)(SSRC >> 16);
            packet[10] = (Byte)(SSRC >> 8);
            packet[11] = (Byte)SSRC;
        }

        public RTPHeader()
        {
            Size = _fixedSize;
        }

        public RTPHeader(UInt32 ssrc, AudioCodec codec)
            : this()
        {
            Version     = 2;
            SSRC        = ssrc;
            PayloadType = (Int32)codec;
        }
    }
}
