namespace AlneVan.Audio;

/// <summary>
/// Fixed-size float ring shared by one writer thread and one reader thread. When full, a write
/// overwrites the oldest samples and counts them in DroppedSamples.
/// </summary>
public sealed class SampleRingBuffer(int capacitySamples)
{
    private readonly float[] _buffer = new float[Math.Max(1, capacitySamples)];
    private readonly object _gate = new();
    private int _read, _count;
    private long _dropped;

    public int Count { get { lock (_gate) return _count; } }
    public long DroppedSamples => Interlocked.Read(ref _dropped);

    public void Write(ReadOnlySpan<float> samples)
    {
        lock (_gate)
        {
            // Only the newest capacity's worth of a longer write can be kept.
            if (samples.Length > _buffer.Length) { Interlocked.Add(ref _dropped, samples.Length - _buffer.Length); samples = samples[^_buffer.Length..]; }
            var overflow = _count + samples.Length - _buffer.Length;
            if (overflow > 0) { Drop(overflow); Interlocked.Add(ref _dropped, overflow); }
            var write = (_read + _count) % _buffer.Length;
            var first = Math.Min(samples.Length, _buffer.Length - write);
            samples[..first].CopyTo(_buffer.AsSpan(write));
            samples[first..].CopyTo(_buffer);
            _count += samples.Length;
        }
    }

    public int Read(Span<float> destination)
    {
        lock (_gate)
        {
            var count = Math.Min(destination.Length, _count);
            var first = Math.Min(count, _buffer.Length - _read);
            _buffer.AsSpan(_read, first).CopyTo(destination);
            _buffer.AsSpan(0, count - first).CopyTo(destination[first..]);
            Drop(count);
            return count;
        }
    }

    /// <summary>Discards all but the newest <paramref name="keep"/> samples and returns how many were discarded.</summary>
    public int TrimToLatest(int keep)
    {
        lock (_gate)
        {
            var drop = Math.Max(0, _count - Math.Max(0, keep));
            Drop(drop);
            return drop;
        }
    }

    private void Drop(int samples) { _read = (_read + samples) % _buffer.Length; _count -= samples; }
}
