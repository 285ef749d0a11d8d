using System;
using System.Linq;

namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// ButtonTemplate from CallManager to Phone
    /// </summary>
    public class ButtonTemplateMessage : SkinnyPacketBase
    {
        #region Properties 
        public int ButtonOffset { get; private set; }
        public int ButtonsCount { get; private set; }
        public int TotalButtonsCount { get; private set; }
        /// <summary>
        /// Each definition is a pair of ints, 8 bytes on the wire.
        /// </summary>
        public Tuple<int,int>[] ButtonDefinitions { get; private set; }
        
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.ButtonTemplateMessage; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Button Template"; } }
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="button_offset">Zero-based position in the array if ButtonDefinitionSize = Total. Larger if Total Buttons more</param>
        /// <param name="buttons_count">Number of buttons in this message</param>
        /// <param name="total_buttons_count">Total number of buttons (max 42)</param>
        /// <param name="button_definitions">[ButtonID, ButtonDefinition] tuple</param>
        public ButtonTemplateMessage(int button_offset, int buttons_count, int total_buttons_count,Tuple<int,int>[] button_definitions)
            : base((button_definitions.Length * 2 + 4) * 4)
        {
            ButtonOffset = button_offset;
            ButtonsCount = buttons_count;
            TotalButtonsCount = total_buttons_count;
            ButtonDefinitions = button_definitions;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public ButtonTemplateMessage(byte[] image) : base(image) { }


        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone socket specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // Miufimum packet length
            if (Image.Length < 4 * 4 || (Image.Length - 4 * 4) % (2 * 4) != 0)
                throw new Exception("Invalid ButtonTemplate message length: " + Image.Length);
        }
      
        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            ButtonOffset = parser.GetInt();
            ButtonsCount = parser.GetInt();
            TotalButtonsCount = parser.GetInt();

            // Pairs come from all remaining ints, not from the count fields.
            int[] buttons = parser.GetIntArrayTillEnd();

            // With no pairs, ButtonDefinitions stays null.
            if (buttons.Length > 0)
            {
                ButtonDefinitions = new Tuple<int, int>[buttons.Length / 2];
                for (int i = 0; i < ButtonDefinitions.Length; i++)
                {
                    ButtonDefinitions[i] = new Tuple<int, int>(buttons[i * 2],buttons[i * 2 + 1]);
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
            parser.Add(ButtonOffset);
            parser.Add(ButtonsCount);
            parser.Add(TotalButtonsCount);
            foreach (Tuple<int,int> button in ButtonDefinitions)
            {
                parser.Add(button.Item1);
                parser.Add(button.Item2);
            }
        }
    }
}
