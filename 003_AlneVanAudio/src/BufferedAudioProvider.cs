/*
 * Feeds NAudio mono float playback from a ring buffer. It outputs silence until enough headroom is
 * queued, trims the backlog when the ring nears full, fades in after priming or trimming, and
 * fades to zero on underrun. Each underrun also raises the headroom before playback resumes.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace AlneVan.Audio;

public sealed class BufferedAudioProvider(int rate, int capacityMs) : IWaveProvider
{
    public SampleRingBuffer Ring { get; } = new(rate * capacityMs / 1000);
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);
    public long Underruns => Interlocked.Read(ref _underruns);
    /// <summary>
    /// Initial headroom is the smaller of 20 ms and half the capacity, e.g. 960 samples at 48 kHz
    /// with 100 ms capacity; its cap of 50 ms is 2400 samples.
    /// </summary>
    private int _headroom = rate * Math.Min(20, capacityMs / 2) / 1000;
    private readonly int _maxHeadroom = rate * Math.Min(50, capacityMs / 2) / 1000;
    /// <summary>
    /// A 5 ms fade, which is 240 samples at 48 kHz.
    /// </summary>
    private readonly int _fadeLength = Math.Max(1, rate / 200);
    private bool _primed;
    private int _fade;
    private float _last;
    private float _fadeFrom;
    private long _underruns;

    public int Read(Span<byte> buffer)
    {
        var samples = MemoryMarshal.Cast<byte, float>(buffer);
        if (!_primed)
        {
            // Until primed, outputs silence until the ring holds both the headroom and a full
            // request.
            if (Ring.Count < Math.Max(_headroom, samples.Length)) { samples.Clear(); return buffer.Length; }
            _primed = true; _fade = 0; _fadeFrom = 0;
        }
        // Above 90% of capacity, keeps only the newest samples and fades from the last output
        // value to avoid a click.
        if (Ring.Count > rate * capacityMs * .9 / 1000)
        {
            Ring.TrimToLatest(Math.Max(_headroom, samples.Length));
            _fade = 0; _fadeFrom = _last;
        }
        var read = Ring.Read(samples);
        var faded = 0;
        // Linear ramp from _fadeFrom over _fadeLength samples; it may span several reads.
        while (faded < read && _fade < _fadeLength)
        {
            var amount = (_fade + 1f) / _fadeLength;
            samples[faded] = _fadeFrom + (samples[faded] - _fadeFrom) * amount; faded++; _fade++;
        }
        if (read < samples.Length)
        {
            Interlocked.Increment(ref _underruns);
            // Each underrun adds 10 ms of headroom up to the cap, e.g. 960 becomes 1440.
            _headroom = Math.Min(_maxHeadroom, _headroom + rate / 100);
            var fill = read > 0 ? samples[read - 1] : _last;
            // Ramps the gap from the last value to zero over the fade length, then requires
            // repriming.
            for (var i = read; i < samples.Length; i++) samples[i] = fill * Math.Max(0, 1f - (i - read + 1f) / _fadeLength);
            _primed = false;
        }
        _last = samples.Length == 0 ? 0 : samples[^1];
        // Always reports a full buffer so playback never ends.
        return buffer.Length;
    }
}
