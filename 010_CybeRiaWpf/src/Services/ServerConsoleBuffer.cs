/*
 * Keeps the latest 1,500 lines of server output, status messages and system messages in a queue
 * that outlives any page, and raises LineReceived for each stored line. The constructor subscribes
 * to the service's output and status events, and Dispose unsubscribes, after which Append ignores
 * input. Queue access is locked; the event fires outside the lock on the appending thread.
 */
using System.Collections.Concurrent;
using CybeRia.Core;

namespace CybeRia.Wpf.Services;

/// <summary>Owns a bounded server console transcript independently of a visible page.</summary>
public sealed class ServerConsoleBuffer : IDisposable
{
    public event EventHandler<string>? LineReceived;
    private readonly object _sync = new();
    private readonly Queue<string> _lines = new();
    private readonly IMinecraftServerService _minecraft;
    private bool _disposed;
    private const int MaximumLines = 1500;

    public ServerConsoleBuffer(IMinecraftServerService minecraft)
    {
        _minecraft = minecraft;
        _minecraft.OutputReceived += OnOutputReceived;
        _minecraft.StatusChanged += OnStatusChanged;
    }

    /// <summary>
    /// Returns a copy, so callers enumerate without holding the lock.
    /// </summary>
    public IReadOnlyList<string> Snapshot() { lock (_sync) return _lines.ToArray(); }
    public Task SendAsync(string command, CancellationToken cancellationToken = default)
        => _minecraft.SendCommandAsync(command, cancellationToken);
    public void Clear() { lock (_sync) _lines.Clear(); }

    private void OnOutputReceived(object? sender, string line) => Append(line);
    public void AddSystemMessage(string line) => Append("[WelviNex] " + line);
    private void OnStatusChanged(object? sender, ServiceStatus status) =>
        Append($"[{DateTime.Now:HH:mm:ss}] {status.Message}");

    private void Append(string line)
    {
        // Blank and whitespace-only lines are neither stored nor raised.
        if (_disposed || string.IsNullOrWhiteSpace(line)) return;
        lock (_sync)
        {
            _lines.Enqueue(line);
            while (_lines.Count > MaximumLines) _lines.Dequeue();
        }
        LineReceived?.Invoke(this, line);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _minecraft.OutputReceived -= OnOutputReceived;
        _minecraft.StatusChanged -= OnStatusChanged;
    }
}
