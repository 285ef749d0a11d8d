/*
 * Captures audio from a chosen input device through NAudio, measures a signal level for every
 * block and, while recording is on, appends each block to a shared WaveBuffer. Setting InputDevice
 * opens a WaveInEvent. When capture stops, _readingStopped disposes it and _startDevice reopens
 * whatever device is current, so switching devices or setting null (ShutDown) works by stopping
 * the running device and letting that restart pick up the new value. Each DataAvailable callback
 * runs _getSignalLvl, and its scratch buffer is then copied for RecordingProgress. Every event
 * reaches subscribers through the dispatcher's BeginInvoke, not directly from the capture
 * callback.
 */
namespace CallFlowFramework.Media
{
  using System;
  using System.Linq;
  using System.Collections.Generic;

  using NAudio;
  using NAudio.Wave;
  using NAudio.Mixer;

  using BuildingBlocksForThreadedDesigns.General;
  
  public class WaveCapture
  {
    private InputWaveDevice   _inputDevice;

    /// <summary>
    /// Null whenever no device is open; _startDevice creates it and _readingStopped disposes and
    /// clears it.
    /// </summary>
    private WaveInEvent       _waveIn;

    /// <summary>
    /// Volume control of the open device's mixer line, if one was found; while it is null,
    /// InputDeviceVolume reads 0 and ignores writes.
    /// </summary>
    private UnsignedMixerControl _inputVolumeControl;

    private WaveBuffer           _waveBuffer;

    /// <summary>
    /// Also used as WaveInEvent.BufferMilliseconds, so it sets how much audio each DataAvailable
    /// callback carries.
    /// </summary>
    private TimeSpan             _dataReadingPeriod;

    private BuildingBlocksForThreadedDesigns.IDispatcher _dispatcher;

    /// <summary>
    /// Scratch buffer reused across callbacks: it holds the last block as 16-bit values and grows
    /// in _getSignalLvl when a block has more samples than it fits.
    /// </summary>
    private short[] _signalLvlBuffer;

    public event EventHandler DeviceOpened;

    public event EventHandler<NAudio.Wave.StoppedEventArgs> DeviceClosed;
    public event EventHandler<ValueEventArgs<double>>       SignalLvlUpdated;

    public event EventHandler<RefEventArgs<short[]>> RecordingProgress;

    public event EventHandler                        RecordingStopped;

    /// <summary>
    /// Make sure to call this method before application will close,
    /// to avoid resource leaks
    /// </summary>
    public void ShutDown()
    {
      // Setting null stops the running device; the restart in _readingStopped then finds no device
      // and opens nothing.
      InputDevice = null;
    }

    public WaveCapture(WaveBuffer wave_buffer, BuildingBlocksForThreadedDesigns.IDispatcher dispatcher )
      : this(wave_buffer, TimeSpan.FromMilliseconds(100), dispatcher)
    {
      
    }

    /// <param name="data_reading_period">
    /// Defines how often (in time) low-level layer calls notification events
    /// </param>
    public WaveCapture( WaveBuffer wave_buffer, TimeSpan data_reading_period,
                        BuildingBlocksForThreadedDesigns.IDispatcher dispatcher )
    {
      _waveBuffer = wave_buffer;
      _dataReadingPeriod = data_reading_period;
      _dispatcher = dispatcher;

      // Initial size comes from the period and the format, e.g. 0.1 s × 11025 Hz × BlockAlign 2 ×
      // 2.0 = 4410 entries.
      _signalLvlBuffer = new short[(int)(data_reading_period.TotalSeconds*_waveBuffer.WaveFormat.SampleRate*_waveBuffer.WaveFormat.BlockAlign*2.0)];
    }

