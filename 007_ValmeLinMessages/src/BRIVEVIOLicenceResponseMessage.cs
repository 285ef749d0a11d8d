/*
 * Licence response holding a context Guid, an allow flag and an optional error text. It is packed
 * as 17 fixed bytes plus UTF-16 characters, then XORed with a Guid key, and the byte-array
 * constructor reverses GetPacket.
 */
using System;
using System.Text;

namespace ValmeLin.Messages
{
    public class BRIVEVIOLicenceResponseMessage : BRIVEVIOLicenceRequestBase
    {
        public Guid ContextId { get; private set; }
        public bool AllowContext { get; private set; }
        public string ErrorMessage { get; private set; }

        public override byte[] GetPacket(Guid key)
        {
            //сетевой формат unicode
            int BuffSize = (ErrorMessage != null) ? ErrorMessage.Length * 2 : 0;
            // Each char takes two bytes, so a 5-char message gives 17 + 10 = 27 bytes, and a null
            // message gives just 17.
            byte[] ret = new byte[sizeof(byte) * (17 + BuffSize)];
            Array.Copy(ContextId.ToByteArray(), ret, 16);
            Array.Copy(BitConverter.GetBytes(AllowContext), 0, ret, 16, 1);
            if (BuffSize > 0)
            {
                // BlockCopy copies the chars' in-memory UTF-16 bytes in the machine's byte order.
                Buffer.BlockCopy(ErrorMessage.ToCharArray(), 0, ret, 17, BuffSize);
            }
            return Pack(ret, key.ToByteArray());
        }

        public BRIVEVIOLicenceResponseMessage(byte[] packet,Guid key)
        {
            //Unpack data
            Pack(packet, key.ToByteArray());
            // Exactly 17 bytes means no text, so ErrorMessage stays null rather than empty.
            if (packet.Length >= 17)
            {
                byte[] buff = new byte[16];
                Array.Copy(packet, buff, 16);
                ContextId = new Guid(buff);
                AllowContext = BitConverter.ToBoolean(packet, 16);
                //Proceed ErrorMessage
                if (packet.Length > 17)
                {
                    // Integer division drops an odd trailing byte: 28 bytes give (28-17)/2 = 5
                    // chars, and the last byte is ignored.
                    char[] tmp = new char[(packet.Length - 17)/2];
                    Buffer.BlockCopy(packet, 17, tmp, 0, tmp.Length * 2);
                    ErrorMessage = new string(tmp);
                }
            }
            else
            {
                throw new InvalidCastException("Packet is not BRIVEVIOLicenceResponseMessage");
            }
        }

        public BRIVEVIOLicenceResponseMessage(Guid context_id, bool allow_context, string error_message)
        {
            ContextId = context_id;
            AllowContext = allow_context;
            ErrorMessage = error_message;
        }
    }
}
