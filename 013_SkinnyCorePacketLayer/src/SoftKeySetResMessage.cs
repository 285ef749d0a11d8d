using System;
using System.Linq;

namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// SoftKeySetRes from CallManager to Phone
    /// </summary>
    public class SoftKeySetResMessage : SkinnyPacketBase
    {
        /// <summary>
        /// Event codes carried as one byte each in a soft key set; the build casts to byte, so
        /// values must stay within 0 to 255.
        /// </summary>
        public enum SoftKeyEvent
        {
            Redial = 1,
            NewCall = 2,
            Hold = 3,
            Transfer = 4,
            CFwdAll = 5,
            CFwdBusy = 6,
            CFwdNoAnswer = 7,
            BackSpace = 8,
            EndCall = 9,
            Resume = 10,
            Answer = 11,
            Info = 12,
            Confrn = 13,
            Park = 14,
            Join = 15,
            MeetMeConfrn = 16,
            CallPickUp = 17,
            GRPCallPickUp = 18
        }

        /// <summary>
        /// Info indexes carried as a 16-bit short each; each is 300 more than the matching
        /// SoftKeyEvent value.
        /// </summary>
        public enum SoftKeyInfo
        {
            RedialInfoIndex = 301,
            NewCallInfoIndex = 302,
            HoldInfoIndex = 303,
            TransferInfoIndex = 304,
            CFwdAllInfoIndex = 305,
            CFwdBusyInfoIndex = 306,
            CFwdNoAnswerInfoIndex = 307,
            BackSpaceInfoIndex = 308,
            EndCallInfoIndex = 309,
            ResumeInfoIndex = 310,
            AnswerInfoIndex = 311,
            InfoInfoIndex = 312,
            ConfrnInfoIndex = 313,
            ParkInfoIndex = 314,
            JoinInfoIndex = 315,
            MeetMeConfrnInfoIndex = 316,
            CallPickUpInfoIndex = 317,
            GRPCallPickUpInfoIndex = 318
        }

        #region Properties
        /// <summary>
        /// Offset, count of sets in this message and total count are the three header ints that
        /// precede the sets.
        /// </summary>
        public int SoftKeySetOffset { get; private set; }
        public int SoftKeySetsCount { get; private set; }
        public int TotalSoftKeySetsCount { get; private set; }
        /// <summary>
        /// Array of soft key sets: [soft key events, soft key info indexes]
        /// </summary>
        public Tuple<SoftKeyEvent[], SoftKeyInfo[]>[] SoftKeySets { get; private set; }
        
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.SoftKeySetResMessage; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "SoftKey Set Result"; } }
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="soft_key_set_offset">Position of the first soft key set of this message in the total set list</param>
        /// <param name="soft_key_sets_count">Number of SoftKey sets in this message </param>
        /// <param name="total_soft_key_sets_count">Total number of soft key sets</param>
        /// <param name="soft_key_sets">Soft key sets: [(soft key events, soft key info indexes), ...]</param>
        public SoftKeySetResMessage(int soft_key_set_offset, int soft_key_sets_count, int total_soft_key_sets_count, Tuple<SoftKeyEvent[], SoftKeyInfo[]>[] soft_key_sets)
            : base((soft_key_sets.Length * 12 + 4) * 4)
        {
            // The three counts are written exactly as given; they are not checked against
            // soft_key_sets.Length.
            SoftKeySetOffset = soft_key_set_offset;
            SoftKeySetsCount = soft_key_sets_count;
            TotalSoftKeySetsCount = total_soft_key_sets_count;
            SoftKeySets = soft_key_sets; 
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer.</param>
        public SoftKeySetResMessage(byte[] image) : base(image) { }

        /// <summary>
        /// Throws exception if packet length is pacified incorrectly / Phone socket specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // Miufimum packet length
            if (Image.Length < 4 * 4 || (Image.Length - 4 * 4) % (12 * 4) != 0)
                throw new Exception("Invalid SoftKeySetRes message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            SoftKeySetOffset = parser.GetInt();
            SoftKeySetsCount = parser.GetInt();
            TotalSoftKeySetsCount = parser.GetInt();

            // The long cast keeps the expected length from overflowing for a huge count. For
            // example, a count of 2 needs (2 * 12 + 4) * 4 = 112 bytes.
            if (SoftKeySetsCount < 0 || Image.Length < ((long)SoftKeySetsCount * 12 + 4) * 4)
                throw new Exception("Invalid SoftKeyTemplateRes message length. Expected length = " + ((long)SoftKeySetsCount * 12 + 4) * 4 + ", received packet length = " + Image.Length);

            // One tuple is built per counted set, so a count of zero gives an empty array.
            SoftKeySets = new Tuple<SoftKeyEvent[], SoftKeyInfo[]>[SoftKeySetsCount];
            for (int i = 0; i < SoftKeySetsCount; i++)
            {
                // Each set is 16 event bytes followed by 16 info shorts, 48 bytes in all, which is
                // the 12 words per set that the length check counts.
                var softKeyEvents = new SoftKeyEvent[16];
                for (int j = 0; j < 16; j++)
                    softKeyEvents[j] = (SoftKeyEvent)parser.GetByte();
                var softKeyInfos = new SoftKeyInfo[16];
                for (int j = 0; j < 16; j++)
                    softKeyInfos[j] = (SoftKeyInfo)parser.GetShort();
                SoftKeySets[i] = new Tuple<SoftKeyEvent[], SoftKeyInfo[]>(softKeyEvents, softKeyInfos);
            }
        }

        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            // Field order here must mirror ParsePacket: offset, count, total, then each set's
            // event bytes before its info shorts.
            var parser = new PacketParser(Image);
            parser.Add(SoftKeySetOffset);
            parser.Add(SoftKeySetsCount);
            parser.Add(TotalSoftKeySetsCount);
            foreach (Tuple<SoftKeyEvent[], SoftKeyInfo[]> softKeysetPair in SoftKeySets)
            {
                // Arrays are written at whatever length they have, so anything other than 16
                // entries shifts every later set for a reader.
                foreach (var softKeyEvent in softKeysetPair.Item1)
                {
                    parser.Add((byte) softKeyEvent);
                }
                foreach (var softKeyInfo in softKeysetPair.Item2)
                {
                    parser.Add((short) softKeyInfo);
                }
            }
        }
    }
}
