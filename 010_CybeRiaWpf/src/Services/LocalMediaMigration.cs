/*
 * Rewrites local media paths held in the app state so they point at copies in the user media store
 * or at relocated bundled assets. RunAsync gathers every media reference through References and
 * PresetReferences, each with a setter delegate, and keeps the fully qualified local ones. Its
 * candidates are those outside the trusted media roots or failing the file check. Before changing
 * anything it writes a one-off JSON backup of the state, resolves each candidate off the UI
 * thread, and writes the results back through the setters. The state's migration version gates
 * legacy imports, so after the first completed run only bundled-asset rebasing can still resolve a
 * path.
 */
using System.IO;
using System.Text.Json;
using CybeRia.Core;
using CybeRia.Infrastructure;

namespace CybeRia.Wpf.Services;

/// <summary>One-time move of local media selections into the randomized user media store.</summary>
public static class LocalMediaMigration
{
    private const int CurrentVersion = 1;
    /// <summary>
    /// MigratedFiles counts distinct path/kind pairs that were resolved, and UnavailableFiles
    /// counts the remaining candidates.
    /// </summary>
    public sealed record Result(int MigratedFiles, int UnavailableFiles);
    /// <summary>
    /// Update writes a new path back into the exact field the reference was read from.
    /// </summary>
    internal sealed record Reference(string Path, string Kind, Action<string> Update);
    public static async Task<Result> RunAsync(AppState state, UserMediaStore media, string stateDirectory, CancellationToken cancellationToken = default)
    {
        var references = References(state).Where(item => IsLocalPath(item.Path)).ToArray();
        var roots = media.TrustedMediaRoots.ToArray();
        // Deduplicating by upper-cased path and kind means a file referenced from several fields
        // is checked and copied once, so "C:\A.png" and "c:\a.png" of kind image become one
        // candidate.
        Reference[] candidates = await Task.Run(() => references.DistinctBy(item => (item.Path.ToUpperInvariant(), item.Kind))
            .Where(item => !MediaSecurityPolicy.IsInsideTrustedRoot(item.Path, roots) || !MediaSecurityPolicy.IsValidFile(item.Path, item.Kind)).ToArray(), cancellationToken);
        // This is read before the version is overwritten below, so it reflects whether a migration
        // had already completed before this run.
        bool mayImportLegacySelection = state.LocalMediaMigrationVersion < CurrentVersion;
        // With nothing to move, the run is marked done and no backup is written.
        if (candidates.Length == 0) { state.LocalMediaMigrationVersion = CurrentVersion; return new(0, 0); }
        if (candidates.Length > 0)
        {
            // The backup has a fixed name and is only written when missing, so later runs keep the
            // first snapshot instead of overwriting it.
            var backup = Path.Combine(stateDirectory, "Backups", "before-local-media-v1.json");
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            if (!File.Exists(backup))
            { // Preserve the pre-migration paths even if the randomized copy later fails.
                await using var stream = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await JsonSerializer.SerializeAsync(stream, state.CopyForPersistence(), cancellationToken: cancellationToken);
            }
        }
        // Keys use the same upper-cased path and kind as the deduplication, so the later lookup
        // matches every reference to a file whatever its casing.
        Dictionary<(string Path, string Kind), string> copied = await Task.Run(() =>
        {
            var result = new Dictionary<(string Path, string Kind), string>();
            foreach (var item in candidates) { cancellationToken.ThrowIfCancellationRequested();
                // Rebase the exact bundle relative path strictly inside the current executable's own content root
                // before considering legacy import.
                string? bundled = ResolveMovedBundledAsset(item.Path, item.Kind);
                // Legacy files are imported only before the version is first stored, only when no
                // bundled asset matched, and only for a regular, valid local file.
                if (mayImportLegacySelection && bundled is null && IsRegularLocalFile(item.Path) && MediaSecurityPolicy.IsValidFile(item.Path, item.Kind))
                    try { bundled = item.Kind == "audio" ? media.ImportAudioDeduplicated(item.Path) : item.Kind == "video" ? media.ImportVideoDeduplicated(item.Path) : media.ImportImageDeduplicated(item.Path); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) { bundled = null; }
                if (bundled is not null) result[(item.Path.ToUpperInvariant(), item.Kind)] = bundled;
            }
            return result;
        }, cancellationToken);
        // All references are walked, not only candidates, so every field holding a copied path is
        // updated, including duplicates removed earlier.
        foreach (var item in references)
            if (copied.TryGetValue((item.Path.ToUpperInvariant(), item.Kind), out var copy)) item.Update(copy);
        state.LocalMediaMigrationVersion = CurrentVersion;
        // For example, 5 candidates with 3 resolved return (3, 2).
        return new(copied.Count, candidates.Length - copied.Count);
    }
    internal static bool IsLocalPath(string? path) => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path)
        && !(Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" or "pack");
    private static bool IsRegularLocalFile(string path)
    {
        try
        { // Reject UNC and reparse/link ancestry so a selected file cannot
          // masquerade as a bundled asset or be copied through NTFS indirection into the user store.
            if (path.StartsWith("\\\\", StringComparison.Ordinal) || !File.Exists(path)) return false;
            FileSystemInfo? item = new FileInfo(path);
            // The loop walks from the file up through each parent directory and rejects the path
            // if any level is a link.
            while (item is not null) { if (item.LinkTarget is not null) return false; item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent; }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }
    private static string? ResolveMovedBundledAsset(string path, string kind)
    {
        try
        {
            string normalized = path.Replace('/', '\\');
            foreach (var root in MediaSecurityPolicy.ApplicationRoots())
            {
                // Each application root's path relative to the base directory becomes a marker to
                // search for in the stored path.
                string relative = Path.GetRelativePath(AppContext.BaseDirectory, root);
                string marker = "\\" + relative + "\\";
                int index = normalized.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (index < 0) continue;
                // For a root BaseDirectory\Media and a stored path D:\Old\App\Media\alerts\a.png,
                // the marker is "\Media\", the tail is "alerts\a.png", and the result is
                // Media\alerts\a.png under the current root.
                string rebased = Path.GetFullPath(Path.Combine(root, normalized[(index + marker.Length)..]));
                // The rebased path is accepted only if it still lies inside that root and passes
                // the kind check, so a tail containing ".." cannot escape the root.
                if (MediaSecurityPolicy.IsInsideTrustedRoot(rebased, [root]) && MediaSecurityPolicy.IsValidFile(rebased, kind)) return rebased;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        // Null means no root produced a valid file, and the caller may then fall back to a legacy
        // import.
        return null;
    }
    /// <summary>
    /// Yields preset fields first, then widget image and sound, then audio library sources; null or
    /// blank paths are included here and dropped by IsLocalPath in RunAsync.
    /// </summary>
    private static IEnumerable<Reference> References(AppState state)
    {
        foreach (var reference in state.Presets.SelectMany(PresetReferences)) yield return reference;
        foreach (var widget in state.OverlayWidgets)
        {
            yield return new(widget.ImagePath, "image", path => widget.ImagePath = path);
            yield return new(widget.SoundFileName, "audio", path => widget.SoundFileName = path);
        }
        foreach (var asset in state.AudioLibrary) yield return new(asset.SourcePath, "audio", path => asset.SourcePath = path!);
    }
    /// <summary>Every media field of one preset, with the kind of file it holds (preset packages use it too).</summary>
    internal static IEnumerable<Reference> PresetReferences(PresetState preset)
    {
        yield return new(preset.OverlayBackgroundImagePath, "image", path => preset.OverlayBackgroundImagePath = path);
        yield return new(preset.IconPath, "image", path => preset.IconPath = path);
        foreach (var item in preset.Events)
        {
            yield return new(item.Function.ImagePath, "image", path => item.Function.ImagePath = path);
            yield return new(item.Function.BackgroundPath, "image", path => item.Function.BackgroundPath = path);
            yield return new(item.Trigger.GiftImageUrl, "image", path => item.Trigger.GiftImageUrl = path);
            yield return new(item.Audio.FileName, "audio", path => item.Audio.FileName = path);
            // The alert is checked as video only when its media kind is "Video" in any casing, and
            // as an image otherwise.
            yield return new(item.Alert.MediaPath, string.Equals(item.Alert.MediaKind, "Video", StringComparison.OrdinalIgnoreCase) ? "video" : "image", path => item.Alert.MediaPath = path);
        }
    }
}
