using System;
using System.Linq;

namespace SkinnyCore.PacketLayer 
{
    /// <summary>
    /// SoftKeyTemplateRes from CallManager to Phone
    /// </summary>
    public class SoftKeyTemplateResMessage : SkinnyPacketBase
    {
        /// <summary>
        /// A separate copy of the event codes, written here as full 4-byte ints.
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

        #region Properties 
        public int SoftKeyOffset { get; private set; }
        public int SoftKeysCount { get; private set; }
        public int TotalSoftKeysCount { get; private set; }
        /// <summary>
        /// Each definition is four ints followed by an event code, five words in all.
        /// </summary>
        public Tuple<int[], SoftKeyEvent>[] SoftKeyDefinitions { get; private set; }
        

        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.SoftKeyTemplateResMessage; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "SoftKey Template Result"; } }
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="soft_key_offset">Zero-based position in the array if SoftKeysMessageCount = Total Soft Keys Count. Larger if Total Soft Keys more</param>
        /// <param name="soft_keys_count">Number of soft key templates in this message</param>
        /// <param name="total_soft_keys_count">Total number of soft key templates </param>
        /// <param name="soft_key_definitions">[UnkData, VoipMessageID1, VoipMessageID2, UnkData, SoftKeyEvent] tuple</param>
        public SoftKeyTemplateResMessage(int soft_key_offset, int soft_keys_count, int total_soft_keys_count, Tuple<int[], SoftKeyEvent>[] soft_key_definitions)
            : base((soft_key_definitions.Length * 5 + 4) * 4)
        {
            SoftKeyOffset = soft_key_offset;
            SoftKeysCount = soft_keys_count;
            TotalSoftKeysCount = total_soft_keys_count;
            SoftKeyDefinitions = soft_key_definitions; 
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public SoftKeyTemplateResMessage(byte[] image) : base(image) { }


        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone socket specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // Miufimum packet length
            if (Image.Length < 4 * 4 || (Image.Length - 4 * 4) % (5 * 4) != 0)
                throw new Exception("Invalid SoftKeyTemplateRes message length: " + Image.Length);
        }
      
        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            SoftKeyOffset = parser.GetInt();
            SoftKeysCount = parser.GetInt();
            TotalSoftKeysCount = parser.GetInt();

            // This compares against the count in this message, and the multiplication is done in long.
            if (SoftKeysCount < 0 || Image.Length < ((long)SoftKeysCount * 5 + 4) * 4)
                throw new Exception("Invalid SoftKeyTemplateRes message length. Expected length = " + ((long)SoftKeysCount * 5 + 4) * 4 + ", received packet length = " + Image.Length);

            // Definitions are taken from every remaining int, not limited to TotalSoftKeysCount.
            var eventSoftKeys = parser.GetIntArrayTillEnd();

            // With no trailing ints, SoftKeyDefinitions stays null rather than becoming an empty
            // array.
            if (eventSoftKeys.Length > 0)
            {
                SoftKeyDefinitions = new Tuple<int[], SoftKeyEvent>[eventSoftKeys.Length / 5];
                for (int i = 0; i < SoftKeyDefinitions.Length; i++)
                {
                    // The first four ints of each five form Item1 and the fifth is the event.
                    SoftKeyDefinitions[i] = new Tuple<int[], SoftKeyEvent>(eventSoftKeys.ToList().GetRange(i * 5, 4).ToArray(), (SoftKeyEvent)eventSoftKeys[i * 5 + 4]);
                }
            }
        }

        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            // Serialize packet data
            var parser = new PacketParser(Image);
            parser.Add(SoftKeyOffset);
            parser.Add(SoftKeysCount);
            parser.Add(TotalSoftKeysCount);
            foreach (Tuple<int[], SoftKeyEvent> definition in SoftKeyDefinitions)
            {
                // Item1 is written at whatever length it has; only four ints per definition keep
                // the five-word stride that the parse expects.
                parser.Add(definition.Item1);
                parser.Add((int)definition.Item2);
            }
        }


    }
}
