/*
 * Holds a timeout, a text string, a line instance and a call identifier, with the string placed
 * between integers. The image length therefore depends on the text. Built images are sized from
 * the string length, while received ones only need to reach a minimum.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class DisplayPromptStatus : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // Five words is the shortest accepted image; longer images are allowed for longer
            // text.
            if (Image.Length < 20) { throw new Exception("Invalid DisplayPromptStatus length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            MessageTimeOut = p.GetInt();
            DisplayMessage = p.GetCString();
            LineInstance = p.GetInt();
            CallIdentifier = p.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(MessageTimeOut);
            array.Add(DisplayMessage);
            array.Add(LineInstance);
            array.Add(CallIdentifier);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.DisplayPromptStatus; } }
        public override string Summary { get { return "Display Prompt Status"; } }
        public int MessageTimeOut { get; private set; }
        public string DisplayMessage { get; private set; }
        public int LineInstance { get; private set; }
        public int CallIdentifier { get; private set; }

        /// <summary>
        /// The size is five words plus one per four characters, using integer division. A
        /// 10-character message gives (5 + 10 / 4) * 4 = (5 + 2) * 4 = 28 bytes, and an empty one
        /// gives 20. A null message throws when its Length is read.
        /// </summary>
        public DisplayPromptStatus(int message_time_out, string display_message, int line_instance, int call_identifier)
            : base((5 + display_message.Length / 4) * 4)
        {
            MessageTimeOut = message_time_out;
            DisplayMessage = display_message;
            LineInstance = line_instance;
            CallIdentifier = call_identifier;

            BuildPacket();
        }

        public DisplayPromptStatus(byte[] image) : base(image) { }
    }
}
