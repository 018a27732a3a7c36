/*
 * Runs a live voice session at 48 kHz. The capture callback pushes samples into a ring buffer and
 * signals a wake event. A long-running loop pulls engine-sized blocks, optionally records them,
 * processes them in place, and writes the result to the primary output and/or a separate monitor
 * device. Start, stop and monitoring changes are serialized by one semaphore, and each start first
 * stops any earlier session. In audition mode there is no engine, and captured audio goes straight
 * to the recorder. Device stops and processing errors cancel the run and raise Faulted, and
 * Snapshot derives latency, timing percentiles and drop counts from the shared fields.
 */
using System.Diagnostics;
using AlneVan.Core;

namespace AlneVan.Audio;

public sealed partial class AudioSession : IAsyncDisposable
{
    public const int SampleRate = 48000;

    /// <summary>
    /// Admits one lifecycle change at a time (start, audition, monitoring change, stop), so a new
    /// run never overlaps the teardown of the previous one.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1);
    /// <summary>
    /// Set by the capture callback and by OnStopped to wake the processing loop, which otherwise
    /// polls every 10 ms while waiting for a full block.
    /// </summary>
    private readonly AutoResetEvent _ready = new(false);
    private IVoiceEngine? _engine;
    private SampleRingBuffer? _input;
    private WasapiOutputService? _monitor;
    private CancellationTokenSource? _cts;
    private Task? _processing;
    private readonly IAudioCaptureService _capture;
    private readonly IAudioOutputService _output;
    private readonly IRecordingService _recording;
    private readonly IAppLog _log;
    /// <summary>
    /// Circular history of the last 128 per-block timings; _timingCount keeps growing and is taken
    /// modulo the array length.
    /// </summary>
    private readonly double[] _timings = new double[128];
    private int _timingCount;
    private long _dropBlocks;
    private double _processingMs;
    private float _inputPeak;
    private float _outputPeak;
    private volatile RecordingSource _recordingSource;
    private VoiceSettings _settings = new();
    private int _disposed;
    /// <summary>
    /// Whether processed blocks go to the primary output; set from the output's IsVirtual flag and
    /// the monitoring configuration.
    /// </summary>
    private volatile bool _writePrimary;
    private string? _primaryDeviceId;
    private int _renderCapacityMs;
    private volatile bool _auditionCapture;
    /// <summary>
    /// Zero buffer of 4800 samples (100 ms at 48 kHz) used to record silence in chunks while the
    /// mic is muted during audition.
    /// </summary>
    private readonly float[] _mutedSamples = new float[4800];
    public AudioSession(IAudioCaptureService capture, IAudioOutputService output, IRecordingService recording, IAppLog log)
    {
        _capture = capture;
        _output = output;
        _recording = recording;
        _log = log;
    }
    public event Action<string>? Faulted;
    public event Action? MonitorFaulted;
    /// <summary>
    /// True only while a token source exists and has not been cancelled; OnStopped or a processing
    /// error flips it to false.
    /// </summary>
    public bool IsRunning => _cts is { IsCancellationRequested: false };

    public async Task StartAuditionAsync(AppSettings settings, CancellationToken token)
    {
        await _lifecycle.WaitAsync(token);
        try
        {
            await StopCoreAsync();
            _settings = settings.Voice;
            // Audition starts no engine and no processing loop; the _auditionCapture flag makes
            // OnSamples route audio to the recorder.
            _cts = new(); _auditionCapture = true;
            _recording.Start(SampleRate);
            await Task.Run(() => StartCapture(settings.InputDeviceId), token);
        }
        catch { await StopCoreAsync(); throw; }
        finally { _lifecycle.Release(); }
    }

