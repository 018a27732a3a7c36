/*
 * Feeds caller-written samples through a BufferedAudioProvider ring into shared-mode WASAPI
 * playback, exposing the ring's fill, underruns and drops, and the device period as latency; Start
 * tears down any previous session first.
 */
using AlneVan.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AlneVan.Audio;

/// <summary>Plays produced audio to a chosen output device using WASAPI shared mode.
/// Reports the device's default period as output latency so routing delay can be shown.</summary>
public sealed class WasapiOutputService : IAudioOutputService
{
    private WasapiOut? _output;
    private MMDevice? _device;
    private BufferedAudioProvider? _provider;
    public event Action<Exception?>? Stopped;

    public int QueuedSamples => _provider?.Ring.Count ?? 0;
    public long Underruns => _provider?.Underruns ?? 0;
    public long DroppedSamples => _provider?.Ring.DroppedSamples ?? 0;
    public double DeviceLatencyMs { get; private set; }
    public bool IsVirtual { get; private set; }

    public bool IsOpen => _output is not null;

    public void Start(string deviceId, int sampleRate, int capacityMs)
    {
        // Releases any earlier session so a restart doesn't leak the old output and device.
        Stop();
        try
        {
            _device = AudioDevices.Open(deviceId, false);
            IsVirtual = AudioDevices.IsVirtualName(_device.FriendlyName);
            _provider = new BufferedAudioProvider(sampleRate, capacityMs);
            _output = new WasapiOut(_device, AudioClientShareMode.Shared, true, 10);
            _output.PlaybackStopped += OnStopped;
            _output.Init(_provider);
            _output.Play();
            using AudioClient ac = _device.AudioClient;
            // DefaultDevicePeriod is in 100-ns units, so 100000 gives 10 ms; smaller results are
            // raised to 10.
            DeviceLatencyMs = Math.Max(10, ac.DefaultDevicePeriod / 10000.0);
        }
        catch
        {
            // Frees whatever opened before the failure, then rethrows.
            Stop();
            throw;
        }
    }

    /// <summary>
    /// Before Start or after Stop the provider is null, so samples are discarded.
    /// </summary>
    public void Write(ReadOnlySpan<float> samples) => _provider?.Ring.Write(samples);

    private void OnStopped(object? sender, StoppedEventArgs e) => Stopped?.Invoke(e.Exception);

    public void Stop()
    {
        WasapiOut? o = _output;
        MMDevice? d = _device;
        _output = null;
        _device = null;
        _provider = null;
        try
        {
            // Unsubscribing before disposal keeps it from raising Stopped.
            if (o is not null) { o.PlaybackStopped -= OnStopped; o.Dispose(); }
        }
        finally
        {
            // Runs even if disposing the output throws.
            d?.Dispose();
        }
    }

    public void Dispose() => Stop();
}
