/*
 * Plays a WaveBuffer through an NAudio WaveOutEvent. When no sound is requested it keeps the
 * chosen device open on a silence stream. Start, Stop and a change of OutputDevice only stop the
 * current WaveOutEvent. The PlaybackStopped handler then disposes it, raises PlayingStopped when a
 * sound run ended, and starts a new WaveOutEvent with either the buffer or silence, depending on
 * the flags. A repeating timer reports the playback position in samples. Both events are raised
 * through the IDispatcher.
 */
using System;
using NAudio.Wave;
using System.Collections.Generic;
using System.Timers;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;

namespace CallFlowFramework.Media
{
    public class WavePlayer
    {
        private WaveOutEvent _waveOut; 
        private WaveBuffer _waveBuffer;
        private IDispatcher _dispatcher;
        private OutputWaveDevice _outputDevice;
        /// <summary>
        /// Set by Start while a WaveOutEvent is still running. _playingStopped moves it into
        /// _playingSound once that instance has stopped.
        /// </summary>
        private bool _startPlayingSound;
        /// <summary>
        /// True while the buffer, not silence, is the stream to play. _startDevice uses it to pick
        /// the stream and to decide whether to enable the progress timer.
        /// </summary>
        private bool _playingSound;
        private System.Timers.Timer _playbackPosTimer;
        /// <summary>
        /// Byte offset into the buffer where the current run began. Progress and device switches
        /// are measured from it.
        /// </summary>
        private int _startPosition;

        // Start playing from sample position pos.
        // If play back is not running and the device is set, it will start playing.
        // If the device is still not set play back will start when the device is set.
        public void Start(int pos)
        {
            // Converts samples to bytes. For example, with 16-bit stereo (BlockAlign 4), pos 1000
            // gives 4000.
            _startPosition = pos*_waveBuffer.WaveFormat.BlockAlign;
            _startPlayingSound = true;
            // With no running instance, the flags are set directly. If no device is set yet,
            // _startDevice does nothing, but _playingSound stays true, so setting OutputDevice
            // later starts playback from this position.
            if(_waveOut == null)
            {
                _playingSound = true;
                _startPlayingSound = false;
                _startDevice();
            }
            else
            {
                 // Stopping raises PlaybackStopped. _playingStopped then reports the old run and
                 // starts the buffer at the new position.
                 _stopDevice();
            }
        }

        public void Stop()
        {
            // Stopping leads _playingStopped to raise PlayingStopped and then reopen the device on
            // silence.
            if(_playingSound) _stopDevice();
        }

        // Stops play-back and disables devices. The device will not restart until Start is invoked.
        public void ShutDown()
        {
            // Goes through the OutputDevice setter, which stops the running instance. _startDevice
            // cannot start another while the device is null.
            OutputDevice = null;
        }

        // Playback progress is returned in 200ms wait intervals
        public WavePlayer(WaveBuffer wave_buffer, IDispatcher dispatcher)
            : this(wave_buffer, TimeSpan.FromMilliseconds(200), dispatcher)
        { }

        // Playback progress is returned in a note period wait intervals
        public WavePlayer(WaveBuffer wave_buffer, TimeSpan playback_progress_return_period, IDispatcher dispatcher)
        {
            _waveBuffer = wave_buffer;
            _dispatcher = dispatcher;
            _playingSound = false;
            _startPlayingSound = false;
            // The interval is in milliseconds. AutoReset makes the timer fire repeatedly while it
            // is enabled.
            _playbackPosTimer = new System.Timers.Timer(playback_progress_return_period.TotalMilliseconds);
            _playbackPosTimer.AutoReset = true;
            _playbackPosTimer.Elapsed += new ElapsedEventHandler(_playbackPosTimerElapsed);
        }

        // The output device to be used for playback. Setting this device will start or redirect playback to
        // the new device.
        public OutputWaveDevice OutputDevice
        {
            get
            {
                return _outputDevice;
            }
            set
            {
                if(value != _outputDevice)
                {
                    _outputDevice = value;
                    // On the first device with nothing running, the player starts at once: on the
                    // buffer if Start was already called, otherwise on silence.
                    if(_waveOut == null)
                    {
                        _startDevice();
                    }
                    else
                    {
                        // _playingStopped sees that the device number no longer matches and
                        // restarts on the new device from the current position, without raising
                        // PlayingStopped. For a null value, no new instance starts.
                        _stopDevice();
                    }
                }
            }
        }

        public event EventHandler<StoppedEventArgs> PlayingStopped;
        public event EventHandler<ValueEventArgs<int>> PlaybackProgress;

