using System.IO.Compression;
using System.Text.RegularExpressions;

namespace CybeRia.Infrastructure;

/// <summary>A Paper server jar in the server folder; Version is the Minecraft version it runs.</summary>
public sealed record PaperJarChoice(string Path, string FileName, string Version);

/// <summary>
/// The Paper jars at the top of a server folder, recognised by their release name
/// "paper-&lt;minecraft version&gt;-&lt;build&gt;.jar" (for example paper-1.21.11-132.jar).
/// </summary>
public static partial class PaperJarCatalog
{
    [GeneratedRegex(@"^paper-(?<version>\d+(?:\.\d+){1,2})-(?<build>\d+)\.jar$", RegexOptions.IgnoreCase)]
    private static partial Regex ReleaseName();

    /// <summary>Newest Minecraft version first, and within one version the newest build.</summary>
    public static IEnumerable<PaperJarChoice> List(string serverDirectory)
    {
        if (string.IsNullOrWhiteSpace(serverDirectory) || !Directory.Exists(serverDirectory)) return [];
        return Directory.EnumerateFiles(serverDirectory, "*.jar", SearchOption.TopDirectoryOnly)
            .Select(path => (path, match: ReleaseName().Match(System.IO.Path.GetFileName(path))))
            .Where(entry => entry.match.Success)
            .OrderByDescending(entry => Version.Parse(entry.match.Groups["version"].Value))
            .ThenByDescending(entry => int.Parse(entry.match.Groups["build"].Value))
            .Select(entry => new PaperJarChoice(entry.path, System.IO.Path.GetFileName(entry.path), entry.match.Groups["version"].Value))
            .ToArray();
    }

    /// <summary>Copies a Paper jar into the server folder (creating it) and returns its entry.</summary>
    public static async Task<PaperJarChoice> ImportAsync(string jarPath, string serverDirectory, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(serverDirectory)) throw new InvalidOperationException("Select a Minecraft server folder first.");
        if (!File.Exists(jarPath)) throw new FileNotFoundException("The selected jar was not found.", jarPath);
        var fileName = System.IO.Path.GetFileName(jarPath);
        var match = ReleaseName().Match(fileName);
        if (!match.Success || !IsArchive(jarPath))
            throw new InvalidDataException("Choose a Paper server jar named like paper-1.21.11-132.jar.");
        Directory.CreateDirectory(serverDirectory);
        var target = System.IO.Path.Combine(System.IO.Path.GetFullPath(serverDirectory), fileName);
        if (!System.IO.Path.GetFullPath(jarPath).Equals(target, StringComparison.OrdinalIgnoreCase))
        {
            var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var input = File.OpenRead(jarPath))
                await using (var output = File.Create(temp))
                    await input.CopyToAsync(output, cancellationToken);
                File.Move(temp, target, true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        return new PaperJarChoice(target, fileName, match.Groups["version"].Value);
    }

    private static bool IsArchive(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            return true;
        }
        catch (InvalidDataException) { return false; }
    }
}
