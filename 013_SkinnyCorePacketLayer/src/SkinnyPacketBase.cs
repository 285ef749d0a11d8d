namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// The common base for every message. Image holds the message body that subclasses read and
    /// write.
    /// </summary>
    public abstract class SkinnyPacketBase : ISkinnyPacket
    {
        public byte[] Image { get; private set; }
        protected abstract void ValidatePacketLength();
        protected abstract void ParsePacket();
        protected abstract void BuildPacket();

        public abstract SkinnyPacketType PacketType { get; }
        public abstract string Summary { get; }

        /// <summary>
        /// Allocates a zero-filled buffer, writes the message id into its first word and checks its
        /// length. The derived constructor sets its fields and builds afterwards.
        /// </summary>
        public SkinnyPacketBase(int length)
        {
            Image = new byte[length];
            System.Array.Copy(System.BitConverter.GetBytes((int)PacketType), Image, 4);
            ValidatePacketLength();
        }

        /// <summary>
        /// Wraps the given array as it is. A bad length throws before any parsing, and parsing then
        /// fills the properties.
        /// </summary>
        public SkinnyPacketBase(byte[] image)
        {
            Image = image;
            ValidatePacketLength();
            ParsePacket();
        }
    }
}
