using System;
using System.Linq;

namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// Alarm from CallManager to Phone
    /// </summary>
    public class AlarmMessage : SkinnyPacketBase
    {
        #region Properties
        /// <summary>
        /// Packet type returned by this message
        /// </summary>
        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.AlarmMessage; } }
        /// <summary>
        /// Summary string - describing the packet
        /// </summary>
        public override string Summary { get { return "Alarm"; } }

        /// <summary>
        /// The fixed part is severity, then the string, then two ints.
        /// </summary>
        public int AlarmSeverity { get; private set; }
        public string DisplayMessage { get; private set; }
        public int AlarmParam1 { get; private set; }
        public int AlarmParam2 { get; private set; }
    
        #endregion

        /// <summary>
        /// Creates the message, builds the packet and appends the payload.
        /// </summary>
        /// <param name="alarm_severity">PANIC = 0
        /// ALARM = 1
        /// ERROR = 2
        /// WARNING = 3
        /// NOTICE = 4
        /// </param>
        /// <param name="display_message">Error message</param>
        /// <param name="alarm_parameter_1">Alarm defined extra info 1</param>
        /// <param name="alarm_parameter_2">Alarm defined extra info 2</param>
        public AlarmMessage(int alarm_severity, string display_message, int alarm_parameter_1, int alarm_parameter_2)
            : base((display_message.Length / 4 + 5) * 4)
        {
            AlarmSeverity = alarm_severity;
            DisplayMessage = display_message;
            AlarmParam1 = alarm_parameter_1;
            AlarmParam2 = alarm_parameter_2;
            BuildPacket();
        }

        /// <summary>
        /// Creates the message, parsing the specific payload
        /// </summary>
        /// <param name="image">Full message buffer. </param>
        public AlarmMessage(byte[] image)
            : base(image) { }

        /// <summary>
        /// Throws exception if packet leng thid pacified incorrectly / Phone specific
        /// </summary>
        protected override void ValidatePacketLength()
        {
            // The minimum is 20 bytes: id, severity, one word of message and the two parameters.
            if (Image.Length < 5 * 4)
                throw new Exception("Invalid Alarm message length: " + Image.Length);
        }

        /// <summary>
        /// Parses entire packet payload
        /// </summary>
        protected override void ParsePacket()
        {
            var parser = new PacketParser(Image);
            AlarmSeverity = parser.GetInt();
            // The two parameters are read right after the string ends.
            DisplayMessage = parser.GetCString();
            AlarmParam1 = parser.GetInt();
            AlarmParam2 = parser.GetInt();
        }
        /// <summary>
        /// Builds the entire packet payload - used in the constructor
        /// </summary>
        protected override void BuildPacket()
        {
            var parser = new PacketParser(Image);
            parser.Add(AlarmSeverity);
            parser.Add(DisplayMessage);
            parser.Add(AlarmParam1);
            parser.Add(AlarmParam2);
        }
    }
}
