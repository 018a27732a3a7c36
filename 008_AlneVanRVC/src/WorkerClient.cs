using System.Diagnostics;
using System.Text;
using System.Text.Json;
using AlneVan.Core;

namespace AlneVan.RVC;

/// <summary>
/// Runs the Python RVC worker and talks to it over its standard streams: one JSON line per request
/// and one JSON line per reply; a PCM block (float32) follows its header line in both directions.
/// A reply with "ok": false becomes an exception (InvalidDataException when the model is bad).
/// </summary>
public sealed class WorkerClient : IAsyncDisposable
{
    public const string ScriptName = "h2_rvc_worker.py";
    private readonly SemaphoreSlim _io = new(1);
    private readonly StringBuilder _errors = new();
    private readonly byte[] _buffer = new byte[65536];
    private int _start, _end;
    private Process? _process;
    private Stream? _input, _output;

    public double LastInferenceMs { get; private set; }
    public bool IsAlive => _process is { HasExited: false };

    /// <summary>Launches the worker (its script from the RVC root, else from worker/ beside the app) and sends the first request.</summary>
    public Task<JsonElement> StartAsync(string python, string rvcRoot, object request, CancellationToken cancellationToken)
    {
        var script = Path.Combine(rvcRoot, ScriptName);
        if (!File.Exists(script)) script = Path.Combine(AppContext.BaseDirectory, "worker", ScriptName);
        var start = new ProcessStartInfo(python) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { "-u", script, "--root", rvcRoot }) start.ArgumentList.Add(argument);
        if (Directory.Exists(rvcRoot)) start.WorkingDirectory = rvcRoot;
        _process = Process.Start(start) ?? throw new InvalidOperationException("Python RVC worker did not start.");
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_errors) _errors.AppendLine(e.Data); };
        _process.BeginErrorReadLine();
        _input = _process.StandardInput.BaseStream; _output = _process.StandardOutput.BaseStream;
        return ExchangeAsync(request, null, cancellationToken);
    }

    public Task<JsonElement> ActivateAsync(object command, CancellationToken cancellationToken) => ExchangeAsync(command, null, cancellationToken);

    public Task ResetAsync(CancellationToken cancellationToken) => ExchangeAsync(new { command = "reset" }, null, cancellationToken);

    public async Task ProcessAsync(byte[] pcm, VoiceSettings settings, CancellationToken cancellationToken)
    {
        var reply = await ExchangeAsync(new { command = "block", bytes = pcm.Length, settings }, pcm, cancellationToken);
        LastInferenceMs = reply.TryGetProperty("inferenceMs", out var ms) ? ms.GetDouble() : 0;
    }

    public Task ProcessAuditionAsync(byte[] pcm, VoiceSettings settings, CancellationToken cancellationToken) =>
        ExchangeAsync(new { command = "audition", bytes = pcm.Length, settings }, pcm, cancellationToken);

    private async Task<JsonElement> ExchangeAsync(object request, byte[]? pcm, CancellationToken cancellationToken)
    {
        await _io.WaitAsync(cancellationToken);
        // A cancelled exchange kills the worker, which ends the pending read.
        var kill = cancellationToken.Register(Kill);
        try
        {
            if (_input is null || _output is null || !IsAlive) throw new InvalidOperationException("The RVC worker is not running.");
            await _input.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request) + "\n"), cancellationToken);
            if (pcm is not null) await _input.WriteAsync(pcm, cancellationToken);
            await _input.FlushAsync(cancellationToken);
            var line = await ReadLineAsync() ?? throw Exited(cancellationToken);
            using var document = JsonDocument.Parse(line);
            var reply = document.RootElement.Clone();
            if (reply.TryGetProperty("ok", out var ok) && !ok.GetBoolean())
            {
                var error = reply.TryGetProperty("error", out var text) ? text.GetString() : "RVC worker request failed.";
                throw reply.TryGetProperty("kind", out var type) && type.GetString() == "invalid_model" ? new InvalidDataException(error) : new InvalidOperationException("RVC worker: " + error);
            }
            if (pcm is not null && !await ReadExactAsync(pcm)) throw Exited(cancellationToken);
            return reply;
        }
        finally { kill.Dispose(); _io.Release(); }
    }

    private Exception Exited(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _process?.WaitForExit(1000);
        lock (_errors) return new InvalidOperationException("The Python RVC worker exited. " + _errors.ToString().Trim());
    }

    private async Task<bool> FillAsync()
    {
        if (_start == _end) { _start = _end = 0; }
        var read = await _output!.ReadAsync(_buffer.AsMemory(_end));
        _end += read;
        return read > 0;
    }

    private async Task<string?> ReadLineAsync()
    {
        var line = new MemoryStream();
        while (true)
        {
            var newline = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
            if (newline >= 0) { line.Write(_buffer, _start, newline - _start); _start = newline + 1; return Encoding.UTF8.GetString(line.ToArray()); }
            line.Write(_buffer, _start, _end - _start); _start = _end;
            if (!await FillAsync()) return null;
        }
    }

    private async Task<bool> ReadExactAsync(byte[] target)
    {
        for (var offset = 0; offset < target.Length;)
        {
            if (_start == _end && !await FillAsync()) return false;
            var count = Math.Min(_end - _start, target.Length - offset);
            Buffer.BlockCopy(_buffer, _start, target, offset, count); _start += count; offset += count;
        }
        return true;
    }

    private void Kill()
    {
        try { if (IsAlive) _process!.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (_process is null) return;
        Kill();
        await _process.WaitForExitAsync();
        _process.Dispose(); _process = null;
    }
}
