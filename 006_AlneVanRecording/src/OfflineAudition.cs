/*
 * Validates a 48 kHz mono WAV stream of 1 to 1,440,000 frames and reads it fully into memory. It
 * runs the samples through a newly created voice engine and returns a stopped in-memory preview of
 * the result. Engines with the offline interface process the whole buffer at once; others are fed
 * block by block, and their latency is trimmed. Once created, the input stream and the engine are
 * disposed, and the sample buffer is zeroed, on every exit path.
 */
using AlneVan.Core;
using NAudio.Wave;

namespace AlneVan.Recording;

/// <summary>Renders a bounded audition without Windows audio devices or input events.</summary>
public static class OfflineAudition
{
    public static Task<PreviewRecordingService> RenderAsync(
        Stream wave, IVoiceEngineFactory factory, AppSettings settings, VoiceProfile? voice, CancellationToken token) =>
        Task.Run(async () =>
        {
            using (wave)
            using (var reader = new WaveFileReader(wave))
            {
                if (reader.WaveFormat.SampleRate != 48000 || reader.WaveFormat.Channels != 1)
                    throw new InvalidDataException("Audition requires 48 kHz mono audio.");
                // Frames are bytes divided by block align; checked throws if the count exceeds
                // int.
                var frames = checked((int)(reader.Length / reader.WaveFormat.BlockAlign));
                // 1,440,000 frames is 30 seconds at 48,000 samples per second.
                if (frames is < 1 or > 1_440_000)
                    throw new InvalidDataException("Audition requires a sample of up to 30 seconds.");

                var samples = new float[frames];
                try
                {
                    var provider = reader.ToSampleProvider();
                    for (var offset = 0; offset < samples.Length;)
                    {
                        // A single Read may return fewer samples than requested, so the loop
                        // continues until the buffer is full. An early zero means the stream ended
                        // short of its declared length.
                        var read = provider.Read(samples.AsSpan(offset));
                        if (read == 0) throw new EndOfStreamException("Incomplete audition input.");
                        offset += read;
                    }

                    token.ThrowIfCancellationRequested();
                    var engine = factory.Create(settings, voice);
                    try
                    {
                        await engine.InitializeAsync(48000, token).ConfigureAwait(false);
                        // Current voice settings are applied after initialization and before any
                        // audio is processed.
                        engine.Update(settings.Voice);
                        if (engine is IOfflineVoiceEngine offline)
                            await offline.ProcessOfflineAsync(samples, token).ConfigureAwait(false);
                        else
                            await RenderBlocksAsync(engine, samples, 48000, token).ConfigureAwait(false);

                        token.ThrowIfCancellationRequested();
                        // The 30-second capacity matches the input limit, so Write stores every
                        // processed sample.
                        var output = new PreviewRecordingService(30);
                        output.Start(48000);
                        output.Write(samples);
                        // Stopping makes HasPreview true so the caller can open the result.
                        await output.StopAsync().ConfigureAwait(false);
                        return output;
                    }
                    finally { await engine.DisposeAsync().ConfigureAwait(false); }
                }
                finally { Array.Clear(samples); }
            }
        });

    private static async Task RenderBlocksAsync(IVoiceEngine engine, float[] samples, int sampleRate, CancellationToken token)
    {
        // The bounded model-side lookahead must be rendered, but not written as an
        // unexplained leading silence to an audition/export WAV.
        var delay = (int)Math.Round(engine.AlgorithmicLatencyMs * sampleRate / 1000d);
        var block = engine.BlockSize;
        // Samples plus delay are rounded up to whole blocks; for example, 1000 samples, delay 100
        // and block 256 give 1355 / 256 * 256 = 1280.
        var padded = new float[checked(samples.Length + delay + block - 1) / block * block];
        try
        {
            samples.CopyTo(padded, 0);
            for (var offset = 0; offset < padded.Length; offset += block)
            {
                token.ThrowIfCancellationRequested();
                // The engine's output is read back from padded below.
                await engine.ProcessAsync(padded.AsMemory(offset, block), token).ConfigureAwait(false);
            }

            // Shifting by delay aligns the processed output with the original samples and
            // overwrites the input in place.
            padded.AsSpan(delay, samples.Length).CopyTo(samples);
        }
        finally { Array.Clear(padded); }
    }
}
