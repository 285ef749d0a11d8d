using System;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns;
using DSP_CLR;
using RtpStack.Audio.RTPAudio;

namespace RtpStack.Audio.MediaSource
{
    /// <summary>
    /// Base class for audio sources
    /// </summary>
    public abstract class AudioSourceBase : IMediaSource
    {
        /// <summary>
        /// The codec state is created only for G722 and G729 in SetStartCondition. Encoding with
        /// those codecs before that call has no state to work with.
        /// </summary>
        private G722CodecState2 _g722State;
        private G729Codec _g729Codec;
        protected IDispatcher Dispatcher;
        protected AudioChannelStartCondition AudioStartCondition;
        protected int PacketDataLen;

        /// <summary>
        /// Gets if source sends pre-encoded data
        /// </summary>
        public abstract bool IsDataPrecoded { get; }
        /// <summary>
        /// Gets if source has data to send
        /// </summary>
        public bool IsStarted { get; protected set; }

        /// <summary>
        /// Occurres when source source has stopped its work
        /// </summary>
        public event EventHandler<SinkSourceStoppedEventArgs> SourceStopped = delegate { };

        /// <summary>
        /// Gets next audio packet
        /// </summary>
        /// <returns>Next audio packet or null if end of data is reacher</returns>
        public abstract Array GetSamples();

        /// <summary>
        /// Gets next audio packet
        /// </summary>
        /// <param name="data">Next audio packet or array with undefined contents if end of data is reached</param>
        /// <param name="pos">Position in data or undefined value if end of data is reached</param>
        public abstract void GetSamples(out Array data, out int pos);

        /// <summary>
        /// Skips audio packets
        /// </summary>
        /// <param name="packets_count"></param>
        public abstract void Skip(int packets_count);

        /// <summary>
        /// The event is raised through the dispatcher, so subscribers run on the dispatcher's
        /// thread and never on the caller's.
        /// </summary>
        protected void RaiseSourceStoppedOnDispatcher(bool normal_stop, string message)
        {
            Dispatcher.BeginInvoke(() => SourceStopped.Raise(this, new SinkSourceStoppedEventArgs { NormalStop = normal_stop, Message = message }));
        }

        /// <summary>
        /// The codec comes from AudioStartCondition, so SetStartCondition must run first. An
        /// unlisted codec throws.
        /// </summary>
        protected byte[] Encode(short[] src)
        {
            switch (AudioStartCondition.Codec)
            {
                case AudioCodec.G711a :
                    return G711aEncoder.Encode(src);
                case AudioCodec.G711u :
                    return G711uEncoder.Encode(src);
                case AudioCodec.G722 :
                    return G722Codec2.Encode(_g722State, src);
                case AudioCodec.G729 :
                    return _g729Codec.Encode(src);
                default :
                    throw new Exception("Codec not supported");
            }
        }

        /// <summary>
        /// Encodes len samples from src into dst at dst_pos.
        /// </summary>
        protected void Encode(short[] src, int src_pos, byte[] dst, int dst_pos, int len)
        {
            switch (AudioStartCondition.Codec)
            {
                case AudioCodec.G711a :
                    G711aEncoder.Encode(src, src_pos, dst, dst_pos, len);
                    break;
                case AudioCodec.G711u :
                    G711uEncoder.Encode(src, src_pos, dst, dst_pos, len);
                    break;
                case AudioCodec.G722 :
                    G722Codec2.Encode(_g722State, src, src_pos, dst, dst_pos, len);
                    break;
                case AudioCodec.G729 :
                    _g729Codec.Encode(src, src_pos, dst, dst_pos, len);
                    break;
                default :
                    throw new Exception("Codec not supported");
            }
        }

        /// <summary>
        /// Setup different codecs etc.
        /// </summary>
        public virtual void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            AudioStartCondition = start_conditions as AudioChannelStartCondition;
            // Samples per frame. Example: 8000 Hz with 20 ms frames gives 160.
            PacketDataLen = AudioStartCondition.SamplingRate * AudioStartCondition.FrameSizeMs / 1000;

            switch (AudioStartCondition.Codec)
            {
                case AudioCodec.G722 :
                    // The state's bit rate is derived from the sampling rate multiplied by 8.
                    _g722State = new G722CodecState2(AudioStartCondition.SamplingRate * 8, NAudio.Codecs.G722Flags.SampleRate8000);
                    break;
                case AudioCodec.G729 :
                    _g729Codec = new G729Codec();
                    if (IsDataPrecoded)
                    {
                        // Precoded G729 packets are measured in bytes, and 8 samples become 1
                        // byte. Example: 160 samples give 20 bytes.
                        PacketDataLen /= 8;
                    }
                    break;
            }
        }

        /// <summary>
        /// Raises SourceStopped only if the source was started, so closing twice does not raise it
        /// twice.
        /// </summary>
        public virtual void Close()
        {
            if (IsStarted)
            {
                IsStarted = false;

                RaiseSourceStoppedOnDispatcher(true, "Source closed");
            }
        }

        public AudioSourceBase(IDispatcher dispatcher)
        {
            Dispatcher = dispatcher;
            IsStarted = false;
        }
    }
}
