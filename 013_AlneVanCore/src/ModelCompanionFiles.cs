/*
 * Finds the .index file paired with a .pth model, or returns null when no single match exists.
 */
namespace AlneVan.Core;

public static class ModelCompanionFiles
{
    public static string? FindIndex(string modelPath)
    {
        if (!Path.GetExtension(modelPath).Equals(".pth", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // A same-stem file wins first, e.g. voice.pth gives voice.index.
        var sameStem = Path.ChangeExtension(modelPath, ".index");
        if (File.Exists(sameStem))
        {
            return sameStem;
        }
        // Otherwise the folder's lone .index counts only when exactly one .pth sits there; Take(2)
        // stops once a second file shows up.
        var directory = Path.GetDirectoryName(Path.GetFullPath(modelPath));
        return directory is not null
            && Directory.Exists(directory)
            && Directory.EnumerateFiles(directory, "*.pth").Take(2).Count() == 1
            ? Directory.EnumerateFiles(directory, "*.index").Take(2).ToArray() is [var index] ? index : null
            : null;
    }
}
