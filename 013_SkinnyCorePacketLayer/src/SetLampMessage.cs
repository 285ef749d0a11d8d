/*
 * Holds a stimulus, a stimulus instance and a lamp mode as three integers. Built images are
 * exactly 16 bytes. Received ones may be longer, but ParsePacket takes only the three fields.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class SetLampMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // A lower bound only: 16 bytes is the type word plus three fields (4 + 3 * 4).
            if (Image.Length < 16) { throw new Exception("Invalid SetLamp message length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            Stimulus = p.GetInt();
            StimulusInstance = p.GetInt();
            LampMode = p.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(Stimulus);
            array.Add(StimulusInstance);
            array.Add(LampMode);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.SetLampMessage; } }
        public override string Summary { get { return "Set Lamp"; } }
        public int Stimulus { get; private set; }
        public int StimulusInstance { get; private set; }
        public int LampMode { get; private set; }

        /// <summary>
        /// The fixed 16 bytes always meet the minimum checked inside the base constructor.
        /// </summary>
        public SetLampMessage(int stimulus, int stimulus_instance, int lamp_mode) : base(16)
        {
            Stimulus = stimulus;
            StimulusInstance = stimulus_instance;
            LampMode = lamp_mode;

            BuildPacket();
        }

        public SetLampMessage(byte[] image) : base(image) { }
    }
}
