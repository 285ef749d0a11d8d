/*
 * Catches the first audio block that arrives after the sink is started, optionally only a block
 * louder than a silence threshold, and measures how long after the sink's creation it arrived.
 * SetStartCondition arms the sink. On the first qualifying block, HandleSamples disarms it, stores
 * ElapsedTime, queues FirstPacketReceived and a stop notice on the dispatcher, and returns true to
 * ask for unsubscription. The specification stamps DateTime.Now in CreateSink, so the time is
 * measured from sink creation.
 */
using System;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;

namespace RtpStack.Audio.MediaSinks
{
    public class FirstPacketDetectorSink : AudioSinkBase
    {
        private DateTime _creationTime;
        private Boolean _detectNonSilencePacket;
        private Int16 _silenceThreshold;

        public TimeSpan ElapsedTime { get; private set; }

        public event EventHandler FirstPacketReceived;
        /// <summary>
        /// Compares the block's mean absolute amplitude with the threshold by multiplying the
        /// threshold by the sample count. Example: a coefficient of 0.5 gives a threshold of 16383,
        /// so a 160-sample block passes only if its summed absolute values exceed 2,621,280. Any
        /// type other than Int16[] throws.
        /// </summary>
        private Boolean _signalExceedSilenceThreshold(Array samples)
        {
            Int16[] int16_samples = samples as Int16[];
            if (int16_samples != null)
            {
                Int32 sum_amp = 0;
                for (Int32 i = 0; i < int16_samples.Length; i++)
                {
                    sum_amp += Math.Abs((Int32)int16_samples[i]);
                }
                return sum_amp > _silenceThreshold * samples.Length;
            }
            else
            {
                throw new Exception("Invalid samples format");
            }
        }

        public override Boolean HandleSamples(Array samples)
        {
            Boolean unsubscribe = false;
            // Blocks that arrive before SetStartCondition, or after detection has cleared
            // IsStarted, are ignored and return false.
            if (IsStarted)
            {
                if (!_detectNonSilencePacket || _signalExceedSilenceThreshold(samples))
                {
                    IsStarted = false;
                    ElapsedTime = DateTime.Now - _creationTime;
                    // The event and the stop notice are queued on the dispatcher and are not
                    // raised on the thread that delivered the samples.
                    Dispatcher.BeginInvoke(() => FirstPacketReceived.Raise(this));
                    RaiseSinkStoppedOnDispatcher(true, "First packet received");
                    unsubscribe = true;
                }
            }
            return unsubscribe;
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            IsStarted = true;
        }

        public FirstPacketDetectorSink(DateTime creation_time, Boolean detect_non_silence_packet, Double silence_threshold_coef, IDispatcher dispatcher)
            : base(dispatcher)
        {
            _creationTime = creation_time;
            _detectNonSilencePacket = detect_non_silence_packet;
            // The coefficient is a fraction of full-scale 16-bit amplitude, truncated toward zero
            // when cast.
            _silenceThreshold = (Int16)(silence_threshold_coef * Int16.MaxValue);
        }
    }

    public class FirstPacketDetectorSinkSpecification : IMediaSinkSpecification
    {
        private Boolean _detectNonSilencePacket;
        private Double _silenceThresholdCoef;
        private IDispatcher _dispatcher;

        public IMediaSink CreateSink()
        {
            return new FirstPacketDetectorSink(DateTime.Now, _detectNonSilencePacket, _silenceThresholdCoef, _dispatcher);
        }

        /// <summary>
        /// Any first packet counts here; the 0.5 threshold is stored but not checked because the
        /// non-silence test is off.
        /// </summary>
        public FirstPacketDetectorSinkSpecification(IDispatcher dispatcher) : this(false, 0.5, dispatcher) { }

        public FirstPacketDetectorSinkSpecification(Boolean detect_non_silence_packet, Double silence_threshold_coef, IDispatcher dispatcher)
        {
            _detectNonSilencePacket = detect_non_silence_packet;
            _silenceThresholdCoef = silence_threshold_coef;
            _dispatcher = dispatcher;
        }
    }
}
