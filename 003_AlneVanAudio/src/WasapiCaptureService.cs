/*
 * Opens a capture endpoint through AudioDevices.Open in event-driven shared mode, averages every
 * channel of each captured buffer into mono float, runs it through a WdlResampler when the device
 * rate differs from the requested rate, and raises Samples with the result. Start calls Stop
 * first, so a restart releases the previous device, and Dispose is Stop. Stopped forwards
 * RecordingStopped together with its exception.
 */
using System.Runtime.InteropServices;
using AlneVan.Core;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

namespace AlneVan.Audio;

/// <summary>Captures a WASAPI endpoint in shared mode and delivers mono float samples at the asked rate.</summary>
public sealed class WasapiCaptureService : IAudioCaptureService
{
    private WasapiCapture? _capture;
    private MMDevice? _device;
    private WdlResampler? _resampler;
    /// <summary>
    /// Scratch buffers that only grow and are reused on every callback, so a span given to Samples
    /// is overwritten by the next buffer.
    /// </summary>
    private float[] _mono = [], _resampled = [];
    private WaveFormat? _format;
    public event AudioSamplesHandler? Samples;
    public event Action<Exception?>? Stopped;

    public int SampleRate { get; private set; } = 48000;
    public double DeviceLatencyMs { get; private set; }

    public void Start(string deviceId, int sampleRate)
    {
        Stop();
        try
        {
            SampleRate = sampleRate;
            _device = AudioDevices.Open(deviceId, input: true);
            _capture = new WasapiCapture(_device, true, 10);
            _format = _capture.WaveFormat;
            if (_format.SampleRate != sampleRate)
            {
                _resampler = new WdlResampler();
                _resampler.SetMode(true, 2, false);
                _resampler.SetFilterParms();
                // Feed mode means the input frame count is fixed and the output count varies,
                // which is why OnData sizes the output with a margin.
                _resampler.SetFeedMode(true);
                _resampler.SetRates(_format.SampleRate, sampleRate);
            }
            _capture.DataAvailable += OnData;
            _capture.RecordingStopped += OnStopped;
            _capture.StartRecording();
            using var client = _device.AudioClient;
            // DefaultDevicePeriod is in 100-ns units, so 100000 gives 10 ms; the result is never
            // below 10 ms.
            DeviceLatencyMs = Math.Max(10, client.DefaultDevicePeriod / 10000.0);
        }
        catch
        {
            // Releases whatever was opened before the exception propagates.
            Stop();
            throw;
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        var format = _format!;
        // For example, 1920 bytes of stereo 32-bit float (BlockAlign 8) gives 240 frames.
        var frames = e.BytesRecorded / format.BlockAlign;
        if (_mono.Length < frames) _mono = new float[frames];
        var bytes = e.Buffer.AsSpan(0, frames * format.BlockAlign);
        // Downmix every channel to mono float.
        for (var frame = 0; frame < frames; frame++)
        {
            float sum = 0;
            for (var channel = 0; channel < format.Channels; channel++) sum += ReadSample(bytes, (frame * format.Channels + channel) * (format.BitsPerSample / 8), format);
            _mono[frame] = sum / format.Channels;
        }
        if (_resampler is null) { Samples?.Invoke(_mono.AsSpan(0, frames)); return; }
        _resampler.ResamplePrepare(frames, 1, out var input);
        _mono.AsSpan(0, frames).CopyTo(input);
        // For example, 441 frames from 44100 Hz to 48000 Hz expect 480 samples, plus 64 spare, for
        // a capacity of 544.
        var capacity = (int)((long)frames * SampleRate / format.SampleRate) + 64;
        if (_resampled.Length < capacity) _resampled = new float[capacity];
        var produced = _resampler.ResampleOut(_resampled, frames, capacity, 1);
        if (produced > 0) Samples?.Invoke(_resampled.AsSpan(0, produced));
    }

    /// <summary>
    /// Integer formats are scaled into [-1, 1); 24-bit takes its sign from the top byte, and 8-bit
    /// is unsigned, centred on 128.
    /// </summary>
    private static float ReadSample(ReadOnlySpan<byte> bytes, int offset, WaveFormat format) => format.BitsPerSample switch
    {
        32 when format.Encoding == WaveFormatEncoding.IeeeFloat || format.Encoding == WaveFormatEncoding.Extensible => MemoryMarshal.Read<float>(bytes[offset..]),
        32 => MemoryMarshal.Read<int>(bytes[offset..]) / 2147483648f,
        24 => (bytes[offset] | bytes[offset + 1] << 8 | (sbyte)bytes[offset + 2] << 16) / 8388608f,
        16 => MemoryMarshal.Read<short>(bytes[offset..]) / 32768f,
        _ => (bytes[offset] - 128) / 128f
    };

    private void OnStopped(object? sender, StoppedEventArgs e) => Stopped?.Invoke(e.Exception);

    public void Stop()
    {
        // Unsubscribing first keeps a stop raised during disposal from reaching Stopped.
        var capture = _capture; var device = _device;
        // The fields are cleared before disposal, so a second Stop call finds nothing to release.
        _capture = null; _device = null; _resampler = null;
        try
        {
            if (capture is not null) { capture.DataAvailable -= OnData; capture.RecordingStopped -= OnStopped; capture.Dispose(); }
        }
        finally { device?.Dispose(); }
    }

    public void Dispose() => Stop();
}
