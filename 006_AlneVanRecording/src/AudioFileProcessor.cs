/*
 * Reads an audio file, averages its channels to mono, resamples to 48 kHz when needed, and pushes
 * fixed-size blocks through a voice engine. The processed samples are written as 16-bit mono WAV
 * to a side file, which replaces the output only after the loop completes without cancellation.
 * The engine is initialized before the loop and, once the try block is entered, disposed in the
 * finally block. The side file is then deleted if it still exists. The engine's algorithmic
 * latency is trimmed from the front of the output, and the output length is held to the input's
 * duration.
 */
using AlneVan.Core;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AlneVan.Recording;

/// <summary>Renders an audio file through the voice engine without playing it to speakers.</summary>
public sealed class AudioFileProcessor
{
    /// <summary>Converts the input to a 48 kHz mono WAV, feeding the engine block by block.</summary>
    public Task ProcessAsync(string inputPath, string outputPath, IVoiceEngine engine, IProgress<double>? progress, CancellationToken token)
    {
        return Task.Run(async () =>
        {
            // Full paths are compared case-insensitively, so a relative path or a different letter
            // case that names the input file is rejected before anything is opened.
            if (Path.GetFullPath(inputPath).Equals(Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Choose a different output file.");

            // Rendering goes to this side file, so an existing output file stays untouched unless
            // the whole run succeeds.
            var partial = outputPath + ".partial";
            try
            {
                using var input = new AudioFileReader(inputPath);
                var source = ToMono(input);
                if (source.WaveFormat.SampleRate != 48000)
                {
                    source = new WdlResamplingSampleProvider(source, 48000);
                }

                await engine.InitializeAsync(48000, token).ConfigureAwait(false);
                using (var writer = new WaveFileWriter(partial, new WaveFormat(48000, 16, 1)))
                {
                    var block = new float[engine.BlockSize];
                    // Latency in milliseconds times 48 samples per millisecond gives the leading
                    // samples to drop; for example, 10.2 ms gives ceil(489.6) = 490.
                    var skip = (int)Math.Ceiling(engine.AlgorithmicLatencyMs * 48d);
                    // The target length comes from the input duration, so trimming the latency
                    // does not shorten the result.
                    var expected = (long)Math.Round(input.TotalTime.TotalSeconds * 48000);
                    var written = 0L;
                    var ended = false;
                    var reported = System.Diagnostics.Stopwatch.GetTimestamp();
                    while (written < expected)
                    {
                        token.ThrowIfCancellationRequested();
                        var read = ended ? 0 : source.Read(block);
                        // A short read marks the end of the source, and the rest of the block is
                        // zeroed. Every later block is pure silence, which drains the engine's
                        // delayed tail until expected samples are written.
                        if (read < block.Length) { Array.Clear(block, read, block.Length - read); ended = true; }
                        await engine.ProcessAsync(block, token).ConfigureAwait(false);
                        // The skip can span blocks: with 490 to skip and 256-sample blocks, the
                        // first block writes nothing, and the second drops 234 samples and writes
                        // 22.
                        var offset = Math.Min(skip, block.Length);
                        skip -= offset;
                        var count = (int)Math.Min(block.Length - offset, expected - written);
                        for (var index = offset; index < offset + count; index++)
                            writer.WriteSample(Math.Clamp(block[index], -1f, 1f));
                        written += count;
                        // Progress is throttled to one report per 100 ms, but the final block
                        // always reports.
                        if (written == expected || System.Diagnostics.Stopwatch.GetElapsedTime(reported).TotalMilliseconds >= 100)
                        {
                            progress?.Report(expected > 0 ? (double)written / expected : 1d);
                            reported = System.Diagnostics.Stopwatch.GetTimestamp();
                        }
                    }
                }
                // Checked after the writer is closed so a late cancellation never publishes the
                // file.
                token.ThrowIfCancellationRequested();
                File.Move(partial, outputPath, overwrite: true);
                progress?.Report(1);
            }
            finally
            {
                await engine.DisposeAsync().ConfigureAwait(false);
                if (File.Exists(partial)) File.Delete(partial);
            }
        }, token);
    }

    public static ISampleProvider ToMono(ISampleProvider source)
    {
        // Mono input passes through unchanged; anything else is wrapped for channel averaging.
        return source.WaveFormat.Channels == 1 ? source : new DownmixProvider(source);
    }

    private sealed class DownmixProvider : ISampleProvider
    {
        private ISampleProvider _source;
        private float[] _buffer;

        public DownmixProvider(ISampleProvider input)
        {
            _source = input;
            _buffer = new float[8192];
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_source.WaveFormat.SampleRate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(Span<float> buffer)
        {
            var channels = _source.WaveFormat.Channels;
            // The interleaved buffer grows to fit the requested frames of all channels and is kept for
            // later reads.
            if (_buffer.Length < buffer.Length * channels) _buffer = new float[buffer.Length * channels];
            // Integer division counts whole interleaved frames, so a trailing partial frame is
            // dropped.
            var frames = _source.Read(_buffer.AsSpan(0, buffer.Length * channels)) / channels;
            for (var frame = 0; frame < frames; frame++)
            {
                var value = 0f;
                for (var channel = 0; channel < channels; channel++) value += _buffer[(frame * channels) + channel];
                // The output is the plain average of the channels; for example, stereo 0.4 and
                // -0.2 gives 0.1.
                buffer[frame] = value / channels;
            }
            return frames;
        }
    }
}
