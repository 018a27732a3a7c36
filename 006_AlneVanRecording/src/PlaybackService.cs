/*
 * Plays a file path or a WAV stream through a shared-mode WASAPI output on a physical device, with
 * volume and seek controls. Each Play first disposes the previous output, reader, stream and
 * device. It then builds a new chain of reader, volume provider and output. If setup fails,
 * Dispose clears every field before the exception is rethrown. A stream passed to Play is owned
 * and disposed along with the rest.
 */
using System.Runtime.InteropServices;
using AlneVan.Audio;
using AlneVan.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AlneVan.Recording;

/// <summary>Plays a local WAV file through the selected output device.</summary>
public sealed class PlaybackService : IDisposable
{
    private WaveStream? _reader;
    private Stream? _ownedSource;
    private VolumeSampleProvider? _volumeProvider;
    private WasapiOut? _output;
    private MMDevice? _device;
    /// <summary>
    /// Volume persists across loads and is applied to each new volume provider.
    /// </summary>
    private float _volume = 0.8f;

    public TimeSpan Duration => _reader?.TotalTime ?? TimeSpan.Zero;
    /// <summary>
    /// Seeks are clamped to the range 0 to Duration; without a loaded reader they are ignored.
    /// </summary>
    public TimeSpan Position { get => _reader?.CurrentTime ?? TimeSpan.Zero; set { if (_reader is not null) _reader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(value.TotalSeconds, 0d, Duration.TotalSeconds)); } }
    public float Volume { get => _volume; set { _volume = Math.Clamp(value, 0f, 1f); if (_volumeProvider is not null) _volumeProvider.Volume = _volume; } }
    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;
    public bool IsLoaded => _reader is not null;

    public void Play(string path, string deviceId)
    {
        Dispose();
        Start(new AudioFileReader(path), deviceId);
    }

    public void Play(Stream wave, string deviceId)
    {
        Dispose();
        _ownedSource = wave;
        // On any failure, the passed stream is disposed before the exception is rethrown.
        try { Start(new WaveFileReader(wave), deviceId); }
        catch { wave.Dispose(); throw; }
    }

    private void Start(WaveStream reader, string deviceId)
    {
        _reader = reader;
        try
        {
            _device = OpenPreviewDevice(deviceId);
            _volumeProvider = new(reader.ToSampleProvider()) { Volume = _volume };
            // Event-driven shared mode with a 30 ms latency.
            _output = new(_device, AudioClientShareMode.Shared, useEventSync: true, 30);
            _output.Init(_volumeProvider.ToWaveProvider());
            _output.Play();
        }
        catch { Dispose(); throw; }
    }

    /// <summary>Opens the selected physical preview device, otherwise the default
    /// device when it is physical, otherwise the first physical device.</summary>
    private static MMDevice OpenPreviewDevice(string preferred)
    {
        var physical = AudioDevices.Enumerate().Where(device => !device.IsVirtual).ToArray();
        // The preferred id is honoured only if it names a non-virtual device.
        if (physical.Any(device => device.Id == preferred))
            return AudioDevices.Open(preferred);

        try
        {
            var defaultDevice = AudioDevices.Open();
            if (!AudioDevices.IsVirtualName(defaultDevice.FriendlyName))
                return defaultDevice;

            defaultDevice.Dispose();
        }
        catch (COMException) when (physical.Length > 0) { }

        if (physical.Length > 0) return AudioDevices.Open(physical[0].Id);
        throw new InvalidOperationException("Choose a physical playback device for preview.");
    }

    public void Resume()
    {
        // When playback has reached the end, the position is rewound so Resume starts again from
        // the beginning.
        if (_reader is not null && _reader.CurrentTime >= _reader.TotalTime)
            _reader.Position = 0;
        _output?.Play();
    }
    public void Pause() => _output?.Pause();

    public void Dispose()
    {
        // The finally block clears and disposes the other fields even if disposing the output
        // throws.
        try { _output?.Dispose(); }
        finally
        {
            _output = null;
            _reader?.Dispose();
            _reader = null;
            _volumeProvider = null;
            _ownedSource?.Dispose();
            _ownedSource = null;
            _device?.Dispose();
            _device = null;
        }
    }
}
