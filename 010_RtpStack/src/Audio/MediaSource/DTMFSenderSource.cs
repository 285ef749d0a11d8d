/*
 * Sends a DTMF symbol string as RTP packets, either in band as an encoded tone signal or out of
 * band as telephone-event payloads interleaved with encoded silence. SetStartCondition must run
 * before SendDTMF, which fills _data and resets _pos. After that, each GetSamples call builds the
 * current packet and calls Skip(1), and Skip raises DTMFSent and SourceStopped once the sequence
 * is used up. Out of band, _pos counts packets and PacketAudioCodec changes per packet; in band,
 * _pos is a byte offset into _data.
 */
using System;
using System.Collections.Generic;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using RtpStack.Audio.RTPAudio;

namespace RtpStack.Audio.MediaSource
{
    public class DTMFSenderSource : AudioSourceBase
    {
        /// <summary>
        /// Event payload size: one byte for the event code, one byte for the end flag and volume,
        /// then a 16-bit big-endian duration.
        /// </summary>
        const int OutOfBandDataLen = 4;

        private byte[] _data;
        private int _magn;

        private bool _outOfBand;
        private DTMFSignal _dtmfSignal;

        /// <summary>
        /// Holds a packet index when out of band and a byte offset into _data when in band; Skip
        /// advances it in the matching unit.
        /// </summary>
        private int _pos;
        private string _dtmfSequence;
        private int _symbolPacketsCount;
        private int _gapPacketsCount;
        /// <summary>
        /// Holds samples per packet. For G729 this differs from PacketDataLen, which the base
        /// divides by 8 for precoded data.
        /// </summary>
        private int _sourceDataLen;

        /// <summary>
        /// Maps each DTMF symbol to its telephone-event code. Symbols not listed here, lowercase
        /// letters included, make the lookup in _getOutOfBandData throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<char, byte> PayloadEvents = new Dictionary<char, byte>{
            { '0', 0 },
            { '1', 1 },
            { '2', 2 },
            { '3', 3 },
            { '4', 4 },
            { '5', 5 },
            { '6', 6 },
            { '7', 7 },
            { '8', 8 },
            { '9', 9 },
            { '*', 10 },
            { '#', 11 },
            { 'A', 12 },
            { 'B', 13 },
            { 'C', 14 },
            { 'D', 15 }
        };

        private void _getOutOfBandData(out byte[] data, out int data_len)
        {
            // Each symbol takes _symbolPacketsCount tone packets followed by _gapPacketsCount
            // silence packets. With 25 and 15, packet 47 is symbol 1, position 7, inside the tone.
            int symbol_pos = _pos % (_symbolPacketsCount + _gapPacketsCount);
            if (symbol_pos < _symbolPacketsCount)
            {
                data = new byte[OutOfBandDataLen];
                data_len = OutOfBandDataLen;

                data[0] = PayloadEvents[_dtmfSequence[_pos / (_symbolPacketsCount + _gapPacketsCount)]];
                // The last three packets of a symbol set the end flag 0x80; the 10 goes into the
                // volume bits below it.
                data[1] = (byte)((symbol_pos >= _symbolPacketsCount - 3? 0x80 : 0) + 10);
                // The duration in samples grows by one packet each packet and is frozen for the
                // end packets. With 25 packets of 160 samples, positions 0, 21 and 22 to 24 give
                // 160, 3520 and 3680.
                int event_duration = (Math.Min(symbol_pos, _symbolPacketsCount - 3) + 1) * _sourceDataLen;
                data[2] = (byte)(event_duration >> 8);
                data[3] = (byte)(event_duration & 0xff);

                // Lets the sender label this packet as an event rather than audio; the gap branch
                // sets it back to the negotiated codec.
                PacketAudioCodec = AudioCodec.RTPEvent;
            }
            else
            {
                // Gap packets reuse the single packet of encoded silence built by SendDTMF.
                data = _data;
                data_len = PacketDataLen;

                PacketAudioCodec = AudioStartCondition.Codec;
            }
        }

        /// <summary>
        /// Gets if source sends pre-encoded data
        /// </summary>
        public override bool IsDataPrecoded { get { return true; } }

        /// <summary>
        /// Gets packet audio codec to send
        /// Warning: Use it when IsDataPrecoded returns true only
        /// </summary>
        public AudioCodec PacketAudioCodec { get; private set; }

        /// <summary>
        /// Occurred when DTMF is fully sent
        /// </summary>
        public event EventHandler DTMFSent = delegate{};

