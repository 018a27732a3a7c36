/*
 * Migrates voice profiles whose display name is in the fixed name set from a standalone app
 * folder's voices.json into the library that VoiceModelService loads and saves, and copies each
 * accepted profile's files under the destination folder. A profile is accepted only if its Id is a
 * GUID and its checkpoint hash matches the recorded SHA-256. ExistingFile confines every source
 * path to the standalone Models or Artwork folder. CopyAsync stages each copy before moving it
 * into place. The marker file that stops later runs is written only when every name in the set has
 * a usable profile, so partial migrations are retried.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AlneVan.Core;

namespace AlneVan.RVC;

/// <summary>
/// Restores complete read-only AppData profiles into per-user model storage once.
/// Missing, partial, oversized, or integrity-failed backups are skipped without installing bundled defaults.
/// </summary>
public static class StandaloneVoiceMigration
{
    /// <summary>
    /// Names are compared without regard to case, both for selecting source profiles and for
    /// detecting ones already present.
    /// </summary>
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase) { "Toji", "Furina", "Michael" };

    public static async Task RestoreAsync(VoiceModelService library, string standalone, string destination)
    {
        var marker = Path.Combine(destination, ".standalone-voices-v1"); var profilesPath = Path.Combine(standalone, "voices.json");
        // A voices.json larger than 2,000,000 bytes is ignored entirely, and no marker is written,
        // so the check runs again next time.
        if (File.Exists(marker) || !File.Exists(profilesPath) || new FileInfo(profilesPath).Length > 2_000_000) return;
        var source = JsonSerializer.Deserialize<VoiceProfile[]>(await File.ReadAllTextAsync(profilesPath)) ?? [];
        var existing = await library.LoadAsync(); var profiles = existing.ToList(); var changed = false;
        foreach (var item in source.Where(profile => Names.Contains(profile.DisplayName)))
        {
            // Skips a source profile whose Id is not 32 hex digits (Guid "N" format), or when a
            // usable profile already has its Id or its display name.
            if (!Guid.TryParseExact(item.Id, "N", out _) || profiles.Any(profile => profile.CanUse && (profile.Id == item.Id || Names.Contains(profile.DisplayName) && profile.DisplayName.Equals(item.DisplayName, StringComparison.OrdinalIgnoreCase))))
                continue;
            var model = ExistingFile(item.ModelPath, Path.Combine(standalone, "Models"), ".pth", VoiceModelService.MaxFileBytes); if (model is null) continue;
            // A missing or wrong-length hash means integrity cannot be checked, so the profile is
            // skipped before any copying.
            if (item.Sha256 is null || item.Sha256.Length != 64) continue;
            await using (var stream = File.OpenRead(model))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(stream)).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
            var folder = Path.Combine(destination, "Models", item.Id); Directory.CreateDirectory(folder); var checkpoint = await CopyAsync(model, Path.Combine(folder, "voice.pth"));
            var indexSource = ExistingFile(item.IndexPath, Path.Combine(standalone, "Models"), ".index", VoiceModelService.MaxFileBytes); var index = indexSource is null ? null : await CopyAsync(indexSource, Path.Combine(folder, "voice.index"));
            var artworkSource = ExistingFile(item.Thumbnail, Path.Combine(standalone, "Artwork"), ".png", 16 * 1024 * 1024); string? artwork = null;
            if (artworkSource is not null) { var artworkFolder = Path.Combine(destination, "Artwork"); Directory.CreateDirectory(artworkFolder); artwork = await CopyAsync(artworkSource, Path.Combine(artworkFolder, item.Id + ".png")); }
            // Any unusable profile with the same Id is dropped so the restored copy replaces it
            // rather than duplicating it.
            profiles.RemoveAll(profile => profile.Id == item.Id);
            profiles.Add(item with { ModelPath = checkpoint, IndexPath = index, Thumbnail = artwork, AvailabilityStatus = "Ready" }); changed = true;
        }
        if (changed) await library.SaveAsync(profiles);
        if (Names.All(name => profiles.Any(profile => profile.CanUse && profile.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase)))) await File.WriteAllTextAsync(marker, "1");
    }

    /// <summary>
    /// Returns the full path only for an existing, non-empty file with the given extension and size
    /// limit that sits strictly inside root and is not a reparse point; returns null otherwise.
    /// </summary>
    private static string? ExistingFile(string? path, string root, string extension, long maxBytes)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return null;
        var file = new FileInfo(path); var fullRoot = Path.GetFullPath(root);
        if (!file.FullName.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !file.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase) || !file.Exists || file.Length <= 0 || file.Length > maxBytes || (file.Attributes & FileAttributes.ReparsePoint) != 0) return null;
        // Walks up the parent folders and rejects the file if any of them is a reparse point.
        for (var directory = file.Directory; directory is not null && directory.FullName.Length >= root.Length; directory = directory.Parent)
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) return null;
        return file.FullName;
    }

    private static async Task<string> CopyAsync(string source, string target)
    {
        // For example, voice.pth is written first as voice.pth.restore; the finally block removes
        // this leftover if the copy or the move throws.
        var staging = target + ".restore";
        try { await using (var from = File.OpenRead(source)) await using (var to = File.Create(staging)) await from.CopyToAsync(to); File.Move(staging, target, overwrite: true); return target; }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }
}
