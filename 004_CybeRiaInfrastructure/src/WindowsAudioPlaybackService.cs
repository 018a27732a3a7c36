/*
 * Plays audio files through Windows MCI command strings on thread-pool tasks. Each playback uses a
 * unique alias recorded in a concurrent set, so StopAll and DisposeAsync can close every playback
 * still open.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

public sealed partial class WindowsAudioPlaybackService : IAudioPlaybackService, IAsyncDisposable
{
    readonly ConcurrentDictionary<string, byte> _aliases = new();

    public Task PlayAsync(string path, int volume, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return Task.CompletedTask;
        // Double quotes are stripped because the path is embedded inside quotes in the open
        // command.
        var fullPath = Path.GetFullPath(path).Replace("\"", string.Empty);
        var alias = "cyberia_" + Guid.NewGuid().ToString("N");
        _aliases.TryAdd(alias, 0);
        return Task.Run(() =>
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // .wav files open as waveaudio and every other extension as mpegvideo.
                var type = Path.GetExtension(fullPath).ToLowerInvariant() == ".wav" ? "waveaudio" : "mpegvideo";
                EnsureSuccess(Send($"open \"{fullPath}\" type {type} alias {alias}"));
                // Cancellation closes the alias from the callback while play is still blocked in
                // wait.
                using var registration = cancellationToken.Register(() => Send($"close {alias}"));
                cancellationToken.ThrowIfCancellationRequested();
                // Maps 0–100 onto 0–1000, so 75 becomes 750. The result code is not checked.
                Send($"setaudio {alias} volume to {Math.Clamp(volume, 0, 100) * 10}");
                EnsureSuccess(Send($"play {alias} wait"));
            }
            finally
            {
                // Runs even when open or play fails, so the alias is always closed and untracked.
                Send($"close {alias}");
                _aliases.TryRemove(alias, out _);
            }
        }, cancellationToken);
    }

    public void StopAll()
    {
        foreach (var alias in _aliases.Keys) Send($"close {alias}");
        _aliases.Clear();
    }
    static int Send(string command) => mciSendString(command, null, 0, IntPtr.Zero);
    static void EnsureSuccess(int code)
    {
        if (code == 0) return;
        // A 256-character buffer receives the MCI error text for the exception message.
        var error = new StringBuilder(256);
        mciGetErrorString(code, error, error.Capacity);
        throw new InvalidOperationException(error.ToString());
    }

    public ValueTask DisposeAsync() { StopAll(); return ValueTask.CompletedTask; }
}
