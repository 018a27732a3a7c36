using System.IO;
using AlneVan.Core;

namespace AlneVan.UI;

/// <summary>
/// Voice pictures chosen by the user are copied into one managed folder, so a profile never points
/// at a file the user may move or delete. Only files inside that folder are ever removed.
/// </summary>
public static class VoiceArtwork
{
    private static string Folder => Path.Combine(AppPaths.Data, "Artwork");

    public static string Store(string sourceImage)
    {
        Directory.CreateDirectory(Folder);
        var target = Path.Combine(Path.GetFullPath(Folder), Guid.NewGuid().ToString("N") + Path.GetExtension(sourceImage).ToLowerInvariant());
        File.Copy(sourceImage, target);
        return target;
    }

    public static void RemoveManaged(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // The trailing separator keeps a sibling such as "ArtworkX" from passing the prefix check.
        var root = Path.GetFullPath(Folder) + Path.DirectorySeparatorChar;
        var file = Path.GetFullPath(path);
        if (file.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(file)) File.Delete(file);
    }
}