        private void _startDevice()
        {
            // Does nothing while an instance exists or no device is chosen. Every restart depends
            // on _waveOut having been set back to null first.
            if(_waveOut == null && OutputDevice != null)
            {
                WaveStream s;
                if(_playingSound)
                {                                            
                    // Only the first ByteCount bytes of the buffer are played.
                    s = new RawSourceWaveStream(new System.IO.MemoryStream(_waveBuffer.Buffer, 0, _waveBuffer.ByteCount), _waveBuffer.WaveFormat);
                    s.Position = _startPosition;                
                }
                else
                {
                    s = new SilenceWaveStream(_waveBuffer.WaveFormat);
                }
                _waveOut = new WaveOutEvent();
                _waveOut.DeviceNumber = OutputDevice.Num;
                _waveOut.PlaybackStopped += _playingStopped;
                _waveOut.Init(s);                
                _waveOut.Play();
                if(_playingSound)
                {
                    _playbackPosTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Only stops the device. Disposal and any restart happen later in _playingStopped, when
        /// PlaybackStopped arrives.
        /// </summary>
        private void _stopDevice()
        {
            WaveOutEvent wo = _waveOut;
            if(wo != null)
            {
                    _playbackPosTimer.Enabled = false;
                    wo.Stop();
            }
        }

        private void _playingStopped(object sender, StoppedEventArgs e)
        {
            bool restart = false;
            _playbackPosTimer.Enabled = false;
            if(_waveOut != null)
            {
                // A device change or removal counts as a redirect, not an end of playback.
                if(_outputDevice == null || _outputDevice.Num != _waveOut.DeviceNumber)
                {
                    // GetPosition gives bytes played, so playback resumes where it left off. For
                    // example, a run started at 4000 bytes that has played 8000 resumes at 12000.
                    _startPosition += (int)_waveOut.GetPosition();
                    restart = true;
                }
                // The handler is detached and the field cleared so that _startDevice can create a
                // fresh instance.
                _waveOut.PlaybackStopped -= _playingStopped;
                _waveOut.Dispose();
                _waveOut = null;
            }
            // Covers Stop, a new Start, and reaching the end of the buffer, but not redirects.
            if(_playingSound && !restart)
            {
                _playingSound = false;
                var handler = PlayingStopped;
                if (handler != null) _dispatcher.BeginInvoke(delegate()
                {
                    handler(sender, e);
                });
            }
            // A pending Start request becomes the next run. Otherwise a run that just ended leaves
            // the device on silence.
            _playingSound = _playingSound || _startPlayingSound;
            _startPlayingSound = false;
            // After a playback error nothing restarts. The next Start or device change creates a
            // new instance.
            if(e.Exception == null)
            {
                _startDevice();
            }
        }

        /// <summary>
        /// Runs on a timer thread, so the instance is copied into a local before it is used.
        /// </summary>
        private void _playbackPosTimerElapsed(object sender, ElapsedEventArgs e)
        {
            WaveOutEvent wave_out = _waveOut;
            if(wave_out != null)
            {
                var handler = PlaybackProgress;
                if (handler != null) _dispatcher.BeginInvoke(delegate()
                {
                    // Drops ticks that were queued before the instance was replaced or disposed.
                    if(wave_out != _waveOut) return;
                    // Converts bytes back to samples. For example, (8000 + 4000) / 4 gives 3000.
                    handler(sender, new ValueEventArgs<int>(((int)wave_out.GetPosition() + _startPosition) / _waveBuffer.WaveFormat.BlockAlign));
                });
            }
        }

        public static List<OutputWaveDevice> GetSystemOutputDevices()
        {
            List<OutputWaveDevice> l = new List<OutputWaveDevice>();
            // The list index matches the device number that WaveOutEvent.DeviceNumber expects.
            for(int n = 0; n < WaveOut.DeviceCount; ++n)
            {
                l.Add(new OutputWaveDevice(WaveOut.GetCapabilities(n).ProductName, n));
            }
            return l;
        }

        public static List<WaveFormat> GetSupportedWaveOutFormats(OutputWaveDevice output_device)
        {
            List<WaveFormat> l = new List<WaveFormat>();

            // Each capability flag maps to one WaveFormat. The list is ordered by sample rate and,
            // within each rate, runs mono 8-bit, mono 16-bit, stereo 8-bit, stereo 16-bit. The
            // capabilities are queried again for every check.
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_1M08))
                l.Add(new WaveFormat(11025, 8, 1));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_1M16))
                l.Add(new WaveFormat(11025, 16, 1));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_1S08))
                l.Add(new WaveFormat(11025, 8, 2));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_1S16))
                l.Add(new WaveFormat(11025, 16, 2));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_2M08))
                l.Add(new WaveFormat(22050, 8, 1));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_2M16))
                l.Add(new WaveFormat(22050, 16, 1));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_2S08))
                l.Add(new WaveFormat(22050, 8, 2));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_2S16))
                l.Add(new WaveFormat(22050, 16, 2));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_4M08))
                l.Add(new WaveFormat(44100, 8, 1));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_4M16))
                l.Add(new WaveFormat(44100, 16, 1));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_4S08))
                l.Add(new WaveFormat(44100, 8, 2));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_4S16))
                l.Add(new WaveFormat(44100, 16, 2));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_48M08))
                l.Add(new WaveFormat(48000, 8, 1));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_48M16))
                l.Add(new WaveFormat(48000, 16, 1));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_48S08))
                l.Add(new WaveFormat(48000, 8, 2));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_48S16))
                l.Add(new WaveFormat(48000, 16, 2));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_96M08))
                l.Add(new WaveFormat(96000, 8, 1));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_96M16))
                l.Add(new WaveFormat(96000, 16, 1));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_96S08))
                l.Add(new WaveFormat(96000, 8, 2));
            if(WaveOut.GetCapabilities(output_device.Num).SupportsWaveFormat(SupportedWaveFormat.WAVE_FORMAT_96S16))
                l.Add(new WaveFormat(96000, 16, 2));
            return l;
        }

        // Output volume in the range [0.0, 1.0].
        //   Values outside this range will be ignored
        // Returns 0 if the device is not playing back.
        public double OutputDeviceVolume
        {
            get
            {
                // Reads the current instance, which may be playing silence.
                WaveOutEvent wo = _waveOut;
                if(wo != null)
                    return wo.Volume;
                return 0;
            }
            set
            {
                WaveOutEvent wo = _waveOut;
                // The value is applied only to the instance running at that moment, and a new
                // instance is created on every restart.
                if(wo != null && value >= 0 && value <= 1.0)
                {
                     wo.Volume = (float)value; 
                }
            }
        }
    }
}
