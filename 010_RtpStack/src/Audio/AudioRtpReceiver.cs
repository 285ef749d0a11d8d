/*
 * Decodes audio RTP payloads passed up by the receiver base and hands the 16-bit samples to a tree
 * of media sinks, starting at a root sink. HandleRtpPayload first checks under the lock whether
 * the root can take anything. It then decodes by codec: silence for a null payload or comfort
 * noise, a generated tone for a DTMF event. Finally it walks the tree from the root. OnStart
 * builds the codec state for the negotiated codec and passes the start condition to each sink in
 * the tree. Close closes every sink except the root, and each access to the shared dictionary
 * holds _lock.
 */
using NAudio.Codecs;
using RtpStack.Audio.RTPAudio;
using System;
using System.Collections.Generic;
using DSP_CLR;

namespace RtpStack.Audio
{
    public class AudioRtpReceiver
        : AudioRtpReceiverBase
    {
        private DTMFSignal         _dtmfGenerator;
        private IMediaSink         _rootSink;

        private G722CodecState2    _g722State;
        private G729Codec          _g729Codec;

        public  Dictionary<IMediaSink, MediaSinkReferences> MediaSinkTree { get; private set; }
        private object _lock = new object();

        /// <summary>
        /// Depth-first walk: a sink passes the samples on to its sub-sinks unless it consumed them
        /// and is also marked terminal. Every sink reached must be a key in MediaSinkTree, or the
        /// dictionary indexer throws KeyNotFoundException.
        /// </summary>
        private void _processSink(
            IMediaSink sink,
            Int16[]    decoded_data
            )
        {
            var isConsumed = sink.HandleSamples(decoded_data);

            if (!isConsumed || !(MediaSinkTree[sink].IsTerminal))
            {
                foreach (var subSink in MediaSinkTree[sink].SubSinks)
                {
                    _processSink(subSink, decoded_data);
                }
            }
        }

        #region /* HandleRtp */
        protected override void HandleRtpPayload(Byte[] data, AudioCodec codec)
        {
            var noSinkToFeed = true;
            lock(_lock)
            {
                MediaSinkReferences value;
                if (MediaSinkTree.TryGetValue(_rootSink, out value))
                {
                    // A root NullSink with no sub-sinks would discard everything, so decoding is
                    // skipped in that case.
                    if (!(_rootSink is NullSink) || value.SubSinks.Count > 0)
                    {
                        noSinkToFeed = false;
                    }
                }
            }

            if (!noSinkToFeed)
            {
                Int16[] decoded = null;

                // A null payload from the jitter buffer becomes PacketDataSize zero samples, for
                // example 160 at 8000 Hz with 20 ms frames.
                if (data == null)
                {
                    decoded = new Int16[PacketDataSize];
                }
                else
                {
                    switch (codec)
                    {
                         case AudioCodec.G711u: decoded = G711uDecoder.Decode(data); break;
                         case AudioCodec.G711a: decoded = G711aDecoder.Decode(data); break;               

                         case AudioCodec.G722: decoded = G722Codec2.Decode(_g722State, data); break; 
                         case AudioCodec.G729: decoded = _g729Codec.Decode(data); break;
                        
                         case AudioCodec.ComfortNoise:
                             // Comfort noise is played as one frame of silence: 20 ms at 16000 Hz
                             // gives 20 * 16000 / 1000 = 320 samples.
                             decoded = new Int16[(AudioStartCondition.FrameSizeMs) * (AudioStartCondition.SamplingRate) / 1000];
                             break;

                         case AudioCodec.RTPEvent:
                             DTMFDetector.RTPEvent rtpEvent = DTMFDetector.ParseOutbandDtmf(data);
                             // An empty event character leaves decoded null, so nothing reaches
                             // the sinks for this packet.
                             if (rtpEvent.Event != '\0')
                             {
                                 _dtmfGenerator.GenerateSymbol(rtpEvent.Event,
                                                                (AudioStartCondition.FrameSizeMs) * (AudioStartCondition.SamplingRate) / 1000,
                                                                true);
                                 decoded = _dtmfGenerator.DTMFData;
                             }
                             break;
                    }
                }

                if (decoded != null)
                {
                    // The root is checked again under the lock rather than trusting the earlier
                    // check, because the lock was released while decoding.
                    lock(_lock)
                    {
                        if (MediaSinkTree.ContainsKey(_rootSink))
                        {
                            _processSink(_rootSink, decoded);
                        }
                    }
                }
            } //if there are some media sink subscribers
        }
        #endregion


        #region /* OnStart */
        protected override void OnStart()
        {
            base.OnStart();
            _dtmfGenerator = new DTMFSignal(AudioStartCondition.SamplingRate, 2000);

            switch (AudioStartCondition.Codec)
            {
                case AudioCodec.G722:
                    // The first argument is the sampling rate times 8, for example 64000 for 8000
                    // Hz.
                    _g722State = new G722CodecState2(AudioStartCondition.SamplingRate * 8,
                                                            G722Flags.SampleRate8000);
                    break;
                case AudioCodec.G729:
                    _g729Codec = new G729Codec();
                    break;
            }

            lock(_lock)
            {
                // Every sink in the tree gets the same start condition object, not only the root.
                foreach (var k in MediaSinkTree.Keys)
                {
                    k.SetStartCondition(AudioStartCondition);
                }
            }
        }
        #endregion /* OnStart */

        public override UInt16 PacketSeqNo { get; set; }
        public override UInt32 SSRC { get; set; }

        /// <summary>
        /// Returns the first key in dictionary enumeration order that is a T, or null if no sink
        /// matches.
        /// </summary>
        public T GetMediaSink<T>()
            where T : class, IMediaSink
        {
            lock (_lock)
            {
                foreach (var k in MediaSinkTree.Keys)
                {
                    if (k is T)
                    {
                        return k as T;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The base call clears the owner and stops the channel before the sinks are closed.
        /// </summary>
        public override void Close()
        {
            base.Close();
            
            lock(_lock)
            {
                foreach (var k in MediaSinkTree.Keys)
                {
                    if (k as IMediaSink != _rootSink)
                    {
                        k.Close();
                    }
                }
            }
        }

        public AudioRtpReceiver(
            Dictionary<IMediaSink, MediaSinkReferences> media_sink_tree,
            IMediaSink                                  root_sink,
            IJitterBuffer                               jitter,
            IMediaChannelDriver                         drv,
            RTPReceiverDispatcher                       rtp_receiver_dispatcher
            )
            : base(jitter, drv, rtp_receiver_dispatcher)
        {
            // The dictionary is kept by reference, so entries the caller adds or removes later are
            // seen here.
            MediaSinkTree = media_sink_tree;
            _rootSink     = root_sink;
        }
    }
}
