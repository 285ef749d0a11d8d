using System;
namespace skinny_stack.Transport
{
    /// <summary>
    /// Fixed-size byte array with read and write cursors; bytes from ReadPos up to WritePos are the
    /// unread data.
    /// </summary>
    public class ByteBuffer
    {
        // PROPERTIES

        public byte[] Data 
        {
            get ; private set;
        }

        public int Size 
        { 
            get { return Data.Length; } 
        }
        
        public int ReadPos 
        {
            get { return _read_pos; }
            // Negative values are ignored; the upper bound is not checked.
            set { if (value >= 0) { _read_pos = value; } }
        }
        
        public int WritePos
        {
            get { return _write_pos; }
            // Values below ReadPos are ignored, so the unread span can never be negative.
            set { if (value >= _read_pos) { _write_pos = value; } }
        }
        
        // PUBLIC METHODS

        public ByteBuffer(int size) 
        {
            if (size <= 0)
            {
                throw new InvalidOperationException("Size should be positive");
            }
            Data = new byte[size];
            Reset();
        }
        
        /// <summary>
        /// Moves unread bytes to the front so the free space at the end can be refilled. Example:
        /// read 10, write 30 becomes read 0, write 20.
        /// </summary>
        public void Shrink()
        {
            if (_read_pos > 0)
            {
                if (_write_pos > _read_pos)
                {
                    // Copy unread data to the start of buffer
                    _write_pos -= _read_pos;
                    Array.Copy(Data, _read_pos, Data, 0, _write_pos);
                }
                else // process will reset write pos as well
                {
                    _write_pos = 0;
                }
                // This part is performed in both cases (we are at the start of buffer now)
                _read_pos = 0;
            }
        }
        
        public void Reset()
        {
            _read_pos = 0;
            _write_pos = 0;
        }
        
        // FIELDS

        int _read_pos;
        int _write_pos;
    }
}