    /// <summary>
    /// Returns a level from the block's mean absolute sample and the spread of its absolute values;
    /// the result is 0 when the block is empty, silent or flat.
    /// </summary>
    private double _getSignalLvl(byte[] buffer, int buffer_len)
    {
      // Counts one sample per block (frame), so a 16-bit stereo buffer of 400 bytes with
      // BlockAlign 4 gives 100.
      int sample_count = buffer_len / _waveBuffer.WaveFormat.BlockAlign;

      if (_signalLvlBuffer.Length < sample_count)
      {
        _signalLvlBuffer = new short[sample_count];
      }

      if (_waveBuffer.WaveFormat.BitsPerSample == 8)
      {
        // 8-bit samples are unsigned; they are widened to signed 16-bit, first channel of each block.
        for (int i = 0; i < sample_count; i++)
          _signalLvlBuffer[i] = (short)((buffer[i * _waveBuffer.WaveFormat.BlockAlign] - 128) << 8);
      }
      else
        Buffer.BlockCopy(buffer, 0, _signalLvlBuffer, 0, Math.Min(buffer_len, sample_count * sizeof(short)));

      double sum = 0;
      // min starts at the highest value and max at zero, so every sample can only narrow them.
      short min = Int16.MaxValue, max = 0;

      for (int i = 0; i < sample_count; i++)
      {
        // Math.Abs(short.MinValue) would overflow and throw, so that value is counted as
        // Int16.MaxValue instead.
        short sample = Int16.MaxValue;
        if (_signalLvlBuffer[i] != short.MinValue)
          sample = Math.Abs(_signalLvlBuffer[i]);
        
        if (min > sample)
          min = sample;

        if (max < sample)
          max = sample;

        sum +=  sample;
      }

      // With zero bytes, sample_count is 0 and this yields NaN, which fails every test below, so
      // the level stays 0.
      sum /= sample_count;

      // A flat block gets range 1, which then fails the range > minimum test below.
      if (max == min)
        max++;

      double range = (max - min);

      const int minimum    = 1;

      var signalLevel = 0d;

      // Both logarithms are positive only above 1, and this test also keeps the divisor
      // Math.Log10(range) from being zero.
      if (sum > 0 && range > minimum && sum > 1)
      {
          // Example: mean 1000, min 0 and max 10000 give log10(1000)/log10(10000) = 0.75, times
          // 10000/32767, about 0.229.
          signalLevel = Math.Log10(sum) / Math.Log10(range) * range/Int16.MaxValue;
      }

      return signalLevel;
    }

    private void _dataAvailable(object sender, WaveInEventArgs e)
    {
      if (_isRecording)
      {
        // When the buffer accepts no more data, recording stops, so no progress event is sent for
        // this block.
        if (!_waveBuffer.AddDataToBuffer(e.Buffer, e.BytesRecorded))
        {
          StopRecording();
        }
      }

      // Must run before the RecordingProgress copy below, because it fills the _signalLvlBuffer
      // that the copy reads.
      SignalLvl = _getSignalLvl(e.Buffer, e.BytesRecorded);

      var handler = SignalLvlUpdated;
      if (handler != null && _dispatcher != null)
      {
        _dispatcher.BeginInvoke(() => handler(this, new ValueEventArgs<double>(SignalLvl)));
      }

      if (_isRecording)
      {
        var buf_handler = RecordingProgress;
        if (buf_handler != null)
        {
          // A fresh copy is passed because the next callback overwrites _signalLvlBuffer, possibly
          // before the dispatcher runs the handler.
          short[] data = new short[e.BytesRecorded / _waveBuffer.WaveFormat.BlockAlign];
          Array.Copy(_signalLvlBuffer, data, data.Length);

          _dispatcher.BeginInvoke(() => buf_handler(this, new RefEventArgs<short[]>(data)));
        }
      }
    }

    /// <summary>
    /// Runs when the WaveInEvent stops; besides closing it, this restarts capture on the current
    /// InputDevice, which is how a device change takes effect.
    /// </summary>
    private void _readingStopped(object sender, NAudio.Wave.StoppedEventArgs e)
    {
      if (_waveIn != null)
      {
        _waveIn.Dispose();
        _waveIn = null;
      }

      var evt = DeviceClosed;
      if (evt != null && _dispatcher != null)
        _dispatcher.BeginInvoke(() => evt(sender, e));

      _startDevice();
    }

    /// <summary>
    /// Lists all recording devices available in a system
    /// </summary>
    public static IEnumerable<InputWaveDevice> GetSystemInputDevices()
    {      
      List<InputWaveDevice> input_devices = new List<InputWaveDevice>();

      // Device numbers are the indices 0 to DeviceCount-1, stored as Num together with the product
      // name.
      for (int i = 0; i < NAudio.Wave.WaveIn.DeviceCount; i++)
      {
        input_devices.Add(new InputWaveDevice(NAudio.Wave.WaveIn.GetCapabilities(i).ProductName, i));
      }

      return input_devices; 
    }

