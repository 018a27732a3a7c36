/*
 * Records up to a fixed number of seconds of float samples into a preallocated 16-bit mono WAV
 * byte array. It also keeps a running sum of squares for RMS and per-10 ms peak buckets for a
 * waveform display. Start sizes the buffers and arms recording; Write appends samples until
 * capacity, where recording stops itself. StopAsync waits for a Write in progress, and OpenRead
 * then fills the 44-byte header and exposes the data as a read-only stream over the same array.
 * The _writing flag tells other threads whether a Write is in progress, and HasPreview requires it
 * to be clear.
 */
using AlneVan.Core;

namespace AlneVan.Recording;

/// <summary>Bounded in-memory sample for immediate monitoring without unexpected files on disk.</summary>
public sealed class PreviewRecordingService : IRecordingService, IAsyncDisposable
{
    private readonly int _maximumSeconds;
    private byte[] _wave;
    private float[] _peaks;
    private int _sampleRate;
    private int _samples;
    /// <summary>
    /// Set to 1 while Write runs, so StopAsync and HasPreview can wait for or exclude a Write in
    /// progress.
    /// </summary>
    private int _writing;
    private double _energy;
    private volatile bool _recording;

    /// <summary>
    /// The default 48 kHz rate keeps Duration and Rms defined before Start.
    /// </summary>
    public PreviewRecordingService(int maximumSeconds = 30) { _maximumSeconds = maximumSeconds; _wave = Array.Empty<byte>(); _peaks = Array.Empty<float>(); _sampleRate = 48_000; }
    public bool IsRecording => _recording;
    public bool HasPreview => !_recording && Volatile.Read(ref _writing) == 0 && Volatile.Read(ref _samples) > 0;
    public TimeSpan Duration => TimeSpan.FromSeconds(Volatile.Read(ref _samples) / (double)_sampleRate);
    public double Rms => Math.Sqrt(Volatile.Read(ref _energy) / Math.Max(1, Volatile.Read(ref _samples)));
    public long DroppedSamples => 0;

    public void Start(int sampleRate)
    {
        if (_recording || Volatile.Read(ref _writing) != 0) throw new InvalidOperationException("Stop the current preview first.");
        // Both the rate and the configured length are range-checked here, so an out-of-range
        // constructor argument surfaces on Start.
        if (sampleRate is < 8_000 or > 192_000 || _maximumSeconds is < 1 or > 60) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        // The header takes 44 bytes, plus two bytes per sample; 48,000 Hz for 30 seconds gives
        // 2,880,044 bytes.
        var waveLength = checked(44 + (sampleRate * _maximumSeconds * sizeof(short)));
        Array.Clear(_wave);
        // There are 100 peak buckets per second, one per 10 ms.
        if (_peaks.Length != _maximumSeconds * 100) _peaks = new float[_maximumSeconds * 100]; else Array.Clear(_peaks);
        if (_wave.Length != waveLength) _wave = new byte[waveLength];
        _sampleRate = sampleRate;
        _samples = 0;
        _energy = 0;
        _recording = true;
    }

    public void Write(ReadOnlySpan<float> samples)
    {
        if (!_recording) return;
        Interlocked.Exchange(ref _writing, 1);
        try
        {
            // This re-check runs after the flag is raised. A StopAsync that cleared _recording
            // before the flag was set has already returned, so this Write must not proceed.
            if (!_recording) return;
            var start = _samples;
            var capacity = (_wave.Length - 44) / sizeof(short);
            // Writes past capacity are silently truncated.
            var count = Math.Min(samples.Length, capacity - start);
            var data = _wave.AsSpan(44 + start * sizeof(short), count * sizeof(short));
            var energy = _energy;
            for (var index = 0; index < count; index++)
            {
                // Non-finite values become 0. The upper clamp at 32767/32768 keeps value * 32768
                // within short, so 1.0 is stored as 32767.
                var value = float.IsFinite(samples[index]) ? Math.Clamp(samples[index], -1f, 32767f / 32768f) : 0f;
                energy += (double)value * value;
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(data.Slice(index * 2, 2), (short)(value * 32768));
                // Each bucket covers rate / 100 samples, which is 480 at 48 kHz.
                var bucket = (start + index) / (_sampleRate / 100);
                if (bucket < _peaks.Length) _peaks[bucket] = Math.Max(_peaks[bucket], Math.Abs(value));
            }
            Volatile.Write(ref _energy, energy);
            Volatile.Write(ref _samples, start + count);
            // Filling the buffer ends recording, and later Writes return immediately.
            if (start + count == capacity) _recording = false;
        }
        finally { Volatile.Write(ref _writing, 0); }
    }

    public async Task StopAsync()
    {
        _recording = false;
        // A spin-wait on a pool thread covers a Write that was already past its checks.
        if (Volatile.Read(ref _writing) != 0) await Task.Run(() => SpinWait.SpinUntil(() => Volatile.Read(ref _writing) == 0));
    }

    public Stream OpenRead()
    {
        if (!HasPreview) throw new InvalidOperationException("Stop recording before previewing.");
        var dataBytes = Volatile.Read(ref _samples) * sizeof(short);
        var header = _wave.AsSpan(0, 44);
        "RIFF"u8.CopyTo(header);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[4..], 36 + dataBytes);
        "WAVEfmt "u8.CopyTo(header[8..]);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[16..], 16);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(header[20..], 1);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(header[22..], 1);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[24..], _sampleRate);
        // Byte rate is rate times two bytes per mono sample, 96,000 at 48 kHz.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[28..], _sampleRate * sizeof(short));
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(header[32..], sizeof(short));
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(header[34..], 16);
        "data"u8.CopyTo(header[36..]);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[40..], dataBytes);
        // The stream covers the header and the written samples of the same array without copying.
        return new MemoryStream(_wave, 0, 44 + dataBytes, writable: false);
    }

    public void CopyWaveform(Span<float> peaks)
    {
        peaks.Clear();
        var source = _peaks;
        // Buckets in use are ceil(samples / bucket size); 1000 samples at 48 kHz give (1000 + 479)
        // / 480 = 3.
        var count = Math.Min(source.Length, (Volatile.Read(ref _samples) + _sampleRate / 100 - 1) / (_sampleRate / 100));
        if (count == 0 || peaks.Length == 0) return;
        for (var display = 0; display < peaks.Length; display++)
        {
            // Display bins map onto proportional bucket ranges. When the display is wider than the
            // bucket count, some ranges are empty and stay 0; with 3 buckets and 6 bins, bins 0, 2
            // and 4 are zero.
            var source0 = display * count / peaks.Length;
            var source1 = (display + 1) * count / peaks.Length;
            var value = 0f;
            for (var candidate = source0; candidate < source1; candidate++) value = Math.Max(value, source[candidate]);
            peaks[display] = value;
        }
    }

    public async Task ClearAsync()
    {
        await StopAsync();
        Array.Clear(_wave);
        Array.Clear(_peaks);
        // Buffers are zeroed before they are released, and the next Start reallocates them.
        _wave = Array.Empty<byte>(); _peaks = Array.Empty<float>();
        Volatile.Write(ref _energy, 0); Volatile.Write(ref _samples, 0);
    }
    public async ValueTask DisposeAsync() => await ClearAsync();
}
