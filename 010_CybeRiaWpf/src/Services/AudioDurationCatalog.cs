using System.Collections.Concurrent;
using System.Text.Json;
using CybeRia.Infrastructure;

namespace CybeRia.Wpf.Services;

/// <summary>
/// Remembers the length of each sound across runs, so the audio library does not open every file
/// again on each visit. An entry counts only while the file keeps its size and write time.
/// </summary>
public sealed class AudioDurationCatalog
{
    private readonly string _path;
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private readonly Lazy<ConcurrentDictionary<string, Entry>> _entries;

    public AudioDurationCatalog(string stateDirectory)
    {
        _path = Path.Combine(stateDirectory, "audio-durations.json");
        _entries = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Returns one length per path, in order: the remembered one when the file is unchanged,
    /// otherwise read from the file; null for a missing or unreadable file. New lengths are saved
    /// once at the end. The reading runs off the calling thread.
    /// </summary>
    public Task<IReadOnlyList<double?>> ReadAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
        => Task.Run(async () =>
        {
            var entries = _entries.Value;
            var result = new double?[paths.Count];
            var changed = false;
            for (var index = 0; index < paths.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var info = new FileInfo(paths[index]);
                if (!info.Exists) continue;
                var key = info.FullName;
                if (entries.TryGetValue(key, out var entry) && entry.Length == info.Length && entry.Ticks == info.LastWriteTimeUtc.Ticks)
                {
                    result[index] = entry.Seconds;
                    continue;
                }
                var seconds = AudioDurationReader.ReadSeconds(key);
                result[index] = seconds;
                // Unknown lengths are not remembered, so a later run tries again.
                if (seconds is { } value)
                {
                    entries[key] = new Entry(info.Length, info.LastWriteTimeUtc.Ticks, value);
                    changed = true;
                }
            }
            if (changed) await SaveAsync(entries, cancellationToken);
            return (IReadOnlyList<double?>)result;
        }, cancellationToken);

    private ConcurrentDictionary<string, Entry> Load()
    {
        try
        {
            if (File.Exists(_path) && JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path)) is { } stored)
                return new(stored, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    private async Task SaveAsync(ConcurrentDictionary<string, Entry> entries, CancellationToken cancellationToken)
    {
        await _saveGate.WaitAsync(cancellationToken);
        try
        {
            // Entries of files that are gone are dropped when the file is written.
            var snapshot = entries.Where(pair => File.Exists(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(snapshot), CancellationToken.None);
            File.Move(temporary, _path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        finally { _saveGate.Release(); }
    }

    private sealed record Entry(long Length, long Ticks, double Seconds);
}
