/*
 * Persists AppSettings as indented JSON and appends timestamped error entries to a log file. A
 * missing settings file loads as the constructor's settings or defaults, while an unparsable one
 * is copied aside and loads as defaults. Saves are serialized by a semaphore and go through a
 * temporary file.
 */
using System.Text.Json;
using AlneVan.Core;

namespace AlneVan.Infrastructure;

/// <summary>JSON settings store with quarantine and non-blocking save support.</summary>
public sealed class JsonSettingsStore(string? path = null, AppSettings? initialSettings = null) : ISettingsStore
{
    public static JsonSerializerOptions Options { get; } = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, RespectNullableAnnotations = true };
    private readonly string _path = path ?? Path.Combine(AppPaths.Data, "settings.json");
    private readonly SemaphoreSlim _gate = new(1);
    private AppSettings? _cached = initialSettings;

    public async Task<AppSettings> LoadAsync()
    {
        if (!File.Exists(_path)) { return _cached ?? new AppSettings(); }
        // A JSON null document also yields defaults. On a parse error the file is copied to
        // ".invalid", overwriting any earlier copy, and the original is left in place.
        try { return JsonSerializer.Deserialize<AppSettings>(await File.ReadAllTextAsync(_path), Options) ?? new AppSettings(); }
        catch (JsonException) { File.Copy(_path, _path + ".invalid", true); return new AppSettings(); }
    }

    public async Task SaveAsync(AppSettings settings)
    {
        // One save at a time, so concurrent callers never write the shared ".tmp" file together.
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var tmp = _path + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(settings, Options));
            // The target is replaced only after the whole text has been written to ".tmp".
            File.Move(tmp, _path, true);
        }
        finally { _gate.Release(); }
    }
}

public sealed class FileAppLog(string directory) : IAppLog
{
    private readonly object _gate = new();

    public void Error(string context, Exception exception)
    {
        // Keeps entries from concurrent callers on this instance from interleaving.
        lock (_gate)
        {
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "errors.log"), $"{DateTimeOffset.Now:O} {context}{Environment.NewLine}{exception}{Environment.NewLine}");
        }
    }
}
