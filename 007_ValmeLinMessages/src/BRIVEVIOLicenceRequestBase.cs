/*
 * Base for licence messages whose packets Pack XORs in place with a cycling key, so applying it
 * twice undoes it.
 */
using System;

namespace ValmeLin.Messages
{
    public abstract class BRIVEVIOLicenceRequestBase
    {
        public abstract byte[] GetPacket(Guid key);

        protected byte[] Pack(byte[] packet,byte[] key)
        {
            for (int a = 0; a < packet.Length; a++) {
                packet[a] = (byte)(packet[a] ^ key[a % (key.Length)]);
            }
            return packet;
        }
    }
}