    /// <summary>
    /// Get list of all recording formats supported by input device
    /// </summary>
    public static IEnumerable<NAudio.Wave.WaveFormat> GetSupportedWaveInFormats(InputWaveDevice input_device)
    {
      List<NAudio.Wave.WaveFormat> supported_formats = new List<NAudio.Wave.WaveFormat>();

      // Each flag is tested on its own; the results come in rising sample rate, and within a rate
      // as mono 8-bit, mono 16-bit, stereo 8-bit, stereo 16-bit.
      if(NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_1M08))
        supported_formats.Add(new NAudio.Wave.WaveFormat(11025,8,1));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_1M16))
        supported_formats.Add(new NAudio.Wave.WaveFormat(11025, 16, 1));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_1S08))
        supported_formats.Add(new NAudio.Wave.WaveFormat(11025, 8, 2));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_1S16))
        supported_formats.Add(new NAudio.Wave.WaveFormat(11025, 16, 2));


      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_2M08))
        supported_formats.Add(new NAudio.Wave.WaveFormat(22050, 8, 1));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_2M16))
        supported_formats.Add(new NAudio.Wave.WaveFormat(22050, 16, 1));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_2S08))
        supported_formats.Add(new NAudio.Wave.WaveFormat(22050, 8, 2));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_2S16))
        supported_formats.Add(new NAudio.Wave.WaveFormat(22050, 16, 2));


      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_4M08))
        supported_formats.Add(new NAudio.Wave.WaveFormat(44100, 8, 1));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_4M16))
        supported_formats.Add(new NAudio.Wave.WaveFormat(44100, 16, 1));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_4S08))
        supported_formats.Add(new NAudio.Wave.WaveFormat(44100, 8, 2));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_4S16))
        supported_formats.Add(new NAudio.Wave.WaveFormat(44100, 16, 2));


      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_48M08))
        supported_formats.Add(new NAudio.Wave.WaveFormat(48000, 8, 1));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_48M16))
        supported_formats.Add(new NAudio.Wave.WaveFormat(48000, 16, 1));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_48S08))
        supported_formats.Add(new NAudio.Wave.WaveFormat(48000, 8, 2));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_48S16))
        supported_formats.Add(new NAudio.Wave.WaveFormat(48000, 16, 2));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_96M08))
        supported_formats.Add(new NAudio.Wave.WaveFormat(96000, 8, 1));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_96M16))
        supported_formats.Add(new NAudio.Wave.WaveFormat(96000, 16, 1));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_96S08))
        supported_formats.Add(new NAudio.Wave.WaveFormat(96000, 8, 2));

      if (NAudio.Wave.WaveIn.GetCapabilities(input_device.Num).SupportsWaveFormat(NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_96S16))
        supported_formats.Add(new NAudio.Wave.WaveFormat(96000, 16, 2));

      return supported_formats;
    }

    /// <summary>
    /// Gets or sets input device and re-runs it
    /// </summary>
    public InputWaveDevice InputDevice
    {
      get { return _inputDevice;  }
      set
      {
        // Assigning the device that is already set does nothing and does not restart capture.
        if(value != _inputDevice)
        {
          _inputDevice = value;

          // An active recording ends on any device change and raises RecordingStopped.
          if(_isRecording) StopRecording();
          // With nothing open the new device starts at once; otherwise stopping the old one
          // triggers _readingStopped, which opens the new one.
          if(_waveIn == null) _startDevice();
          else                _waveIn.StopRecording();
        }
      }
    }

    /// <summary>
    /// Only clears the buffer and sets the flag; blocks arrive only while a device has been opened
    /// through InputDevice.
    /// </summary>
    public void StartRecording()
    {
      _waveBuffer.ResetBuffer();
      
      _isRecording = true;
    }

    public void StopRecording()
    {
      // Repeated calls raise RecordingStopped only once.
      if (_isRecording)
      {
        _isRecording = false;

        var evt = RecordingStopped;
        if (evt != null)
        {
          _dispatcher.BeginInvoke(() => evt.Invoke(this, null));
        }
      }
    }

    /// <summary>
    /// Read in _dataAvailable on each capture callback and set by StartRecording and StopRecording.
    /// </summary>
    private bool _isRecording;

    private void _startDevice()
    {
      if (_inputDevice != null)
      {
        _waveIn = new WaveInEvent();

        _waveIn.DeviceNumber     = _inputDevice.Num;
        _waveIn.DataAvailable    += _dataAvailable;
        _waveIn.RecordingStopped += _readingStopped;
        // The device records in the buffer's own format, so the bytes that _dataAvailable appends
        // match it.
        _waveIn.WaveFormat = _waveBuffer.WaveFormat;
        _waveIn.BufferMilliseconds = (int)_dataReadingPeriod.TotalMilliseconds;

        var mix_line = _waveIn.GetMixerLine();
        if (mix_line != null)
        {
          // When several volume controls exist, the last one in the list is kept.
          foreach (var mc in mix_line.Controls)
          {
            if (mc.ControlType == MixerControlType.Volume)
              _inputVolumeControl = mc as UnsignedMixerControl;
          }
        }

        _waveIn.StartRecording();

        var evt = DeviceOpened;
        if (evt != null && _dispatcher != null)
          _dispatcher.BeginInvoke(() => evt(this, null));
      }
    }

    public double SignalLvl { get; private set; }

    public double InputDeviceVolume
    {
      // Maps the control's 0–100 percent to 0–1.
      get { return (_inputVolumeControl != null ? _inputVolumeControl.Percent/100.0 : 0); }
      set
      {
        // Values outside 0–1 are ignored, e.g. 0.5 sets 50 percent but 1.2 changes nothing.
        if(_inputVolumeControl != null && value >= 0 && value <= 1)
          _inputVolumeControl.Percent = value * 100;
      }
    }
  }
}
