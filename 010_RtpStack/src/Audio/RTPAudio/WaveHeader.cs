/*
 * Reads and writes minimal PCM WAV files. WaveReader parses the RIFF header into a WaveHeader,
 * accepts only 16-bit mono PCM at a given rate, and loads the samples as shorts. Its Obsolete
 * attribute is marked as an error, so any code referring to WaveReader fails to compile. The
 * static WriteHeader and WriteSizes pair first writes a 46-byte header for 8000 Hz 16-bit mono PCM
 * with zero sizes, then patches the sizes once all samples have been written after it.
 */
using System;
using System.IO;

namespace RtpStack.Audio.RTPAudio
{
    internal class WaveHeader
    {
        public int Length {get;set;}
        public int CompressionCode {get;set;}
        public int NumberOfChannels {get;set;}
        public int SampleRate {get;set;}
        public int BytesPerSecond { get; set; }
        public int BitsPerSample { get; set; }
        public int BlockAlign {get;set;}
        public int Frames { get; set; }
        public double TimeLength { get; set; }
    }

    [Obsolete("Use NAudio WaveFileReader/Writer instead.", true)]
    public class WaveReader
    {
        private WaveHeader _waveHeader;

        public short[] Data { get; private set; }

        /// <summary>
        /// Expects RIFF, a size, WAVE and then the fmt chunk first; the tags are read but not
        /// checked, and any fmt bytes past the standard 16 are skipped.
        /// </summary>
        private void _readHeader(BinaryReader binary_reader)
        {
            char[] riffBuf = binary_reader.ReadChars(4);
            _waveHeader.Length = binary_reader.ReadInt32();
            char[] waveBuf = binary_reader.ReadChars(4);

            string formatBuf = new string(binary_reader.ReadChars(4));
            int len = binary_reader.ReadInt32();
            _waveHeader.CompressionCode = binary_reader.ReadInt16();
            _waveHeader.NumberOfChannels = binary_reader.ReadInt16();

            _waveHeader.SampleRate = binary_reader.ReadInt32();
            _waveHeader.BytesPerSecond = binary_reader.ReadInt32();
            _waveHeader.BlockAlign = binary_reader.ReadInt16();
            _waveHeader.BitsPerSample = binary_reader.ReadInt16();

            binary_reader.ReadBytes(len - 16);

            formatBuf = new string(binary_reader.ReadChars(4));
            // Skips each other chunk by its declared length until a tag reading data in any letter
            // case; a file without one hits the end of the stream, which the constructor reports
            // as an invalid header.
            while (formatBuf.ToLower() != "data")
            {
                binary_reader.ReadBytes(binary_reader.ReadInt32());
                formatBuf = new string(binary_reader.ReadChars(4));
            }
            len = binary_reader.ReadInt32();
            // Frames come from the data chunk length: 32000 bytes of 16-bit mono gives
            // 32000*8/16/1 = 16000 frames, a TimeLength of 2 seconds at 8000 Hz.
            _waveHeader.Frames = len * 8 / _waveHeader.BitsPerSample / _waveHeader.NumberOfChannels;

            _waveHeader.TimeLength = (double)_waveHeader.Frames / _waveHeader.SampleRate;
        }

        public static void WriteHeader(BinaryWriter writer)
        {
            writer.Write(new char[] { 'R', 'I', 'F', 'F' });
            // 38 is the header length 46 minus 8, the RIFF size of a file with an empty data
            // chunk.
            writer.Write(38);
            writer.Write(new char[] { 'W', 'A', 'V', 'E' });
            writer.Write(new char[] { 'f', 'm', 't', ' ' });
            writer.Write(18);//chunk size
            writer.Write((short)1);//pcm
            writer.Write((short)1);//channel
            writer.Write(8000);//sampling
            writer.Write(16000);//bytes per second
            writer.Write((short)2);//block align
            writer.Write((short)16);//bits per sample
            writer.Write(new char[2]);//chunk ext
            writer.Write(new char[] { 'd', 'a', 't', 'a' });
            writer.Write(0);
        }

        public static void WriteSizes(BinaryWriter writer)
        {
            // Needs a seekable stream; a file holding 1600 sample bytes is 1646 bytes long, so
            // offset 4 gets 1638 and offset 42 gets 1600.
            writer.Seek(4, SeekOrigin.Begin);
            writer.Write((int)writer.BaseStream.Length - 8);//riff chunk

            writer.Seek(42, SeekOrigin.Begin);
            writer.Write((int)writer.BaseStream.Length - 46);//file size - 44 header - 2 rec(chunk size)
        }

        private void _testHeader(int sampling_rate)
        {
            if (_waveHeader.CompressionCode != 1)
            {
                throw new Exception("Unsupported wav format.");
            }
            if (_waveHeader.SampleRate != sampling_rate)
            {
                throw new Exception("Unsupported wav format.");
            }
            if (_waveHeader.NumberOfChannels != 1)
            {
                throw new Exception("Unsupported wav format.");
            }
            if (_waveHeader.BitsPerSample != 16)
            {
                throw new Exception("Unsupported wav format.");
            }
        }

        public WaveReader(string file_name, int sampling_rate)//PCM
        {
            using (FileStream fs = new FileStream(file_name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Length < 28)
                {
                    throw new Exception("Invalid wav header");
                }

                _waveHeader = new WaveHeader();

                using (BinaryReader reader = new BinaryReader(fs))
                {
                    try
                    {
                        _readHeader(reader);
                    }
                    catch
                    {
                        throw new Exception("Invalid wav header");
                    }
                    _testHeader(sampling_rate);

                    // Everything from the end of the data chunk header to the end of the file
                    // becomes samples, whatever the declared data length; bytes are copied in
                    // machine byte order.
                    byte[] buffer = reader.ReadBytes((int)(fs.Length - fs.Position));

                    Data = new short[buffer.Length / 2];
                    Buffer.BlockCopy(buffer, 0, Data, 0, buffer.Length);
                }
            }
        }
    }
}
