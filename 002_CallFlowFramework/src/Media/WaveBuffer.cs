/*
 * Fixed-size in-memory store for recorded audio. The constructor sizes a byte array for a maximum
 * duration, AddDataToBuffer appends incoming chunks until the array is full, and the filled part
 * can be saved to or loaded from a WAV file through NAudio. Only the first ByteCount bytes are
 * meaningful, and ResetBuffer rewinds that count without clearing the bytes.
 */
using System;
using System.Linq;
using NAudio.Wave;

namespace CallFlowFramework.Media
{
    public class WaveBuffer
    {
        WaveFileWriter _waveFile;
        int _length = 0;

        public byte[] Buffer { get; private set; }

        public int ByteCount
        {
            get
            {
                return _length;
            }
        }

        public int SampleCount
        {
            get
            {
                // Counts samples across all channels; 160000 bytes at 16 bits gives 160000 * 8 /
                // 16 = 80000.
                return _length * 8 / WaveFormat.BitsPerSample;
            }
        }

        public WaveFormat WaveFormat { get; private set; }

        public short[] LastRecordedData { get; private set; }

        public bool AddDataToBuffer(byte[] data, int data_size)
        {
            // Copies no more than the free space left and drops the rest of the chunk. It returns
            // true while room remains and false once full; with 1000 bytes free, a 1600-byte chunk
            // copies 1000 and returns false.
            var bytes_to_copy = Math.Min(data_size, Buffer.Length - _length);

            if (bytes_to_copy > 0)
            {
                System.Array.Copy(data, 0, Buffer, _length, bytes_to_copy);
                _length += bytes_to_copy;
            }
            return _length < Buffer.Length;
        }

        public void ResetBuffer()
        {
            _length = 0;
        }

        public void SaveToFile(string file_name)
        {
            // An empty buffer writes no file at all.
            if (_length > 0)
            {
                _waveFile = new WaveFileWriter(file_name, WaveFormat);

                _waveFile.Write(Buffer, 0, _length);

                _waveFile.Close();
            }
        }

        public void LoadFromFile(string file_name)
        {
            var reader = new WaveFileReader(file_name);
            try
            {
                // The file must have exactly this buffer's format; otherwise it throws before any
                // data is read.
                if (!reader.WaveFormat.Equals(WaveFormat))
                    throw new InvalidOperationException("Wrong wave format");
                // Reads no more than fits in the buffer; ByteCount becomes the number of bytes
                // actually read.
                var sz = Math.Min(Buffer.Length, (int)reader.Length);
                _length = reader.Read(Buffer, 0, sz);

            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Defaults to 8 kHz mono, and this NAudio constructor makes 16-bit PCM.
        /// </summary>
        public WaveBuffer(TimeSpan max_recording_duration)
            : this(new WaveFormat(8000, 1), max_recording_duration)
        {

        }


        public WaveBuffer(WaveFormat wave_format, TimeSpan max_recording_duration)
        {
            WaveFormat = wave_format;
            // Example: 8 kHz mono 16-bit has BlockAlign 2, so 10 seconds allocates 10 * 8000 * 2 =
            // 160000 bytes. BlockAlign already counts the channels.
            Buffer = new byte[(int)(max_recording_duration.TotalSeconds * wave_format.SampleRate * wave_format.BlockAlign)];
            _length = 0;
        }
    }
}