    public async Task StartAsync(IVoiceEngine engine, AppSettings settings, CancellationToken token = default)
    {
        await _lifecycle.WaitAsync(token);
        try
        {
            try
            {
                await StopCoreAsync();
                _engine = engine;
                await engine.InitializeAsync(SampleRate, token);
                engine.Update(settings.Voice); _settings = settings.Voice;
                _recordingSource = settings.RecordingSource;
                // Integer milliseconds per block, e.g. 480 samples gives 10 ms and 4800 gives 100
                // ms.
                var blockMs = engine.BlockSize * 1000 / SampleRate;
                // Capacity is at least 100 ms, or two blocks plus 60 ms: a 4800-sample block gives
                // 260 ms, which is 12480 samples.
                _input = new(SampleRate * Math.Max(100, blockMs * 2 + 60) / 1000);
                _cts = new(); _timingCount = 0; _dropBlocks = 0; _renderCapacityMs = Math.Max(100, blockMs * 2 + 60);
                _primaryDeviceId = settings.OutputDeviceId;
                var runToken = _cts.Token;
                // LongRunning gives the loop its own thread, and Unwrap makes _processing track
                // the whole async loop. runToken is captured first so the loop keeps this run's
                // token.
                _processing = Task.Factory.StartNew(() => ProcessLoopAsync(runToken), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
                await Task.Run(() =>
                {
                    // Subscribing before Start ensures a stop raised during or right after start
                    // still reaches OnStopped.
                    _output.Stopped += OnStopped;
                    try { _output.Start(_primaryDeviceId, SampleRate, _renderCapacityMs); }
                    catch (Exception ex) { throw new AudioStartException(AudioDeviceRole.Output, ex); }
                    // A virtual output always receives blocks; for a real device,
                    // ConfigureMonitoring decides.
                    _writePrimary = _output.IsVirtual;
                    ConfigureMonitoring(settings.Monitoring, settings.MonitoringDeviceId);
                    StartCapture(settings.InputDeviceId);
                }, token);
            }
            catch { await StopCoreAsync(); throw; }
        }
        finally { _lifecycle.Release(); }
    }

    public async Task SetMonitoringAsync(bool enabled, string? deviceId, CancellationToken token)
    {
        await _lifecycle.WaitAsync(token);
        try
        {
            // Ignored when nothing is running or in audition, since there is then no processed
            // output to monitor.
            if (!IsRunning || _auditionCapture) return;
            await Task.Run(() => ConfigureMonitoring(enabled, deviceId), token);
        }
        finally { _lifecycle.Release(); }
    }

    private void ConfigureMonitoring(bool enabled, string? deviceId)
    {
        // With monitoring off, or aimed at the primary endpoint, no extra device is opened; the
        // primary receives blocks if it is virtual or monitoring is enabled.
        if (!enabled || AudioDevices.SameRenderEndpoint(_primaryDeviceId, deviceId)) { _writePrimary = _output.IsVirtual | enabled; ReleaseMonitor(); return; }
        WasapiOutputService candidate = new();
        // The new monitor is started before the old one is released, so a failed start leaves the
        // current monitor untouched.
        try { candidate.Start(deviceId, SampleRate, _renderCapacityMs); }
        catch (Exception ex) { candidate.Dispose(); throw new AudioStartException(AudioDeviceRole.Monitoring, ex); }
        candidate.Stopped += OnMonitorStopped;
        ReleaseMonitor();
        // Published with Volatile.Write to pair with the processing loop's Volatile.Read.
        Volatile.Write(ref _monitor, candidate);
        // With a separate monitor device, the primary receives blocks only when it is virtual.
        _writePrimary = _output.IsVirtual;
    }

    private void ReleaseMonitor()
    {
        // Exchange ensures that only one caller unhooks and disposes a given monitor.
        var old = Interlocked.Exchange(ref _monitor, null);
        if (old is null) return;
        old.Stopped -= OnMonitorStopped;
        old.Dispose();
    }

    private void OnMonitorStopped(Exception? error)
    { if (error is not null) _log.Error("Voice monitor stopped", error); MonitorFaulted?.Invoke(); }

    private void StartCapture(string? deviceId)
    {
        // Capture shares OnStopped with the primary output, so either device stopping ends the
        // run.
        _capture.Stopped += OnStopped; _capture.Samples += OnSamples;
        try { _capture.Start(deviceId, SampleRate); }
        catch (Exception ex) { throw new AudioStartException(AudioDeviceRole.Input, ex); }
    }

    private void OnSamples(ReadOnlySpan<float> samples)
    {
        if (_auditionCapture)
        {
            _inputPeak = Peak(samples);
            if (!Volatile.Read(ref _settings).MicMute) { _recording.Write(samples); return; }
            // Muted audition writes zeros matching the input length in chunks of at most 4800,
            // e.g. 10000 samples become 4800, 4800 and 400.
            for (var written = 0; written < samples.Length; written += _mutedSamples.Length)
                _recording.Write(_mutedSamples.AsSpan(0, Math.Min(_mutedSamples.Length, samples.Length - written)));
            return;
        }
        // Normal mode buffers the samples for the loop and wakes it.
        _input?.Write(samples); _ready.Set();
    }

    private void OnStopped(Exception? error)
    {
        // Returns when there is no token source or it is already cancelled, so only the first stop
        // of a run is reported.
        if (_cts?.IsCancellationRequested != false) return;
        _cts.Cancel();
        _ready.Set();
        var message = error is null ? "Audio device stopped. Select a device and restart." : $"Device Not Found or unavailable: {error.Message}";
        // Faulted is raised on the thread pool so handlers do not run on the device callback
        // thread.
        _ = Task.Run(() => Faulted?.Invoke(message));
    }

    private async Task ProcessLoopAsync(CancellationToken token)
    {
        var engine = _engine!;
        var block = new float[engine.BlockSize];
        var silence = new float[engine.BlockSize];
        // 1440 samples is 30 ms. For a 480-sample block: staleInput is max(2880, 2400) = 2880 and
        // keepInput is max(1440, 1920) = 1920.
        var margin = 1440;
        var staleInput = Math.Max(margin * 2, block.Length * 2 + margin);
        var keepInput = Math.Max(margin, block.Length + margin);
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (_input!.Count < block.Length) { _ready.WaitOne(10); continue; }
                // A backlog beyond staleInput is cut back to the newest keepInput samples to bound
                // latency; each trim that removed anything counts as one drop.
                if (_input.Count > staleInput && _input.TrimToLatest(keepInput) > 0) Interlocked.Increment(ref _dropBlocks);
                if (_input.Read(block) != block.Length) continue;
                _inputPeak = Peak(block);
                // The original source is recorded before processing because the engine overwrites
                // block; when muted, the same-length silence array is written instead.
                if (_recording.IsRecording && _recordingSource == RecordingSource.Original) _recording.Write(Volatile.Read(ref _settings).MicMute ? silence : block);
                var start = Stopwatch.GetTimestamp(); await engine.ProcessAsync(block, token);
                _processingMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                // Stores the engine's own inference time when it reports one, otherwise the full
                // call duration.
                _timings[_timingCount++ % _timings.Length] = engine is IInferenceMetrics metrics ? metrics.LastInferenceMs : _processingMs;
                _outputPeak = Peak(block);
                if (_recording.IsRecording && _recordingSource == RecordingSource.Processed) _recording.Write(block);
                if (_writePrimary) _output.Write(block);
                Volatile.Read(ref _monitor)?.Write(block);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.Error("Audio processing", ex); _cts?.Cancel(); Faulted?.Invoke($"Processing stopped: {ex.Message}. Basic mode remains available."); }
    }