        /// <summary>
        /// Gets next audio packet
        /// </summary>
        /// <returns>Next audio packet or null if end of data is reacher</returns>
        public override Array GetSamples()
        {
            // Returns the precoded bytes. Out of band, the event bytes are copied into it.
            Array data = new byte[PacketDataLen];

            // Out of band, an event packet copies only its 4 bytes into the PacketDataLen array
            // and the rest stays zero, while a gap packet fills it fully.
            if (_outOfBand)
            {
                byte[] od;
                int ol;
                _getOutOfBandData(out od, out ol);
                Array.Copy(od, 0, data, 0, ol);
            }
            else
            {
                // In band, _pos is a byte offset, so this copies the packet that starts there.
                Array.Copy(_data, _pos, data, 0, PacketDataLen);
            }

            // Advancing after the copy means the returned packet is the one at the old position.
            Skip(1);
            return data;
        }

        /// <summary>
        /// Gets next audio packet
        /// </summary>
        /// <param name="data">Next audio packet or array with undefined contents if end of data is reached</param>
        /// <param name="pos">Position in data or undefined value if end of data is reached</param>
        public override void GetSamples(out Array data, out int pos)
        {
            if (_outOfBand)
            {
                byte[] od;
                int ol;
                _getOutOfBandData(out od, out ol);
                // Out of band the caller gets a fresh array, so the offset is 0.
                data = od;
                pos = 0;
            }
            else
            {
                // In band the whole encoded buffer is shared with an offset instead of being
                // copied.
                data = _data;
                pos = _pos;
            }

            Skip(1);
        }

        /// <summary>
        /// Skips audio packets
        /// </summary>
        /// <param name="packets_count"></param>
        public override void Skip(int packets_count)
        {
            if (_outOfBand)
            {
                _pos += packets_count;

                // Ends when the symbol index passes the last symbol, which is after the final gap.
                // Three symbols with 40-packet periods stop when _pos reaches 120.
                if (_pos / (_symbolPacketsCount + _gapPacketsCount) >= _dtmfSequence.Length)
                {
                    Dispatcher.BeginInvoke(() => DTMFSent.Raise(this));
                    RaiseSourceStoppedOnDispatcher(true, "DTMF fully sent");
                    IsStarted = false;
                }
            }
            else
            {
                _pos += packets_count * PacketDataLen;

                // Stops when no full packet remains after the new position. With 8000 bytes in
                // 160-byte packets, it stops once _pos reaches 8000, right after the packet at
                // 7840 is handed out.
                if (_pos + PacketDataLen > _data.Length)
                {
                    Dispatcher.BeginInvoke(() => DTMFSent.Raise(this));
                    RaiseSourceStoppedOnDispatcher(true, "DTMF fully sent");
                    IsStarted = false;
                }
            }
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            base.SetStartCondition(start_conditions);

            _dtmfSignal = new DTMFSignal(AudioStartCondition.SamplingRate, 2000);

            PacketAudioCodec = AudioStartCondition.Codec;
            switch (AudioStartCondition.Codec)
            {
                case AudioCodec.G729 :
                    // G729 precoded packets count bytes, an eighth of the samples, so this
                    // multiplies back: 20 ms at 8000 Hz gives 20 bytes and 160 samples.
                    _sourceDataLen = PacketDataLen * 8;
                    break;
                default :
                    _sourceDataLen = PacketDataLen;
                    break;
            }
        }

        /// <summary>
        /// Needs SetStartCondition first, because it reads AudioStartCondition, _dtmfSignal and
        /// _sourceDataLen. A call made while sending reports an abnormal stop for the old sequence
        /// before starting the new one.
        /// </summary>
        public void SendDTMF(string dtmf_sequence, int symbol_len_ms = 500, int gap_len_ms = 300)
        {
            if (IsStarted)
            {
                RaiseSourceStoppedOnDispatcher(false, "New send dtmf called");
                IsStarted = false;
            }

            if (_outOfBand)
            {
                _dtmfSequence = dtmf_sequence;
                // Integer division drops partial frames: 500 ms and 300 ms at 20 ms frames give 25
                // and 15 packets.
                _symbolPacketsCount = symbol_len_ms / AudioStartCondition.FrameSizeMs;
                _gapPacketsCount = gap_len_ms / AudioStartCondition.FrameSizeMs;
                // Encodes one packet of zero samples, which is reused for every gap packet.
                _data = Encode(new short[_sourceDataLen]);
            }
            else
            {
                // In band, the whole sequence, tones and gaps, is generated and encoded once up
                // front.
                _dtmfSignal.Generate(dtmf_sequence, symbol_len_ms, gap_len_ms);
                _data = Encode(_dtmfSignal.DTMFData);
            }
            _pos = 0;
            IsStarted = true;
        }

        public DTMFSenderSource(IDispatcher dispatcher, bool out_of_band = false, int magn = 2000) : base(dispatcher)
        {
            _magn = magn;
            _outOfBand = out_of_band;
        }
    }
}
