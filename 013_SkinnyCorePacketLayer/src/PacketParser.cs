/*
 * Reads and writes fixed-width fields in a byte array through one cursor that starts at offset 4,
 * past the leading message-id word. Every Get and Add moves the cursor by the number of bytes it
 * used, so a message's fields must be read and written in the same order, and one instance serves
 * one pass over one image. Integers go through BitConverter in the host's byte order, and the
 * caller's array is read and written in place.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;

namespace SkinnyCore.PacketLayer
{
    public class PacketParser
    {
        public byte GetByte()
        {
            return _data[_pos++];
        }

        public short GetShort()
        {
            short ret = BitConverter.ToInt16(_data, _pos);
            _pos += 2;

            return ret;
        }

        public int GetInt()
        {
            int ret = BitConverter.ToInt32(_data, _pos);
            _pos += 4;

            return ret;
        }

        public bool GetBool()
        {
            int ret = BitConverter.ToInt32(_data, _pos);
            _pos += 4;

            return ret != 0;
        }

        public IPAddress GetIPAddress()
        {
            // The four bytes are passed to IPAddress in array order, so the first byte becomes the
            // first octet.
            IPAddress ret = new IPAddress(_data.ToList().GetRange(_pos, 4).ToArray());
            _pos += 4;

            return ret;
        }

        /// <summary>
        /// A count of zero or less returns null instead of an empty array and leaves the cursor
        /// where it was.
        /// </summary>
        public int[] GetIntArray(int count)
        {
            int[] ret = null;

            if (count > 0)
            {
                ret = new int[count];
                Buffer.BlockCopy(_data,
                                 _pos,
                                 ret,
                                 0,
                                 count * 4);

                _pos += 4 * count;
            }
            return ret;
        }

        public int[] GetIntArrayTillEnd()
        {
            // Bytes left after the last whole word are ignored; with 10 bytes remaining, 10 / 4 =
            // 2 ints are read.
            return GetIntArray((_data.Length - _pos) / 4);
        }

        public string GetCString()
        {
            int counter = 0;
            string ret = String.Empty;

            // note: we must tolerate the absence of the trailing '\0'
            while (_pos + counter < _data.Length &&
                   _data[_pos + counter] != '\0')
            {
                ret += (char)_data[_pos + counter];
                ++counter;
            }
            // The cursor passes the terminator and moves to the next multiple of 4. A 3-character
            // string at offset 4 ends at index 7, giving (7 / 4 + 1) * 4 = 8; a 4-character string
            // ends at 8 and gives 12, which matches the space Add(string) writes.
            if (_pos + counter < _data.Length)
                _pos = ((_pos + counter)/4 + 1) * 4;
            else
                _pos = _data.Length;

            return ret;
        }

        public void Add(byte value)
        {
            _data[_pos] = value;
            ++_pos;
        }

        public void Add(short value)
        {
            Array.Copy(BitConverter.GetBytes(value), 0, _data, _pos, 2);
            _pos += 2;
        }

        public void Add(int value)
        {
            Array.Copy(BitConverter.GetBytes(value), 0, _data, _pos, 4);
            _pos += 4;
        }

        public void Add(bool value)
        {
            Array.Copy(BitConverter.GetBytes(value ? 1 : 0), 0, _data, _pos, 4);
            _pos += 4;
        }

        public void Add(IPAddress value)
        {
            // On a little-endian host, the low four bytes of the legacy Address value hold the
            // IPv4 octets in order, which mirrors GetIPAddress.
            Array.Copy(BitConverter.GetBytes(value.Address), 0, _data, _pos, 4);
            _pos += 4;
        }

        public void Add(int[] array)
        {
            Buffer.BlockCopy(array,
                             0,
                             _data,
                             _pos,
                             array.Length * 4);

            _pos += array.Length * 4;
        }


        public void Add(string str)
        {
            // Unless the buffer's remaining space clamps it, a string takes str.Length / 4 + 1
            // words, which leaves room for at least one NUL; a clamped write can end without a
            // terminator.
            int length = Math.Min(_data.Length - _pos,
                              (str.Length / 4 + 1) * 4);
            
            for (int i = 0; i < length; ++i)
            {
                // Each character is narrowed to one byte, and every position past the text is
                // filled with NUL padding.
                _data[_pos + i] = (i < str.Length) ? (byte)str[i] : (byte)'\0';
            }
            _pos += length;
        }

        public PacketParser(byte[] data)
        {
            _data = data;
            _pos = 4;
        }

        private byte[] _data;
        private int _pos;

    }
}
