using System.Text.RegularExpressions;

namespace CybeRia.Infrastructure;

/// <summary>
/// Finds the Java runtime that a Store install keeps under its runtimes folder, one runtime per
/// subfolder (for example "jdk-21.0.5+11-jre"), each with a "release" file and bin/java.
/// </summary>
public sealed class JavaRuntimeProvisioner
{
    private readonly string _runtimesDirectory;

    public JavaRuntimeProvisioner(string runtimesDirectory)
    {
        _runtimesDirectory = runtimesDirectory;
    }

    /// <summary>
    /// Paper 1.20.5 and later need Java 21, 1.18 to 1.20.4 need Java 17, older servers Java 8.
    /// </summary>
    public static int RequiredJavaMajor(string minecraftVersion) =>
        Version.TryParse(minecraftVersion, out var version)
            ? version >= new Version(1, 20, 5) ? 21 : version >= new Version(1, 18) ? 17 : 8
            : 21;

    /// <summary>
    /// Returns the java executable of the newest runtime in the folder that is at least the major
    /// version the server needs.
    /// </summary>
    public Task<string> PrepareAsync(string minecraftVersion, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var required = RequiredJavaMajor(minecraftVersion);
        var executable = OperatingSystem.IsWindows() ? "java.exe" : "java";
        var best = (Directory.Exists(_runtimesDirectory)
                ? Directory.EnumerateDirectories(_runtimesDirectory)
                : [])
            .Select(directory => (Path: Path.Combine(directory, "bin", executable), Major: ReadMajor(directory)))
            .Where(runtime => runtime.Major >= required && File.Exists(runtime.Path))
            .OrderByDescending(runtime => runtime.Major)
            .FirstOrDefault();
        return best.Path is null
            ? throw new InvalidOperationException($"No Java {required} runtime was found in {_runtimesDirectory}.")
            : Task.FromResult(best.Path);
    }

    /// <summary>
    /// Reads JAVA_VERSION from the runtime's release file: "1.8.0_402" gives 8, "21.0.5" gives 21.
    /// A runtime without a readable release file counts as 0 and is skipped.
    /// </summary>
    private static int ReadMajor(string directory)
    {
        var release = Path.Combine(directory, "release");
        if (!File.Exists(release)) return 0;
        var match = Regex.Match(File.ReadAllText(release), "JAVA_VERSION=\"(?:1\\.)?(\\d+)");
        return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }
}
