/*
 * Licence request holding a context Guid and two flags, sent as an 18-byte packet XORed with a
 * Guid key. The byte-array constructor decodes exactly what GetPacket writes.
 */
using System;
using System.Text;

namespace ValmeLin.Messages
{
    public class BRIVEVIOLicenceRequestMessage : BRIVEVIOLicenceRequestBase
    {
        public Guid ContextId{get;private set;}

        public bool IsVugen { get; private set; }

        public bool IsRemoved { get; private set; }

        public override byte[] GetPacket(Guid key)
        {
            // Layout: bytes 0–15 hold the Guid, byte 16 IsVugen and byte 17 IsRemoved.
            byte[] ret = new byte[sizeof(byte) * 18];
            Array.Copy(ContextId.ToByteArray(), ret, 16);
            // BitConverter turns a bool into a single byte, so copying length 1 takes all of it.
            Array.Copy(BitConverter.GetBytes(IsVugen), 0, ret, 16, 1);
            Array.Copy(BitConverter.GetBytes(IsRemoved), 0, ret, 17, 1);
            return Pack(ret, key.ToByteArray());
        }

        public BRIVEVIOLicenceRequestMessage(byte[] packet, Guid key)
        {
            // Pack XORs the caller's array in place, so the passed packet is left decoded, even
            // when the length check below then throws.
            Pack(packet, key.ToByteArray());
            // Any other length is rejected, such as a 17-byte response packet.
            if (packet.Length == 18)
            {
                byte[] tmp = new byte[16];
                Array.Copy(packet, tmp, 16);
                ContextId = new Guid(tmp);
                IsVugen = BitConverter.ToBoolean(packet, 16);
                IsRemoved = BitConverter.ToBoolean(packet, 17);
            }
            else
            {
                throw new InvalidCastException("Packet is not BRIVEVIOLicenceRequestMessage");
            }
        }

        public BRIVEVIOLicenceRequestMessage(Guid context_id,bool is_vugen, bool is_removed)
        {
            ContextId = context_id;
            IsVugen = is_vugen;
            IsRemoved = is_removed;
        }
    }
}
