/*
 * Reversible byte transform: each byte is XORed with the table byte at its index modulo the table
 * length. Encrypt and Decrypt run the same operation.
 */
using System.Security.Cryptography;

namespace CallFlowFramework.Helpers
{
    class CryptoHelper
    {
        static byte[] _tmp = null;
        static byte[] _tmpData
        {
            get
            {
                if (_tmp == null)
                    _tmp = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
                return _tmp;
            }
        }

        public static byte[] EncryptData(byte[] data)
        {
            byte[] encoded = new byte[data.Length];
            for (int i = 0; i < data.Length; i++ )
                encoded[i] = (byte)(data[i]^_tmpData[i%_tmpData.Length]);
            return encoded;
        }
        public static byte[] DecryptData(byte[] data)
        {
            byte[] encoded = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                encoded[i] = (byte)(data[i] ^ _tmpData[i % _tmpData.Length]);
            return encoded;
        }
    }
}
