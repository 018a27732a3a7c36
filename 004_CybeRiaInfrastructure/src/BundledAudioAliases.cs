/*
 * Maps an audio file's name to a canonical name using an optional Audio/aliases.json dictionary
 * next to the application. The dictionary is loaded once, on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CybeRia.Infrastructure;

public static class BundledAudioAliases
{
    /// <summary>
    /// Keys compare case-insensitively. A missing file, an IO error or bad JSON gives an empty map,
    /// so every name is returned unchanged.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Aliases = new(() =>
    {
        string configPath = Path.Combine(AppContext.BaseDirectory, "Audio", "aliases.json");
        try
        {
            return File.Exists(configPath)
                ? new Dictionary<string, string>(
                    JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(configPath)) ?? [],
                    StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    });

    public static string CanonicalName(string path)
    {
        // Only the file name is looked up. For "C:\a\Song.MP3", the lookup uses "Song.MP3", which
        // matches a key "song.mp3".
        string fileName = Path.GetFileName(path);
        return Aliases.Value.TryGetValue(fileName, out string? canonicalName)
            ? canonicalName
            : fileName;
    }
}
