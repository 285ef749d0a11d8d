using Logging;
using RtpStack.Audio.RTPAudio;
using System;
using System.Net.Sockets;

namespace RtpStack.Audio
{
    /// <summary>
    /// Sends one RTP packet per frame period from the mixer, moving sequence numbers forward for
    /// frames missed during late polls.
    /// </summary>
    public class AudioRtpTransmitter
        : SingleSocket_DrivenMediaTransmitter
    {
        private UInt16                 _packetSequenceNumber;
        // Frames since the start in 32 bits, so the timestamp does not wrap with the sequence number.
        private UInt32                 _packetCount;
        private Int64                  _lastPacketTime;

        private IMediaSourceMixer      _mixer;
        private UInt32                 _syncSource;
        private Int32                  _packetDataSize;
        private RTPHeader              _rtpHeader;
        private AudioChannelStartCondition _audioStartCondition;
        private long                   _frameTimeTicks;
        private UInt16                 _dtmfDigitPackets;

        public  Int32                  SentPacketCount { get; protected set; }
        public  Int32                  SkippedPacketCount { get; protected set; }
        public  Int32                  FailedPacketsCount { get; protected set; }
        public  Int32                  SentBytesCount { get; private set; }

        protected Byte[] GetPacket()
        {
            Byte[]     result       = null;
            Int32      index;
            AudioCodec codec;

            Byte[] packetData;
            _mixer.GetMixedSamplesAndPayloadType(out packetData, out index, out codec);

            if (packetData != null)
            {
                var payloadSize = 0;
                switch (codec)
                {
                    case AudioCodec.G729: 
                        payloadSize = _packetDataSize / 8;
                        break;
                    case AudioCodec.RTPEvent:
                        payloadSize = 4;
                        break;
                    default:
                        payloadSize = _packetDataSize;
                        break;
                }

                result = new Byte[_rtpHeader.Size + payloadSize];

                //since we have to calculate a proper timestamp in RTP packets during sending DTMF, we
                //need to track amount of DTMF packets sent before resetting packet counter:
                if (codec != AudioCodec.RTPEvent)
                {
                    _dtmfDigitPackets = 0;
                }

                // Only the first packet of an event is flagged.
                var isDTMF = codec == AudioCodec.RTPEvent && _dtmfDigitPackets == 0;
                _rtpHeader.Prepare(_packetSequenceNumber,
                             (_packetCount - _dtmfDigitPackets) * (uint)_packetDataSize,
                             codec,
                             isDTMF);

                _rtpHeader.WriteToPacket(result);
                Array.Copy(packetData, index, result, _rtpHeader.Size, payloadSize);
                if (codec == AudioCodec.RTPEvent)
                {
                    _dtmfDigitPackets++;
                }
            }

            return result;
        }

        protected override void OnSendData(Socket socket)
        {
            Int32 skipped = 0;
            Int64 curTicks = DateTime.Now.Ticks;
            if (_lastPacketTime == 0)
            {
                // One frame period back, so the first packet goes out at once.
                _lastPacketTime = curTicks - _frameTimeTicks;
            }

            if (curTicks - _lastPacketTime >= _frameTimeTicks)
            {
                // E.g. 65 ms late with 20 ms frames: 3 frame periods passed, 2 are skipped and
                // counted, and sequence moves forward 3.
                skipped                 = (int)((curTicks - _lastPacketTime) / _frameTimeTicks) - 1;
                SkippedPacketCount     += skipped;
                _packetSequenceNumber  += (ushort)(skipped + 1);
                _packetCount           += (uint)(skipped + 1);
                _lastPacketTime        += (skipped + 1) * _frameTimeTicks;

                var packetData = GetPacket();
                if (packetData != null)
                {
                    int sent = socket.SendTo(packetData, _audioStartCondition.RemoteEnd);
                    SentBytesCount += sent;

                    // A short send still counts its bytes but marks the packet as failed.
                    if (sent == packetData.Length)
                    {
                        SentPacketCount++;
                    }
                    else
                    {
                        FailedPacketsCount++;
                    }
                }
            }
        }

        protected override void OnStart()
        {
            _audioStartCondition = StartCondition as AudioChannelStartCondition;
            _packetDataSize = _audioStartCondition.SamplingRate * _audioStartCondition.FrameSizeMs / 1000;
            _frameTimeTicks = _audioStartCondition.FrameSizeMs * TimeSpan.TicksPerMillisecond;

            Random seqNoSource = new Random((int)DateTime.Now.Ticks);
            // Zero is rejected so the SSRC is never zero; a value set earlier through SSRC is
            // kept.
            while (_syncSource == 0)
            {
                _syncSource = (UInt32)(seqNoSource.Next());
            }
            _rtpHeader = new RTPHeader(_syncSource, _audioStartCondition.Codec);

            foreach (IMediaSource source in MediaSources)
            {
                source.SetStartCondition(_audioStartCondition);
            }

            (_mixer as PriorityAudioMixer).SetCodecAndSamplingRate(_audioStartCondition.Codec,
                                                                  _audioStartCondition.SamplingRate);
        }

        protected override void OnStop()
        {
        }

        public override UInt16 PacketSeqNo { get { return _packetSequenceNumber; } set { _packetSequenceNumber = value; } }
        public override UInt32 SSRC { get { return _syncSource; } set { _syncSource = value; } }

        public  IMediaSource[] MediaSources { get; private set; }

        /// <summary>
        /// Both ratios share one denominator of sent, skipped and failed packets, and return 0
        /// before any traffic.
        /// </summary>
        public Double FailedPackets { get { return SentPacketCount + SkippedPacketCount + FailedPacketsCount > 0 ? (Double)FailedPacketsCount / (SentPacketCount + SkippedPacketCount + FailedPacketsCount) : 0; } }
        public Double SkippedPackets { get { return SentPacketCount + SkippedPacketCount + FailedPacketsCount > 0 ? (Double)SkippedPacketCount / (SentPacketCount + SkippedPacketCount + FailedPacketsCount) : 0; } }

        public T GetMediaSource<T>()
            where T : class, IMediaSource
        {
            for (int i = 0; i < MediaSources.Length; i++)
            {
                if (MediaSources[i] is T)
                {
                    return MediaSources[i] as T;
                }
            }

            return null;
        }

        public override void Close()
        {
            base.Close();

            foreach (var source in MediaSources)
            {
                source.Close();
            }
        }

        public AudioRtpTransmitter(
            IMediaSource[]       media_sources,
            IMediaSourceMixer    mixer,
            IMediaChannelDriver  drv
            )
            : base(drv)
        {
            MediaSources        = media_sources;
            _mixer              = mixer;

            SentPacketCount     = 0;
            SkippedPacketCount  = 0;
            FailedPacketsCount  = 0;
            SentBytesCount      = 0;

            _dtmfDigitPackets = 0;
        }
    }
}
