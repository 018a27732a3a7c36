/*
 * Runs a chain around a leased worker process. Each block goes through the input processor, then
 * is sent to the worker as raw float bytes for conversion unless bypassed, then goes through a
 * basic engine for the post controls. InitializeAsync must run before ProcessAsync or
 * ProcessOfflineAsync, because the worker lease, block size and PCM buffer all come from the
 * pool's response. Update swaps settings with a volatile write. Disposal returns the lease first
 * and disposes the pool only when this engine created it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using AlneVan.Core;
using AlneVan.DSP;

namespace AlneVan.RVC;

/// <summary>The out-of-process RVC voice engine with the same processing order as the native engine:
/// Denoise → HPF → Gate → Compression/Limiter → RVC conversion → Gain → Reverb. RVC replaces only
/// the dry voice conversion stage; the remaining controls keep their native DSP meaning.</summary>
public sealed class RvcVoiceEngine : IVoiceEngine, IOfflineVoiceEngine, IInferenceMetrics
{
    private AppSettings _configuration;
    private VoiceProfile _profile;
    private RvcWorkerPool? _sharedPool;
    private readonly RvcWorkerPool _pool;
    /// <summary>
    /// _lease holds the pool gate from InitializeAsync until DisposeAsync; Worker dereferences it
    /// without a check, so processing before initialization throws.
    /// </summary>
    private RvcWorkerPool.Lease? _lease;
    private readonly VoiceInputProcessor _pre = new();
    private readonly BasicVoiceEngine _post = new(useSpectral: false);

    private VoiceSettings _settings;
    /// <summary>
    /// Reusable byte view of one block, sized BlockSize * 4 because each float sample is four
    /// bytes.
    /// </summary>
    private byte[] _pcm = Array.Empty<byte>();
    private WorkerClient Worker => _lease!.Worker;
    private double _overlapMs;
    /// <summary>
    /// Holds the previous block's bypass state, so the worker is reset once when conversion
    /// resumes.
    /// </summary>
    private bool _wasBypassed;

    public int BlockSize { get; private set; }
    /// <summary>
    /// Before initialization _overlapMs is zero, so only the input processor's latency is counted.
    /// </summary>
    public double AlgorithmicLatencyMs => _overlapMs + _pre.LatencyMs;
    public string Name => "RVC · " + DeviceDescription;
    public string DeviceDescription { get; private set; }

    /// <summary>
    /// Reports 0 while bypassed or before a lease exists, so the timing of the last converted block
    /// is not shown while bypassed.
    /// </summary>
    public double LastInferenceMs =>
        Volatile.Read(ref _settings).Bypass ? 0 : _lease?.Worker.LastInferenceMs ?? 0;

    public bool ReusedWorker => _lease?.Reused == true;

    /// <summary>
    /// This value and SharedComponentsReused come from the pool's last load or activate response; a
    /// missing property or no lease gives 0 or false.
    /// </summary>
    public int CachedVoices =>
        _lease?.Response.TryGetProperty("cachedVoices", out var value) == true ? value.GetInt32() : 0;

    public bool SharedComponentsReused =>
        _lease?.Response.TryGetProperty("sharedReused", out var value) == true && value.GetBoolean();

    public RvcVoiceEngine(AppSettings configuration, VoiceProfile profile, RvcWorkerPool? pool = null)
    {
        _configuration = configuration;
        _profile = profile;
        _sharedPool = pool;
        _pool = _sharedPool ?? new RvcWorkerPool();
        _settings = _configuration.Voice;
        // Provisional block sizes by quality tier; InitializeAsync overwrites BlockSize with the
        // value the worker reports.
        BlockSize = _configuration.AiQuality switch
        {
            AiQuality.Fast => 5760,
            AiQuality.Quality => 9600,
            _ => 7680
        };
        DeviceDescription = "Not loaded";
    }

    public async ValueTask InitializeAsync(int sampleRate, CancellationToken cancellationToken = default)
    {
        if (!_profile.CanUse || _profile.ModelPath is null)
        {
            throw new InvalidOperationException(
                    "Model Not Installed or incompatible. Import and validate a licensed RVC checkpoint first.");
        }
        // Acquiring takes the pool's gate, which stays held until the lease is disposed, so a
        // second engine on the same pool waits here.
        _lease = await _pool.AcquireAsync(_configuration, _profile, sampleRate, _settings,
            cancellationToken);
        var response = _lease.Response;
        BlockSize = response.GetProperty("blockSize").GetInt32();
        _overlapMs = response.GetProperty("overlapMs").GetDouble();
        DeviceDescription = response.GetProperty("device").GetString() ?? "CPU";
        _pcm = new byte[BlockSize * 4];
        await _post.InitializeAsync(sampleRate, cancellationToken);
    }

    public void Update(VoiceSettings settings) => Volatile.Write(ref _settings, settings);

    public async ValueTask ProcessAsync(Memory<float> samples, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // One snapshot per block, so a concurrent Update cannot change settings halfway through
        // the chain.
        var settings = Volatile.Read(ref _settings);
        _pre.Process(samples.Span, settings);
        if (!settings.Bypass)
        {
            if (_wasBypassed)
            {
                await Worker.ResetAsync(cancellationToken);
            }
            // The block must be exactly BlockSize samples: a longer one overflows _pcm on this
            // copy, and a shorter one cannot receive the full converted block below.
            MemoryMarshal.AsBytes(samples.Span).CopyTo(_pcm);
            await Worker.ProcessAsync(_pcm, settings, CancellationToken.None);
            // Prevent worker PCM from crossing shared-buffer reclamation if the caller stopped waiting.
            cancellationToken.ThrowIfCancellationRequested();
            MemoryMarshal.Cast<byte, float>(_pcm).CopyTo(samples.Span);
        }
        _wasBypassed = settings.Bypass;
        // Pitch, timbre, input gain, gate and noise reduction are neutralised so they are not
        // applied a second time after the input processor and the worker.
        _post.Update(settings with
        {
            Pitch = 0,
            Timbre = 0,
            InputGain = 1,
            NoiseGate = false,
            NoiseReduction = false
        });
        await _post.ProcessAsync(samples, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (_lease is not null)
        {
            await _lease.DisposeAsync();
            _lease = null;
        }
        // Only a self-owned pool closes the shared worker; a shared pool lives with the app.
        if (_sharedPool is null)
        {
            await _pool.DisposeAsync();
        }
        // Zeroes the last converted block so it does not stay in the buffer.
        Array.Clear(_pcm);
        _pre.Dispose();
        await _post.DisposeAsync();
    }

    public async ValueTask ProcessOfflineAsync(Memory<float> samples, CancellationToken cancellationToken)
    {
        // Accepts 1 to 1,440,000 samples; the whole clip goes to the worker in one call rather
        // than in blocks.
        if (samples.Length < 1 || samples.Length > 1_440_000)
        {
            throw new ArgumentOutOfRangeException(nameof(samples));
        }
        var settings = Volatile.Read(ref _settings);
        // Input processor latency converted at 48 samples per millisecond, e.g. 10 ms gives 480;
        // the clip is padded with that many zeros so the delayed tail is still produced.
        var latency = (int)Math.Round(_pre.LatencyMs * 48.0);
        var padded = new float[samples.Length + latency];
        samples.CopyTo(padded.AsMemory());
        var pcm = new byte[samples.Length * 4];
        try
        {
            _pre.Process(padded, settings);
            // Skipping the first latency samples realigns the delayed output with the input, e.g.
            // with 480 padding, sample 480 of padded becomes sample 0.
            padded.AsSpan(latency, samples.Length).CopyTo(samples.Span);
            if (!settings.Bypass)
            {
                MemoryMarshal.AsBytes(samples.Span).CopyTo(pcm);
                // Unlike ProcessAsync, cancellation is passed to the worker here, and bypass
                // changes trigger no reset.
                await Worker.ProcessAuditionAsync(pcm, settings, cancellationToken);
                MemoryMarshal.Cast<byte, float>(pcm).CopyTo(samples.Span);
            }
            _post.Update(settings with { Pitch = 0, Timbre = 0, InputGain = 1, NoiseGate = false, NoiseReduction = false });
            // The post engine runs in BlockSize slices as in live mode; the last slice is shorter
            // when the length is not a multiple, e.g. 20,000 samples at 7,680 gives 7,680, 7,680
            // and 4,640.
            for (var offset = 0; offset < samples.Length; )
            {
                cancellationToken.ThrowIfCancellationRequested();
                await _post.ProcessAsync(samples.Slice(offset, Math.Min(BlockSize, samples.Length - offset)),
                    cancellationToken);
                offset += BlockSize;
            }
        }
        finally
        {
            // Scratch copies of the audio are zeroed whether processing succeeds or fails.
            Array.Clear(padded);
            Array.Clear(pcm);
        }
    }
}
