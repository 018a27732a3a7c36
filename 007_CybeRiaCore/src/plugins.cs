/*
 * Models plugins in three forms: a locally stored plugin, a catalog entry and a command listed
 * under a catalog entry. The local item derives its jar and illustration paths from
 * LibraryDirectory, which is excluded from JSON and must be set after loading for those paths to
 * be absolute. The catalog entry carries file sizes, a jar hash, release verification fields, a
 * lock flag and its commands. The command type picks a display name from whichever text field is
 * filled.
 */
namespace CybeRia.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

public sealed class PluginLibraryItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string ServerFileName { get; set; } = "";
    public string IllustrationFileName { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    [JsonIgnore] public string LibraryDirectory { get; set; } = "";
    /// <summary>
    /// The jar is always named plugin.jar inside LibraryDirectory, whatever ServerFileName holds.
    /// </summary>
    [JsonIgnore] public string JarPath => Path.Combine(LibraryDirectory, "plugin.jar");
    /// <summary>
    /// A blank or whitespace file name yields an empty path rather than the directory itself.
    /// </summary>
    [JsonIgnore] public string IllustrationPath => string.IsNullOrWhiteSpace(IllustrationFileName) ? "" : Path.Combine(LibraryDirectory, IllustrationFileName);
}

public sealed class OfficialPluginCatalogItem
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Description { get; set; } = "";
    public string RequiredPlan { get; set; } = "";
    public string Category { get; set; } = "";
    public string Version { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string IllustrationUrl { get; set; } = "";
    public string PresetFileName { get; set; } = "";
    public bool HasJar { get; set; }
    public bool HasPreset { get; set; }
    public long PresetSizeBytes { get; set; }
    public long JarSizeBytes { get; set; }
    public string JarSha256 { get; set; } = "";
    public bool SecurityEnabled { get; set; }
    public int SecurityIntegrationVersion { get; set; }
    public string ReleaseKeyId { get; set; } = "";
    public string MinimumBridgeVersion { get; set; } = "";
    public DateTime? ReleaseVerifiedAt { get; set; }
    public string ReleaseVerificationStatus { get; set; } = "";
    public string ReleaseBuildId { get; set; } = "";
    public string ReleaseManifestSha256 { get; set; } = "";
    public bool IsLocked { get; set; }
    /// <summary>
    /// Starts as an empty list so callers can enumerate it without a null check.
    /// </summary>
    public List<PluginCommandCatalogItem> Commands { get; set; } = new();
}

public sealed class PluginCommandCatalogItem
{
    public string Id { get; set; } = "";
    public string Syntax { get; set; } = "";
    public string FunctionName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Example { get; set; } = "";
    public bool ShowInLibrary { get; set; } = true;
    public bool ShowInWeb { get; set; } = true;
    public string IllustrationSha256 { get; set; } = "";
    public string IllustrationUrl { get; set; } = "";
    public string ThumbnailUrl { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Prefers the trimmed FunctionName, then the trimmed Description, then Syntax untrimmed; e.g.
    /// FunctionName " " with Description " Spawn mob " gives "Spawn mob".
    /// </summary>
    [JsonIgnore] public string LibraryName => string.IsNullOrWhiteSpace(FunctionName) ? string.IsNullOrWhiteSpace(Description) ? Syntax : Description.Trim() : FunctionName.Trim();
}
