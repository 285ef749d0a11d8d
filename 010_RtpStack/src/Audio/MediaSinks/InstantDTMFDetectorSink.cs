/*
 * Once started, passes each 16-bit audio block to a DTMFDetector and returns the detector's result
 * as the unsubscribe flag. The detector is created in SetStartCondition from the channel's frame
 * size and sampling rate, so no blocks are examined before that call.
 */
using System;

namespace RtpStack.Audio.MediaSinks
{
    public class InstantDTMFDetectorSink : AudioSinkBase
    {
        private DTMFDetector _dtmfDetector;

        public override Boolean HandleSamples(Array samples)
        {
            // Defaults to true, so a call before start, or with samples that are not Int16[], asks
            // to unsubscribe.
            Boolean unsubscribe = true;
            if (IsStarted)
            {
                Int16[] int16_samples = samples as Int16[];
                if (int16_samples != null)
                {
                    unsubscribe = _dtmfDetector.TestBlockOnDigit(int16_samples);
                }
            }
            return unsubscribe;
        }

        public override void SetStartCondition(IMediaChannelStartCondition start_conditions)
        {
            base.SetStartCondition(start_conditions);
            // Reads AudioStartCondition before the next line assigns it, so this relies on the
            // value that base.SetStartCondition has left.
            _dtmfDetector = new DTMFDetector(AudioStartCondition.FrameSizeMs, AudioStartCondition.SamplingRate, 60000, 20.0, 100, 5000, 6.0, 0.8, 0.6);
            AudioStartCondition = start_conditions as AudioChannelStartCondition;
            IsStarted = true;
        }

        public InstantDTMFDetectorSink(BuildingBlocksForThreadedDesigns.IDispatcher dispatcher)
            : base(dispatcher)
        {
        }
    }

    public class InstantDTMFDetectorSinkSpecification : IMediaSinkSpecification
    {
        private BuildingBlocksForThreadedDesigns.IDispatcher _dispatcher;

        public IMediaSink CreateSink()
        {
            return new InstantDTMFDetectorSink(_dispatcher);
        }

        public InstantDTMFDetectorSinkSpecification(BuildingBlocksForThreadedDesigns.IDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }
    }
}
