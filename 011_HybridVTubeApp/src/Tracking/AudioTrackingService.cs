using System.Runtime.InteropServices;
using AlneVan.Core;
using HybridVTube.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace HybridVTube.Tracking;

/// <summary>
/// Captures a Windows microphone (WASAPI, shared mode) and turns each block into a voice level on
/// the 0–1000 scale and a speaking flag, both by AudioSettings.
/// </summary>
public sealed class AudioTrackingService(AudioSettings settings) : IAudioTrackingService
{
    readonly object _gate = new();
    WasapiCapture? _capture;
    double _level;
    bool _speaking;
    DateTimeOffset? _aboveSince, _belowSince;
    DateTimeOffset _speakingSince;
    public AudioFrame Latest { get; private set; } = new(0, false, false, DateTimeOffset.UtcNow);
    public bool Muted { get; set; }
    public bool IsCapturing { get; private set; }

    public IReadOnlyList<AudioDevice> GetDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<AudioDevice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            using (device) devices.Add(new AudioDevice(device.ID, device.FriendlyName));
        return devices;
    }

    public async Task StartAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        await StopAsync();
        using var enumerator = new MMDeviceEnumerator();
        var capture = new WasapiCapture(enumerator.GetDevice(deviceId), true, 20);
        capture.DataAvailable += (_, e) => OnData(capture.WaveFormat, e);
        capture.RecordingStopped += (_, _) => { IsCapturing = false; Latest = Latest with { Available = false }; };
        capture.StartRecording();
        _capture = capture;
        IsCapturing = true;
    }

    public Task StopAsync()
    {
        var capture = _capture;
        _capture = null;
        if (capture is not null) { capture.StopRecording(); capture.Dispose(); }
        IsCapturing = false;
        lock (_gate) { _level = 0; _speaking = false; _aboveSince = _belowSince = null; }
        Latest = new(0, false, false, DateTimeOffset.UtcNow);
        return Task.CompletedTask;
    }

    void OnData(WaveFormat format, WaveInEventArgs e)
    {
        var count = e.BytesRecorded / (format.BitsPerSample / 8);
        var samples = new float[count];
        for (var i = 0; i < count; i++)
        {
            var offset = i * (format.BitsPerSample / 8);
            samples[i] = format.BitsPerSample == 32 ? MemoryMarshal.Read<float>(e.Buffer.AsSpan(offset)) : MemoryMarshal.Read<short>(e.Buffer.AsSpan(offset)) / 32768f;
        }
        Accept(samples, format.SampleRate * format.Channels, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// One block of samples: its RMS below NoiseGate counts as silence, else times Sensitivity on
    /// the 0–1000 scale, smoothed over SmoothingMs. Speaking starts once the level has stayed at or
    /// above SpeakThreshold for AttackMs, and stops once it has stayed below the lower of
    /// SpeakThreshold and SilenceThreshold for ReleaseMs and speaking has lasted MinimumSpeakingMs;
    /// in between the state holds. Muted gives silence.
    /// </summary>
    internal void Accept(ReadOnlySpan<float> samples, int samplesPerSecond, DateTimeOffset now)
    {
        if (samples.Length == 0) return;
        double sum = 0;
        foreach (var s in samples) sum += s * s;
        var rms = Math.Sqrt(sum / samples.Length);
        var raw = Muted || rms < settings.NoiseGate ? 0 : Math.Clamp(rms * settings.Sensitivity * 1000, 0, 1000);
        var blockMs = samples.Length * 1000.0 / samplesPerSecond;
        lock (_gate)
        {
            _level += (raw - _level) * (1 - Math.Exp(-blockMs / Math.Max(1, settings.SmoothingMs)));
            if (!_speaking)
            {
                _aboveSince = _level >= settings.SpeakThreshold ? _aboveSince ?? now : null;
                if (_aboveSince is { } since && (now - since).TotalMilliseconds >= settings.AttackMs) { _speaking = true; _speakingSince = now; _belowSince = null; }
            }
            else
            {
                _belowSince = _level < Math.Min(settings.SpeakThreshold, settings.SilenceThreshold) ? _belowSince ?? now : null;
                if (_belowSince is { } since && (now - since).TotalMilliseconds >= settings.ReleaseMs && (now - _speakingSince).TotalMilliseconds >= settings.MinimumSpeakingMs) { _speaking = false; _aboveSince = null; }
            }
            Latest = new(_level, _speaking && !Muted, true, now);
        }
    }

    public void Dispose() => _ = StopAsync();
}
