using System.Collections.Concurrent;
using CybeRia.Core;
using CybeRia.Infrastructure;

namespace CybeRia.Wpf.Services;

/// <summary>
/// The sounds a user can pick: the ones that ship with the app (ids "built-in:&lt;file name&gt;")
/// and the uploads in the state's audio library.
/// </summary>
public static class AudioAssetCatalog
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".ogg", ".m4a", ".wma" };

    /// <summary>
    /// Read once; the same instances are handed out every time, so a sound resolved for a widget
    /// is the very object found in the list. Folders are searched in the order the event player
    /// uses, and the first file of a name wins.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<MediaAsset>> BuiltIn = new(() =>
        new[] { "Audio", Path.Combine("Assets", "Audio"), "OverlaySounds" }
            .Select(folder => Path.Combine(AppContext.BaseDirectory, folder))
            .Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder).Where(path => Extensions.Contains(Path.GetExtension(path))).Order(StringComparer.OrdinalIgnoreCase))
            .DistinctBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .Select(path => new MediaAsset { Id = "built-in:" + Path.GetFileName(path), Name = Path.GetFileName(path), SourcePath = path, BuiltIn = true })
            .OrderBy(asset => asset.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray());

    /// <summary>
    /// Files in the user audio store that no library entry names yet (for instance sounds that came
    /// with an imported preset); one entry per file for the life of the app.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MediaAsset> StoredFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uploads first, newest first, then the built-in sounds by name; missing uploads are left out.
    /// </summary>
    public static IReadOnlyList<MediaAsset> Load(AppRuntime runtime)
    {
        var library = runtime.State.AudioLibrary.AsEnumerable().Reverse()
            .Where(asset => !string.IsNullOrWhiteSpace(asset.SourcePath) && File.Exists(asset.SourcePath))
            .ToList();
        var named = library.Select(asset => asset.SourcePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var stored = runtime.UserMedia.GetAudio().Where(path => !named.Contains(path))
            .Select(path => StoredFiles.GetOrAdd(path, file => new MediaAsset { Name = Path.GetFileName(file), SourcePath = file }));
        return library.Concat(stored).Concat(BuiltIn.Value).ToArray();
    }

    /// <summary>
    /// The widget's sound: by its asset id first, then by its file, either the stored path or a
    /// built-in file name (old names go through the bundled alias map). Null when none is found.
    /// </summary>
    public static MediaAsset? ResolveOverlay(AppRuntime runtime, OverlayWidgetSettings widget)
    {
        // Most widgets have no sound; the overlay state asks for every widget on each build.
        if (string.IsNullOrWhiteSpace(widget.SoundAssetId) && string.IsNullOrWhiteSpace(widget.SoundFileName)) return null;
        var assets = Load(runtime);
        if (!string.IsNullOrWhiteSpace(widget.SoundAssetId) &&
            assets.FirstOrDefault(asset => asset.Id.Equals(widget.SoundAssetId, StringComparison.OrdinalIgnoreCase)) is { } byId)
            return byId;
        if (string.IsNullOrWhiteSpace(widget.SoundFileName)) return null;
        var byPath = assets.FirstOrDefault(asset => asset.SourcePath.Equals(widget.SoundFileName, StringComparison.OrdinalIgnoreCase));
        if (byPath is not null) return byPath;
        var name = BundledAudioAliases.CanonicalName(widget.SoundFileName);
        return BuiltIn.Value.FirstOrDefault(asset => asset.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
