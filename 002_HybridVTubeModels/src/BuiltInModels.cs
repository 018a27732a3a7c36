/*
 * Installs bundled models into a ModelRepository by copying each listed ID folder from a source
 * root. A model is skipped when its model.json is missing or its destination already exists. A
 * manifest whose ID differs ordinally from the folder name aborts the install with an exception.
 * Files are copied into a uniquely named folder under Cache and then moved into place, so a failed
 * copy leaves no partial destination.
 */
using System.Text.Json.Serialization;
namespace HybridVTube.Models;
public static class BuiltInModels
{
    public static IReadOnlyList<string> Ids { get; } = ["f34e9ac2f5cd4fd29010fb82b06d6941", "fec81b023d5e4368b22a81a47e7090b3"];
    public static bool Contains(string id) => Ids.Contains(id, StringComparer.OrdinalIgnoreCase);
    public static async Task InstallDefaultsAsync(this ModelRepository repository, string sourceRoot)
    {
        foreach (var id in Ids)
        {
            var source = Path.Combine(sourceRoot, id);
            var destination = repository.DirectoryFor(id);
            var manifest = Path.Combine(source, "model.json");
            if (!File.Exists(manifest) || Directory.Exists(destination)) continue;
            var model = await repository.LoadFileAsync(manifest);
            if (!string.Equals(id, model.Id, StringComparison.Ordinal)) throw new InvalidDataException("Unexpected built-in model ID.");
            var temp = Path.Combine(repository.Root, "Cache", "default-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
            // The finally block deletes the temporary folder after a failed copy, or when the move
            // is skipped because the destination appeared in the meantime.
            try { foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)) { var rel = Path.GetRelativePath(source, file); var target = Path.Combine(temp, rel); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target); } if (!Directory.Exists(destination)) Directory.Move(temp, destination); }
            finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
        }
    }
}
