using System.IO.Compression;
using System.Text.Json;
using CybeRia.Core;
using CybeRia.Infrastructure;

namespace CybeRia.Wpf.Services;

/// <summary>
/// Packs a preset and the media it uses into one zip package, and reads such packages back. The
/// package holds "preset.json" and each media file under "media/&lt;n&gt;/&lt;name&gt;"; files that ship
/// with the app are written as "bundled/&lt;path&gt;" and found again in this install. Imported media
/// goes through the user media store, so it is checked, counted against the quota and deduplicated.
/// </summary>
public sealed class PresetPackageService
{
    private const string PresetEntry = "preset.json";
    private const string MediaFolder = "media/";
    private const string BundledFolder = "bundled/";
    private const long MaximumPresetBytes = 4L * 1024 * 1024;
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly UserMediaStore _media;

    public PresetPackageService(UserMediaStore media) => _media = media;

    /// <summary>
    /// How many media references the last import dropped because the package lacked the file, the
    /// file failed the content check or the reference pointed outside the package.
    /// </summary>
    public int LastImportBlockedMediaCount { get; private set; }

    public Task ExportAsync(PresetState preset, string path)
    {
        // The copy is taken on the caller's thread, so later edits do not reach the package.
        var copy = preset.CopyForPersistence();
        return Task.Run(() => Export(copy, path));
    }

    public Task<PresetState> ImportAsync(string path) => Task.Run(() => Import(path));

    private void Export(PresetState preset, string path)
    {
        var temporary = path + ".tmp";
        try
        {
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                var packed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var reference in LocalMediaMigration.PresetReferences(preset))
                {
                    // Built-in sound names and web addresses travel as they are.
                    if (!LocalMediaMigration.IsLocalPath(reference.Path)) continue;
                    var full = Path.GetFullPath(reference.Path);
                    if (MediaSecurityPolicy.IsInsideTrustedRoot(full, MediaSecurityPolicy.ApplicationRoots()))
                    {
                        reference.Update(BundledFolder + Path.GetRelativePath(AppContext.BaseDirectory, full).Replace('\\', '/'));
                        continue;
                    }
                    // Media that is gone or no longer passes the content check is left out.
                    if (!File.Exists(full) || !MediaSecurityPolicy.IsValidFile(full, reference.Kind))
                    {
                        reference.Update(string.Empty);
                        continue;
                    }
                    // A file used in several places is packed once.
                    if (!packed.TryGetValue(full, out var entry))
                    {
                        entry = $"{MediaFolder}{packed.Count + 1}/{PackageFileName(full)}";
                        archive.CreateEntryFromFile(full, entry, CompressionLevel.Optimal);
                        packed[full] = entry;
                    }
                    reference.Update(entry);
                }
                using var stream = archive.CreateEntry(PresetEntry, CompressionLevel.Optimal).Open();
                JsonSerializer.Serialize(stream, preset, Options);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private PresetState Import(string path)
    {
        LastImportBlockedMediaCount = 0;
        using var archive = ZipFile.OpenRead(path);
        var presetEntry = archive.Entries.FirstOrDefault(entry => entry.FullName.Equals(PresetEntry, StringComparison.OrdinalIgnoreCase));
        if (presetEntry is null || presetEntry.Length > MaximumPresetBytes)
            throw new InvalidDataException("The file is not a preset package.");
        PresetState preset;
        using (var stream = presetEntry.Open())
            preset = JsonSerializer.Deserialize<PresetState>(stream, Options) ?? throw new InvalidDataException("The file is not a preset package.");
        // A new id, so importing the same package twice gives two presets.
        preset.Id = Guid.NewGuid().ToString("N");
        preset.Events = (preset.Events ?? []).Where(item => item is not null).ToList();
        foreach (var item in preset.Events)
        {
            item.Trigger ??= new();
            item.Function ??= new();
            item.Audio ??= new();
            item.Alert ??= new();
            item.OverlayActions ??= [];
        }

        var workspace = Path.Combine(Path.GetTempPath(), "CybeRia-preset-" + Guid.NewGuid().ToString("N"));
        var imported = new Dictionary<(string Entry, string Kind), string?>();
        var blocked = 0;
        try
        {
            foreach (var reference in LocalMediaMigration.PresetReferences(preset))
            {
                if (string.IsNullOrWhiteSpace(reference.Path)) continue;
                var value = reference.Path.Replace('\\', '/');
                string? resolved;
                if (value.StartsWith(MediaFolder, StringComparison.OrdinalIgnoreCase))
                {
                    if (!imported.TryGetValue((value, reference.Kind), out resolved))
                        imported[(value, reference.Kind)] = resolved = ImportEntry(archive, value, reference.Kind, workspace);
                }
                else if (value.StartsWith(BundledFolder, StringComparison.OrdinalIgnoreCase))
                    resolved = ResolveBundled(value[BundledFolder.Length..], reference.Kind);
                else if (IsWebAddress(value) || (!value.Contains('/') && !value.Contains(':')))
                    continue;
                else
                    // A package never points at files of this machine.
                    resolved = null;
                if (resolved is null) blocked++;
                reference.Update(resolved ?? string.Empty);
            }
        }
        finally
        {
            try { if (Directory.Exists(workspace)) Directory.Delete(workspace, true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        LastImportBlockedMediaCount = blocked;
        return preset;
    }

    /// <summary>
    /// Extracts one media entry into a private folder under its own file name (which the store keeps
    /// as the display name) and imports it; null when it is missing, too large or not what it says.
    /// </summary>
    private string? ImportEntry(ZipArchive archive, string name, string kind, string workspace)
    {
        var entry = archive.Entries.FirstOrDefault(item => item.FullName.Replace('\\', '/').Equals(name, StringComparison.OrdinalIgnoreCase));
        var fileName = entry is null ? string.Empty : Path.GetFileName(entry.FullName.Replace('\\', '/'));
        if (entry is null || entry.Length > MediaSecurityPolicy.MaximumBytes || string.IsNullOrWhiteSpace(fileName)) return null;
        var folder = Path.Combine(workspace, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, fileName);
        try
        {
            entry.ExtractToFile(target);
            if (!MediaSecurityPolicy.IsValidFile(target, kind)) return null;
            return kind switch
            {
                "audio" => _media.ImportAudioDeduplicated(target, fileName),
                "video" => _media.ImportVideoDeduplicated(target),
                _ => _media.ImportImageDeduplicated(target),
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or ArgumentException)
        {
            return null;
        }
    }

    private static string? ResolveBundled(string relative, string kind)
    {
        try
        {
            var full = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relative));
            return MediaSecurityPolicy.IsInsideTrustedRoot(full, MediaSecurityPolicy.ApplicationRoots()) && MediaSecurityPolicy.IsValidFile(full, kind)
                ? full
                : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or IOException) { return null; }
    }

    /// <summary>The name the user knows the file by, with the stored file's extension.</summary>
    private string PackageFileName(string path)
    {
        var name = string.Concat(_media.DisplayName(path).Select(character => Path.GetInvalidFileNameChars().Contains(character) || character is '/' or '\\' ? '_' : character)).Trim(' ', '.');
        return (string.IsNullOrWhiteSpace(name) ? "media" : name) + Path.GetExtension(path).ToLowerInvariant();
    }

    private static bool IsWebAddress(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
}
