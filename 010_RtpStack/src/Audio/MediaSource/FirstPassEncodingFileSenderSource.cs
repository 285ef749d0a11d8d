/*
 * Plays a 16-bit mono PCM wave file as pre-encoded packets, encoding it lazily. Each packet
 * request first encodes one more packet's worth of samples into _encodedData, so the first pass
 * through the file does the encoding and later loops only copy cached bytes. SetStartCondition
 * must run first, since it loads the file, checks its format and sizes the buffers. _sourcePos
 * counts samples and _pos counts encoded bytes, and both advance one packet at a time. Playback
 * either wraps at the last whole packet or closes the source.
 */
using System;
using NAudio.Wave;
using BuildingBlocksForThreadedDesigns;
using RtpStack.Audio.RTPAudio;
using DSP_CLR;

namespace RtpStack.Audio.MediaSource
{
    public class FirstPassEncodingFileSenderSource : AudioSourceBase
    {
        string _fileName; // Name of file with audio to encode
        bool _loopPlayback;
        
        short[] _data; // Original audio file
        /// <summary>
        /// Sized for the whole file up front: one byte per sample, or one byte per eight samples
        /// for G729.
        /// </summary>
        byte[] _encodedData; // Encoded audio data
        bool _allDataEncoded; // Is all data encoded
        int _sourcePos; // Original audio data position
        /// <summary>
        /// Byte offset of the next packet. _encodeData writes at this same offset, so encoding and
        /// reading stay aligned during the first pass.
        /// </summary>
        int _pos; // Current position in encoded audio
        /// <summary>
        /// Samples used per packet: PacketDataLen, or eight times it for G729, whose PacketDataLen
        /// counts encoded bytes.
        /// </summary>
        int _sourceDataLen;

        private void _encodeData()
        {
            Encode(_data, _sourcePos, _encodedData, _pos, _sourceDataLen);
            // Sets the end flag when another full chunk would not fit. With 1000 samples and
            // 160-sample chunks, the chunk at 800 sets it, so 960 samples are encoded and the last
            // 40 are dropped.
            if (_sourcePos + 2 * _sourceDataLen > _data.Length)
            {
                _allDataEncoded = true;
            }
            _sourcePos += _sourceDataLen;
        }

        private void _testWaveFormat(WaveFormat wave_format)
        {
            // Only 16-bit, one-channel PCM at the negotiated sampling rate passes, because the
            // bytes are copied raw into a short array.
            if (wave_format.SampleRate != AudioStartCondition.SamplingRate || wave_format.BitsPerSample != 16 || wave_format.Channels != 1 || wave_format.Encoding != WaveFormatEncoding.Pcm)
            {
                throw new Exception("Unsupported wav file format");
            }
        }

        /// <summary>
        /// Gets if source sends pre-encoded data
        /// </summary>
        public override bool IsDataPrecoded { get { return true; } }

        /// <summary>
        /// Gets next audio packet
        /// </summary>
        /// <returns>Next audio packet or null if end of data is reacher</returns>
        public override Array GetSamples()
        {
            // Encoding before the copy ensures the bytes at _pos exist during the first pass.
            if (!_allDataEncoded)
            {
                _encodeData();
            }

            byte[] p = new byte[PacketDataLen];
            Array.Copy(_encodedData, _pos, p, 0, PacketDataLen);
            _pos += PacketDataLen;

            if (_loopPlayback)
            {
                // Wraps at the last whole packet, matching what was encoded: 960 in the example
                // above.
                _pos %= _encodedData.Length / PacketDataLen * PacketDataLen;
            }
            else
            {
                if (_pos >= _encodedData.Length / PacketDataLen * PacketDataLen)
                {
                    // Without looping, the source closes after handing out the last whole packet,
                    // which clears IsStarted and raises SourceStopped.
                    Close();
                }
            }

            return p;
        }

        /// <summary>
        /// Gets next audio packet
        /// </summary>
        /// <param name="data">Next audio packet or array with undefined contents if end of data is reached</param>
        /// <param name="pos">Position in data or undefined value if end of data is reached</param>
        public override void GetSamples(out Array data, out int pos)
        {
            if (!_allDataEncoded)
            {
                _encodeData();
            }
            
            // Shares the whole encoded buffer with the packet offset instead of copying it.
            data = _encodedData;
            pos = _pos;

            _pos += PacketDataLen;

            if (_loopPlayback)
            {
                _pos %= _encodedData.Length / PacketDataLen * PacketDataLen;
            }
            else
            {
                if (_pos >= _encodedData.Length / PacketDataLen * PacketDataLen)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Skips audio packets
        /// </summary>
        /// <param name="packets_count"></param>
        public override void Skip(int packets_count)
        {
            int i = 0;
            // Skipped packets are still encoded during the first pass, so a later loop finds them
            // in _encodedData. Once all data is encoded, the rest of the skip is plain arithmetic.
            for (; !_allDataEncoded && i < packets_count; i++)
            {
                _encodeData();
                _pos += PacketDataLen;
            }

            _pos += (packets_count - i) * PacketDataLen;
            _pos %= _encodedData.Length / PacketDataLen * PacketDataLen;
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            base.SetStartCondition(start_conditions);

            // A zero packet length leaves the file unread and the source unstarted.
            if (PacketDataLen > 0)
            {
                WaveFileReader wfr = new WaveFileReader(_fileName);

                try
                {
                    _testWaveFormat(wfr.WaveFormat);
                    
                    byte[] d = new byte[wfr.Length];
                    // Reads all sample bytes at once; two bytes per sample give the short count
                    // below.
                    wfr.Read(d, 0, (int)wfr.Length);

                    _data = new short[wfr.Length / 2];
                    Buffer.BlockCopy(d, 0, _data, 0, (int)wfr.Length);
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    // Closes the reader on both success and failure.
                    wfr.Close();
                }

                _pos = 0;
                _sourcePos = 0;

                // A file shorter than one packet leaves the source unstarted and nothing is
                // encoded.
                if (_data != null && _data.Length >= PacketDataLen)
                {
                    switch (AudioStartCondition.Codec)
                    {
                        case AudioCodec.G729 :
                            _encodedData = new byte[_data.Length / 8];
                            _sourceDataLen = PacketDataLen * 8;
                            break;
                        default :
                            _encodedData = new byte[_data.Length];
                            _sourceDataLen = PacketDataLen;
                            break;
                    }

                    IsStarted = true;
                }
            }
        }

        public FirstPassEncodingFileSenderSource(IDispatcher dispatcher, string file_name, bool loop_playback = true) : base(dispatcher)
        {
            _fileName = file_name;
            _loopPlayback = loop_playback;
            _allDataEncoded = false;
        }
    }
}
