/*
 * Tests the audio pipeline in two parts: an AudioSession driven end to end through the fake
 * capture and output with a gain-only engine, and the overflow and trimming rules of
 * SampleRingBuffer. The session test pushes samples by hand and then polls the fake output with
 * WaitUntil, because the processed samples may be written after Push returns. Only after StopAsync
 * does it check the output values, the engine's disposal and the device and listener state.
 */
using AlneVan.Audio;
using AlneVan.Core;
using AlneVan.Recording;

namespace AlneVan.Tests;

public class AudioSessionTests
{
    /// <summary>Multiplies each block by the output gain it was last given.</summary>
    sealed class GainEngine : IVoiceEngine
    {
        /// <summary>
        /// The reference is written and read with Volatile so that Update on the test thread and
        /// ProcessAsync on the processing side see the latest settings.
        /// </summary>
        private VoiceSettings _settings = new();
        public bool Disposed { get; private set; }
        /// <summary>
        /// With 240 samples per block, the 480 samples pushed in the session test make two whole
        /// blocks.
        /// </summary>
        public int BlockSize => 240;
        public double AlgorithmicLatencyMs => 0;
        public string Name => "gain";
        public ValueTask InitializeAsync(int sampleRate, CancellationToken cancellationToken = default) => default;
        public void Update(VoiceSettings settings) => Volatile.Write(ref _settings, settings);
        public ValueTask ProcessAsync(Memory<float> samples, CancellationToken cancellationToken = default)
        {
            foreach (ref var sample in samples.Span) sample *= Volatile.Read(ref _settings).OutputGain;
            return default;
        }
        public ValueTask DisposeAsync() { Disposed = true; return default; }
    }

    internal static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 500 times 10 ms apart, about five seconds, then asserts once more so that a
        // timeout fails the test instead of returning quietly.
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task Session_processes_capture_to_output_applies_updates_and_disposes_the_engine_on_stop()
    {
        var capture = new FakeCapture(); var output = new FakeOutput(); var engine = new GainEngine();
        await using var session = new AudioSession(capture, output, new PreviewRecordingService(), new NullLog());

        await session.StartAsync(engine, new AppSettings());
        // The gain is set before any samples arrive, so every output sample must be 1 × 0.5; a
        // sample still at 1 would show that the update was not applied.
        session.Update(new VoiceSettings { OutputGain = .5f });
        capture.Push(Enumerable.Repeat(1f, 480).ToArray());
        await WaitUntil(() => output.Written.Length >= 480);
        await session.StopAsync();

        Assert.All(output.Written, sample => Assert.Equal(.5f, sample));
        Assert.True(engine.Disposed);
        // HasListeners being false shows that the session removed its handlers from the capture
        // events on stop.
        Assert.False(session.IsRunning || capture.Running || output.Running || capture.HasListeners);
    }

    [Fact]
    public void Ring_buffer_keeps_the_newest_samples_on_overflow()
    {
        // Capacity 4: writing 1,2,3 and then 4,5,6 drops 1 and 2, so the read returns 3,4,5,6.
        var ring = new SampleRingBuffer(4);
        ring.Write([1, 2, 3]);
        ring.Write([4, 5, 6]);
        var read = new float[8];
        Assert.Equal(4, ring.Read(read));
        Assert.Equal([3f, 4, 5, 6], read[..4]);
        // Into the now empty buffer, six samples drop 7 and 8, for 2 + 2 dropped in total;
        // trimming to the latest one removes 9, 10 and 11 and leaves 12.
        ring.Write([7, 8, 9, 10, 11, 12]);
        Assert.Equal(2 + 2, ring.DroppedSamples);
        Assert.Equal(3, ring.TrimToLatest(1));
        Assert.Equal(1, ring.Read(read));
        Assert.Equal(12f, read[0]);
    }
}
