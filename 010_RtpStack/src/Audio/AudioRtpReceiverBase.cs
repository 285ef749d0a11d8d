/*
 * Checks incoming RTP datagrams for one audio channel, queues their payloads in a jitter buffer,
 * and pulls packets back out to the abstract HandleRtpPayload. HandleReceivedData checks the
 * version, SSRC, payload type and size. _processRtpPacket then counts the packet and either copies
 * its payload into the jitter buffer or, while a telephony DTMF symbol is pending, queues a
 * synthetic RTP event packet in its place. Packets are drained right away when the buffer allows,
 * or through GetPacketFromJitterBuffer. OnStart must run first, because it sets the start
 * condition and PacketDataSize and registers with the dispatcher.
 */
using Logging;
using RtpStack.Audio.RTPAudio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RtpStack.Audio
{
    public abstract class AudioRtpReceiverBase
        : SingleSocket_DrivenMediaReceiver
    {
        /// <summary>
        /// After this many incoming packets have been replaced by event packets, the pending DTMF
        /// symbol is cleared.
        /// </summary>
        private const int                    _dtmfSymbolPacketsCount = 7;
        /// <summary>
        /// 20 ms in 100 ns ticks (200,000), added to LastPacketTimeTicks for each packet pulled
        /// from the jitter buffer.
        /// </summary>
        public  static long                  Delay = TimeSpan.FromMilliseconds(20).Ticks;

        /// <summary>
        /// OnStart accepts only these four codecs. RTPEvent and ComfortNoise are still allowed in
        /// individual packets.
        /// </summary>
        private static List<AudioCodec>      _supportedCodecs;

        private UInt32                       _SSRC;
        private RTPHeader                    _rtpHeader;
        private IJitterBuffer                _jitter;
        private RTPReceiverDispatcher        _rtpReceiverDispatcher;
        /// <summary>
        /// '\0' means no DTMF symbol is pending.
        /// </summary>
        private char                         _curDTMFSymbol;
        private Int32                        _curDTMFSymbolPackets;
        /// <summary>
        /// Timestamp of the first packet replaced for the current symbol, reused for all of that
        /// symbol's event packets.
        /// </summary>
        private UInt32                       _curDTMFSymbolTimestamp;

        protected AudioChannelStartCondition AudioStartCondition;
        /// <summary>
        /// Samples per frame, set in OnStart.
        /// </summary>
        protected Int32                      PacketDataSize;

        public Int64                         LastPacketTimeTicks { get; private set; }

        static AudioRtpReceiverBase()
        {
            _supportedCodecs = new List<AudioCodec>();
            _supportedCodecs.Add(AudioCodec.G711a);
            _supportedCodecs.Add(AudioCodec.G711u);
	        _supportedCodecs.Add(AudioCodec.G722);
            _supportedCodecs.Add(AudioCodec.G729);
        }

        protected abstract void HandleRtpPayload(Byte[] data, AudioCodec codec);

        /// <summary>
        /// Does nothing and returns false unless the channel is started and the jitter buffer is
        /// ready. Otherwise it hands packets on until the buffer reports no more. The
        /// AlmostRealJitterBuffer overload is used when available, but its extra outputs are not
        /// used here.
        /// </summary>
        internal bool GetPacketFromJitterBuffer()
        {
            if (IsStarted
                && _jitter.IsReady)
            {
                int    skippedPackets;
                int    timeShift;
                uint   rtpTime;
                int    currentPacketSize;

                bool   hasMorePackets;
                do
                {
                    byte[] packet;

                    try
                    {
                        AudioCodec codec;

                        if (_jitter is AlmostRealJitterBuffer)
                            packet = (_jitter as AlmostRealJitterBuffer).GetPacketData(
                                out skippedPackets,
                                out codec,
                                out hasMorePackets,
                                out timeShift,
                                out rtpTime,
                                out currentPacketSize);
                        else
                            packet = _jitter.GetPacketData(out skippedPackets,
                                                           out codec,
                                                           out hasMorePackets);
                         
                        // Packets the buffer skipped over add to the loss count used by
                        // PacketLoss.
                        MissedPacketCount += skippedPackets;
                        HandleRtpPayload(packet, codec);
                    }
                    finally
                    {
                        // The packet clock advances even if the payload handler throws; the
                        // exception still leaves this method.
                        LastPacketTimeTicks += Delay;
                    }
                } while (hasMorePackets);

                return true;
            }

            return false;
        }

        private void _processRtpPacket(Byte[] data, AudioCodec codec)
        {
            // The caller has already checked the size, so this is never negative: a 172-byte G.711
            // packet with a 12-byte header gives 160.
            var payloadLength = data.Length - _rtpHeader.Size;

            ReceivedBytesCount += data.Length;
            ReceivedPacketCount++;

            if (_curDTMFSymbol == 0)
            {
                var payload = new Byte[payloadLength];
                Array.Copy(data, _rtpHeader.Size, payload, 0, payloadLength);

                _jitter.AddPacketData(
                    _rtpHeader.SequenceNumber, payload, codec,
                    _rtpHeader.Timestamp);
            }
            else
            {
                if (_curDTMFSymbolPackets == 0)
                {
                    _curDTMFSymbolTimestamp = _rtpHeader.Timestamp;
                }

                // The last argument grows by one frame per packet: with 160-sample frames it is
                // 160 for the first event packet, then 320, 480 and so on.
                byte[] dtmfPacket = DTMFDetector.RTPEvent.MakePacket(
                    _curDTMFSymbol,
                    _curDTMFSymbolPackets == _dtmfSymbolPacketsCount,
                    10,
                    (PacketDataSize) * (_curDTMFSymbolPackets + 1));

                // The incoming packet's sequence number is reused, so the event packet takes that
                // packet's slot in the jitter buffer.
                _jitter.AddPacketData(_rtpHeader.SequenceNumber, dtmfPacket,
                                      AudioCodec.RTPEvent,
                                      _curDTMFSymbolTimestamp);

                _curDTMFSymbolPackets++;
                if (_curDTMFSymbolPackets >= _dtmfSymbolPacketsCount)
                {
                    _curDTMFSymbol = '\0';
                }
            }

            // Buffers that allow immediate delivery are drained here on the receive path, not only
            // when GetPacketFromJitterBuffer is called from outside.
            if ((_jitter.ImmediateDataAvailability)
                && (_jitter.IsReady))
            {
                GetPacketFromJitterBuffer();
            }
        }

        #region /* HandleReceivedData */
        protected override void HandleReceivedData(Byte[] data)
        {
            if (IsStarted
                && _rtpHeader.ParsePacket(data)
                && _rtpHeader.Version == 2)
            {
                var codec = (AudioCodec)_rtpHeader.PayloadType;
                // The first valid packet fixes the SSRC, and later packets from another source
                // are dropped (an exception here would make the driver stop this receiver).
                if (_SSRC != 0
                    && (_SSRC != _rtpHeader.SSRC))
                {
                    LogServices.Log.EnqueueWarningMessage("RTP Packet with incorrect SSRC was received.");
                    return;
                }

                // Any payload type other than the negotiated codec, telephone events or comfort
                // noise is logged and dropped.
                if (codec != AudioStartCondition.Codec
                    && codec != AudioCodec.RTPEvent
                    && codec != AudioCodec.ComfortNoise)
                {
                    LogServices.Log.EnqueueWarningMessage(String.Format("Unexpected payload type: expected {0} received {1}",
                        AudioStartCondition.Codec,
                        codec));
                    return;
                }

                bool isPacketSizeCorrect = false;
                switch (codec)
                {
                    // A G.729 payload must be one eighth of the sample count in bytes, for example
                    // 160 samples give 20 bytes after the header.
                    case AudioCodec.G729: isPacketSizeCorrect = (data.Length == _rtpHeader.Size + PacketDataSize / 8);
                        break;
                    case AudioCodec.RTPEvent: isPacketSizeCorrect = (data.Length >= _rtpHeader.Size + 4);
                        break;
                    case AudioCodec.ComfortNoise: isPacketSizeCorrect = (data.Length >= _rtpHeader.Size + 1);
                        break;
                    // Other codecs must carry exactly PacketDataSize payload bytes.
                    default: isPacketSizeCorrect = (data.Length == _rtpHeader.Size + PacketDataSize);
                        break;
                }

                if (isPacketSizeCorrect)
                {
                    _processRtpPacket(data, codec);
                }
                else
                {
                    // Audio of the wrong size is dropped without a log entry, while a too-short
                    // event or comfort noise packet throws.
                    if (codec == AudioCodec.RTPEvent
                        || codec ==AudioCodec.ComfortNoise)
                    {
                        throw new Exception(String.Format("Incorrect Rtp packet size : {0}", data.Length));
                    }
                }

                // The SSRC is fixed here even when the packet was dropped for its size. A source
                // whose SSRC is 0 never fixes it.
                if (_SSRC == 0)
                {
                    _SSRC = _rtpHeader.SSRC;
                }
            }
        }
        #endregion

        /// <summary>
        /// Takes effect from the next received packet: up to seven incoming packets are then
        /// replaced by event packets for this symbol, and their audio is not queued.
        /// </summary>
        public void ProcessTelephonyDTMF(char dtmf_symbol)
        {
            _curDTMFSymbol       = dtmf_symbol; /* just mark that it is necessary to send a packet containing telephony signal as the next packet */
            _curDTMFSymbolPackets = 0;
        }


        #region /* OnStart */
        protected override void OnStart()
        {
            // The start condition must be an AudioChannelStartCondition; any other type leaves
            // this null and the next line throws.
            AudioStartCondition = (StartCondition as AudioChannelStartCondition);

            if (!_supportedCodecs.Contains(AudioStartCondition.Codec))
            {
                throw new NotSupportedException(
                    String.Format("Codec '{0}' is not supported by this channel.", AudioStartCondition.Codec)
                    );
            }

            // Samples per frame, for example 16000 * 20 / 1000 = 320.
            PacketDataSize       = AudioStartCondition.SamplingRate * AudioStartCondition.FrameSizeMs / 1000;

            // The packet clock starts at the current time and then moves 20 ms per packet taken
            // from the buffer.
            LastPacketTimeTicks  = DateTime.Now.Ticks;
            if (_rtpReceiverDispatcher != null)
            {
                _rtpReceiverDispatcher.Add(this);
            }
        }
        #endregion /* OnStart */

        #region /* OnStop */
        protected override void OnStop()
        {
            if (_rtpReceiverDispatcher != null)
            {
                _rtpReceiverDispatcher.Remove(this);
            }
        }
        #endregion /* OnStop */


        /// <summary>
        /// Share of expected packets that were missed, for example 95 received and 5 missed give
        /// 0.05. It is 0 before any packet.
        /// </summary>
        public Double    PacketLoss            { get { return ReceivedPacketCount + MissedPacketCount > 0 ? (Double)MissedPacketCount / (ReceivedPacketCount + MissedPacketCount) : 0; } }
        public Int32     ReceivedPacketCount   { get; private set; }
        public Int32     MissedPacketCount     { get; private set; }
        public Int32     ReceivedBytesCount    { get; private set; }
        public  AudioRtpReceiverBase(
            IJitterBuffer        jitter
            ,IMediaChannelDriver drv
            ,RTPReceiverDispatcher rtp_receiver_dispatcher)
            : base(drv)
        {
            _jitter                    = jitter;
            _rtpReceiverDispatcher     = rtp_receiver_dispatcher;

            _SSRC                      = 0;
            _rtpHeader                 = new RTPHeader();

            this.ReceivedPacketCount   = 0;
            this.MissedPacketCount     = 0;
            this.ReceivedBytesCount    = 0;

            _curDTMFSymbol             = '\0';
            _curDTMFSymbolPackets      = 0;
        }

    }
}
