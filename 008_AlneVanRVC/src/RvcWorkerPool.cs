/*
 * Serialises access to one worker process behind a one-slot semaphore. AcquireAsync takes it and
 * the returned Lease gives it back on disposal, so only one caller uses the worker at a time. A
 * worker is reused when a key matches, built from the Python executable's identity, the RVC root,
 * runtime, precision and sample rate; the voice itself is switched with an activate command.
 * Releasing a lease resets the worker. Disposal waits for the gate, so a live lease is released
 * first.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AlneVan.Core;

namespace AlneVan.RVC;

/// <summary>Owns at most one RVC worker process and reuses it across Start/Stop when the Python
/// environment, runtime, precision and sample rate are unchanged.</summary>
public sealed class RvcWorkerPool : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1);
    private WorkerClient? _worker;
    private string? _key;
    /// <summary>
    /// Last load or activate reply, handed to each lease, which the engine reads for block size,
    /// overlap and cache details.
    /// </summary>
    private JsonElement _response;
    private bool _disposed;

    /// <summary>True while a reusable RVC worker process is alive.</summary>
    public bool HasLoadedVoice => _worker?.IsAlive == true;

    public sealed class Lease : IAsyncDisposable
    {
        private readonly RvcWorkerPool _owner;
        /// <summary>
        /// Set to 1 on first disposal so a lease disposed twice returns the gate only once.
        /// </summary>
        private int _released;
        public Lease(RvcWorkerPool owner, WorkerClient worker, JsonElement response, bool reused)
        {
            _owner = owner; Worker = worker; Response = response; Reused = reused;
        }
        public WorkerClient Worker { get; }
        public JsonElement Response { get; }
        public bool Reused { get; }
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                await _owner.ReleaseAsync();
            }
        }
    }

    public async Task<Lease> AcquireAsync(AppSettings config, VoiceProfile profile, int sampleRate,
        VoiceSettings settings, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // An index without a current cache is prepared before the worker is leased.
            var indexPath = profile.IndexPath;
            // Preparation runs under the gate, so concurrent acquirers do not prepare the same
            // index together.
            if (indexPath is not null && !VoiceModelService.HasCurrentIndexCache(indexPath))
            {
                await VoiceModelService.PrepareIndexAsync(config, indexPath, token);
            }
            // The model paths are not part of the key, so switching voices keeps the running
            // process and only sends activate.
            var key = JsonSerializer.Serialize(new
            {
                python = FileIdentity(config.PythonPath),
                rvcRoot = Path.GetFullPath(config.RvcRoot),
                runtime = config.RuntimePreference,
                half = config.HalfPrecision,
                sampleRate
            });
            object Command(string command) => new { command, profile.ModelPath, profile.IndexPath,
                sha256 = profile.Sha256, quality = config.AiQuality.ToString(),
                runtime = config.RuntimePreference, half = config.HalfPrecision, sampleRate, settings };
            // InvalidDataException is rethrown to the outer handler, which unloads and fails;
            // other activation errors unload and fall through to a fresh start unless the token
            // was cancelled.
            if (_key == key && _worker?.IsAlive == true)
            {
                try
                {
                    _response = await _worker.ActivateAsync(Command("activate"), token);
                    return new Lease(this, _worker, _response, _response.GetProperty("voiceReused").GetBoolean());
                }
                catch (InvalidDataException)
                {
                    throw;
                }
                catch
                {
                    await UnloadAsync();
                    token.ThrowIfCancellationRequested();
                }
            }
            await UnloadAsync();
            _worker = new WorkerClient();
            _response = await _worker.StartAsync(config.PythonPath, config.RvcRoot, Command("load"), token);
            _key = key;
            return new Lease(this, _worker, _response, false);
        }
        catch
        {
            // Every failure, including cancellation, unloads the worker and returns the gate, so a
            // failed acquire never leaves it held.
            try { await UnloadAsync(); } finally { _gate.Release(); }
            throw;
        }
    }

    private async Task UnloadAsync()
    {
        // Fields are cleared before awaiting disposal, so the pool never keeps a worker that is
        // being shut down.
        var worker = _worker;
        _worker = null;
        _key = null;
        if (worker is not null)
        {
            await worker.DisposeAsync();
        }
    }

    /// <summary>Leaves the process alive but resets its state. The pool gate remains owned while the
    /// engine processes PCM blocks and is released here.</summary>
    private async ValueTask ReleaseAsync()
    {
        try
        {
            if (_worker is not null)
            {
                // A worker that cannot reset is unloaded, so the next acquire starts a new
                // process.
                try { await _worker.ResetAsync(CancellationToken.None); }
                catch { await UnloadAsync(); }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waiting on the gate makes disposal wait for any live lease; a second call returns
        // without unloading again.
        await _gate.WaitAsync();
        try
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            await UnloadAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A null path yields an empty string; otherwise length and last-write ticks change the key
    /// when the file is replaced, forcing a restart.
    /// </summary>
    internal static object FileIdentity(string? path) => path is null ? "" :
        new { path = Path.GetFullPath(path), length = new FileInfo(path).Length,
              modified = File.GetLastWriteTimeUtc(path).Ticks };
}
