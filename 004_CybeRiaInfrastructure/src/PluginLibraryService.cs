using System.IO.Compression;
using System.Text.Json;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

/// <summary>
/// The user's own plugin jars: each one lives in &lt;state&gt;/plugin-library/&lt;id&gt;/ as plugin.jar
/// with plugin.json and an optional illustration, and is copied to or removed from
/// &lt;server&gt;/plugins/&lt;ServerFileName&gt;.
/// </summary>
public sealed class PluginLibraryService : IPluginLibraryService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static readonly HashSet<string> ImageExtensions = [".png", ".jpg", ".jpeg", ".webp", ".gif"];

    public string RootDirectory { get; }
    public PluginLibraryService(string stateDirectory) => RootDirectory = Path.Combine(stateDirectory, "plugin-library");

    public async Task<IReadOnlyList<PluginLibraryItem>> LoadAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(RootDirectory);
        var items = new List<PluginLibraryItem>();
        foreach (var directory in Directory.EnumerateDirectories(RootDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var metadataPath = Path.Combine(directory, "plugin.json");
            if (!File.Exists(metadataPath) || !File.Exists(Path.Combine(directory, "plugin.jar"))) continue;
            try
            {
                await using var input = File.OpenRead(metadataPath);
                // One corrupt entry is skipped so it does not hide the rest of the library.
                if (await JsonSerializer.DeserializeAsync<PluginLibraryItem>(input, Options, cancellationToken) is { } item)
                {
                    item.LibraryDirectory = directory;
                    items.Add(item);
                }
            }
            catch (JsonException) { }
        }
        return [.. items.OrderByDescending(item => item.CreatedAtUtc)];
    }

    public async Task<PluginLibraryItem> ImportAsync(string name, string description, string jarPath, string? illustrationPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter a plugin name.", nameof(name));
        if (name.Trim().Length > 80) throw new ArgumentException("The plugin name must be 80 characters or fewer.", nameof(name));
        if (string.IsNullOrWhiteSpace(jarPath) || !File.Exists(jarPath)) throw new FileNotFoundException("Select a plugin .jar file.", jarPath);
        var source = Path.GetFullPath(jarPath.Trim());
        if (!Path.GetExtension(source).Equals(".jar", StringComparison.OrdinalIgnoreCase) || !IsPaperPlugin(source))
            throw new InvalidDataException("The selected file is not a Minecraft server plugin (a .jar with plugin.yml).");

        var item = new PluginLibraryItem
        {
            Name = name.Trim(),
            Description = description?.Trim() ?? string.Empty,
            ServerFileName = Path.GetFileName(source),
        };
        item.LibraryDirectory = Path.Combine(RootDirectory, item.Id);
        Directory.CreateDirectory(item.LibraryDirectory);
        try
        {
            await using (var input = File.OpenRead(source))
            await using (var output = File.Create(item.JarPath))
                await input.CopyToAsync(output, cancellationToken);
            if (!string.IsNullOrWhiteSpace(illustrationPath))
            {
                if (!File.Exists(illustrationPath)) throw new FileNotFoundException("The plugin illustration was not found.", illustrationPath);
                var extension = Path.GetExtension(illustrationPath).ToLowerInvariant();
                if (!ImageExtensions.Contains(extension)) throw new InvalidDataException("Choose a PNG, JPG, WEBP, or GIF illustration.");
                item.IllustrationFileName = "illustration" + extension;
                File.Copy(illustrationPath, item.IllustrationPath, true);
            }
            await using (var metadata = File.Create(Path.Combine(item.LibraryDirectory, "plugin.json")))
                await JsonSerializer.SerializeAsync(metadata, item, Options, cancellationToken);
            return item;
        }
        catch
        {
            // A failed import leaves no half-built library entry behind.
            Directory.Delete(item.LibraryDirectory, true);
            throw;
        }
    }

    public bool IsInstalled(PluginLibraryItem item, string serverDirectory)
    {
        try { return !string.IsNullOrWhiteSpace(serverDirectory) && File.Exists(ServerPluginPath(item, serverDirectory)); }
        catch (InvalidOperationException) { return false; }
    }

    public async Task InstallAsync(PluginLibraryItem item, string serverDirectory, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(serverDirectory) || !Directory.Exists(serverDirectory))
            throw new InvalidOperationException("Select a Minecraft server folder before adding a plugin.");
        if (!File.Exists(item.JarPath)) throw new FileNotFoundException("The plugin library copy is missing.", item.JarPath);
        var target = ServerPluginPath(item, serverDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Copied beside the target first and moved into place, so the server never sees half a jar.
        var staging = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var input = File.OpenRead(item.JarPath))
            await using (var output = File.Create(staging))
                await input.CopyToAsync(output, cancellationToken);
            File.Move(staging, target, true);
        }
        finally
        {
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    public Task RemoveFromServerAsync(PluginLibraryItem item, string serverDirectory, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(serverDirectory)) return Task.CompletedTask;
        var target = ServerPluginPath(item, serverDirectory);
        if (File.Exists(target)) File.Delete(target);
        return Task.CompletedTask;
    }

    /// <summary>
    /// &lt;server&gt;/plugins/&lt;ServerFileName&gt;; a file name with a directory part is refused, so
    /// nothing outside the plugins folder can be written or deleted.
    /// </summary>
    private static string ServerPluginPath(PluginLibraryItem item, string serverDirectory)
    {
        var leaf = Path.GetFileName(item.ServerFileName);
        if (string.IsNullOrWhiteSpace(leaf) || leaf != item.ServerFileName || !leaf.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The plugin file name is invalid.");
        return Path.Combine(Path.GetFullPath(serverDirectory), "plugins", leaf);
    }

    private static bool IsPaperPlugin(string jarPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(jarPath);
            return archive.GetEntry("plugin.yml") is not null || archive.GetEntry("paper-plugin.yml") is not null;
        }
        catch (InvalidDataException) { return false; }
    }
}
