/*
 * Holds any message as raw words, with the leading id word in InnerPacketType and everything after
 * it in Body; SkinnyPacketFactory falls back to this type for ids it has no class for.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class UnknownMessage : SkinnyPacketBase
    {
        /// <summary>
        /// There is no length check, so an image holding only the id word is allowed.
        /// </summary>
        protected override void ValidatePacketLength()
        {
        }

        protected override void ParsePacket()
        {
            PacketParser parser = new PacketParser(Image);
            // Body is null when the image has no whole word after the id.
            Body = parser.GetIntArrayTillEnd();
        }
        protected override void BuildPacket()
        {
            PacketParser parser = new PacketParser(Image);
            parser.Add(Body);
        }

        public override SkinnyPacketType PacketType
        {
            get { return SkinnyPacketType.UnknownMessage; }
        }

        public override string Summary
        {
            get { return "Unknown message"; }
        }

        public int InnerPacketType
        {
            get;
            private set;
        }

        public int[] Body
        {
            get;
            private set;
        }

        public UnknownMessage(int[] body)
            : base ((body.Length + 1) * 4)
        {
            Body = body;
            BuildPacket();
        }

        public UnknownMessage(byte[] image)
            : base(image)
        {
            // Keeps the raw id because PacketType always reports UnknownMessage; the int[]
            // constructor leaves it at 0.
            InnerPacketType = BitConverter.ToInt32(Image, 0);
        }
    }
}