    /// <summary>
    /// Volatile.Write makes the new settings, including MicMute, visible to the loop and the
    /// capture callback.
    /// </summary>
    public void Update(VoiceSettings settings) { Volatile.Write(ref _settings, settings); _engine?.Update(settings); }
    public void SetRecordingSource(RecordingSource source) => _recordingSource = source;
    public PerformanceSnapshot Snapshot()
    {
        // Only filled entries are sorted. The median is the middle element, and p95 takes index
        // (n-1)*0.95, e.g. 120 of 128.
        var times = _timings.Take(Math.Min(_timingCount, _timings.Length)).Order().ToArray();
        var p50 = times.Length == 0 ? 0 : times[times.Length / 2]; var p95 = times.Length == 0 ? 0 : times[(int)((times.Length - 1) * .95)];
        // Device latency plus the buffered backlog in ms, e.g. 960 queued samples add 20 ms.
        var input = _capture.DeviceLatencyMs + (_input?.Count ?? 0) * 1000.0 / SampleRate;
        var monitor = Volatile.Read(ref _monitor);
        // Output latency comes from the primary output if it is written, else from the monitor,
        // else 0.
        var output = _writePrimary ? (_output.DeviceLatencyMs + _output.QueuedSamples * 1000.0 / SampleRate) : (monitor is null ? 0 : monitor.DeviceLatencyMs + monitor.QueuedSamples * 1000.0 / SampleRate);
        var alg = (_engine?.AlgorithmicLatencyMs ?? 0) + (_engine?.BlockSize ?? 0) * 1000.0 / SampleRate;
        // Overhead outside inference, clamped at zero below.
        var processing = _processingMs - (_engine is IInferenceMetrics m ? m.LastInferenceMs : 0);
        // Percentiles are reported only for blocks over 1000 samples. Drops combine loop trims,
        // ring drops converted to blocks, and output drops in units of 240 samples.
        return new(input, Math.Max(0, processing), _engine?.BlockSize > 1000 ? p50 : 0, _engine?.BlockSize > 1000 ? p95 : 0, output, alg, input + output + alg + _processingMs,
            _inputPeak, _outputPeak, _output.Underruns, _dropBlocks + (_input?.DroppedSamples ?? 0) / Math.Max(1, _engine?.BlockSize ?? 240) + _output.DroppedSamples / 240, SampleRate,
            $"WASAPI shared · float32 mono · {_engine?.Name ?? "Stopped"}");
    }

    private static float Peak(ReadOnlySpan<float> x)
    {
        // Non-finite samples are skipped so NaN or infinity cannot corrupt the peak.
        float peak = 0; foreach (var v in x) if (float.IsFinite(v)) peak = Math.Max(peak, Math.Abs(v));
        return peak;
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync();
        try { await StopCoreAsync(); }
        finally { _lifecycle.Release(); }
    }

    private async Task ReleaseAsync(string context, Func<Task> release)
    {
        try { await release(); }
        catch (Exception ex) { _log.Error(context, ex); }
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange lets only the first call dispose.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await StopAsync();
        // Each device is disposed on the thread pool, and a failure is logged without stopping the
        // remaining cleanup.
        await ReleaseAsync("Dispose capture", () => Task.Run(_capture.Dispose));
        await ReleaseAsync("Dispose output", () => Task.Run(_output.Dispose));
        _ready.Dispose(); _lifecycle.Dispose();
    }
}
