/*
 * Describes one saved world in a local library, with its snapshot, illustration and server folder
 * paths derived from other fields. LibraryDirectory is excluded from JSON, so after
 * deserialization it is empty until set, and the derived paths are then relative.
 */
namespace CybeRia.Core;

using System;
using System.IO;
using System.Text.Json.Serialization;

public sealed class WorldLibraryItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string IllustrationFileName { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    [JsonIgnore]
    public string LibraryDirectory { get; set; } = "";
    public string ManagedFolderName { get; set; } = "";
    public string ManagedServerDirectory { get; set; } = "";
    public long? Seed { get; set; }
    public bool IsGeneratedTemplate { get; set; }
    public long SizeBytes { get; set; }
    [JsonIgnore]
    public string SnapshotDirectory => Path.Combine(LibraryDirectory, "world");
    [JsonIgnore]
    public string IllustrationPath => string.IsNullOrWhiteSpace(IllustrationFileName)
        ? ""
        : Path.Combine(LibraryDirectory, IllustrationFileName);
    [JsonIgnore]
    public string ServerFolderName => string.IsNullOrEmpty(ManagedFolderName)
        ? "cyberia-world-" + Id[..Math.Min(8, Id.Length)]
        : ManagedFolderName;
}
