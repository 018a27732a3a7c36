/*
 * Builds voice engines by mode, with AI engines, preparation and disposal all sharing one worker
 * pool, so pool leases outlive any single engine.
 */
using AlneVan.Audio;
using AlneVan.Core;
using AlneVan.DSP;
using AlneVan.RVC;

namespace AlneVan.UI;

public sealed class VoiceEngineFactory : IVoiceEngineFactory, IVoicePreparation, IAsyncDisposable
{
    private readonly RvcWorkerPool _pool = new();
    public IVoiceEngine Create(AppSettings settings, VoiceProfile profile)
    {
        // Any mode other than AI gets the basic effects engine.
        IVoiceEngine engine = settings.Mode == VoiceMode.AI
            ? new RvcVoiceEngine(settings, profile, _pool)
            : new BasicVoiceEngine(true);
        // Each new engine starts with the current voice settings already applied.
        engine.Update(settings.Voice);
        return engine;
    }
    public ValueTask DisposeAsync() => _pool.DisposeAsync();
    public async Task PrepareAsync(AppSettings settings, VoiceProfile profile, CancellationToken token)
    {
        // Acquires a pool lease at 48,000 Hz and disposes it at once; only the acquisition itself
        // matters here.
        await using (await _pool.AcquireAsync(settings, profile, 48_000, settings.Voice, token)) return;
    }
}
