using System.Security.Cryptography;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

/// <summary>A catalogue plugin of the GAME category found in the server's plugins folder.</summary>
public sealed record InstalledOfficialGame(string Name, string Path);

/// <summary>
/// Installs catalogue plugins into &lt;server&gt;/plugins and keeps the installed ones at the
/// catalogue's release. Every jar comes through IAccountService.DownloadPluginAsync with the
/// catalogue's SHA-256, into a temporary file that replaces the target only when complete.
/// </summary>
public sealed class OfficialPluginUpdateService
{
    private readonly IAccountService _account;
    private readonly Func<bool> _isServerRunning;

    public OfficialPluginUpdateService(IAccountService account, Func<bool> isServerRunning)
    {
        _account = account;
        _isServerRunning = isServerRunning;
    }

    /// <summary>
    /// The catalogue games on the server other than excludeId; files named in protectedNames (the
    /// user's own library plugins) are never reported.
    /// </summary>
    public Task<IReadOnlyList<InstalledOfficialGame>> InstalledGamesAsync(
        IReadOnlyList<OfficialPluginCatalogItem> catalog,
        string serverDirectory,
        string excludeId,
        string[] protectedNames)
    {
        IReadOnlyList<InstalledOfficialGame> games = string.IsNullOrWhiteSpace(serverDirectory) ? [] : catalog
            .Where(item => item.Category.Equals("GAME", StringComparison.OrdinalIgnoreCase) && !item.Id.Equals(excludeId, StringComparison.OrdinalIgnoreCase))
            .Select(item => (item, path: PluginPath(serverDirectory, item.FileName)))
            .Where(entry => entry.path is not null && File.Exists(entry.path) && !IsProtected(entry.path, protectedNames))
            .Select(entry => new InstalledOfficialGame(entry.item.Name, entry.path!))
            .ToArray();
        return Task.FromResult(games);
    }

    /// <summary>
    /// Downloads the plugin into the plugins folder, then removes the games it replaces.
    /// </summary>
    public async Task InstallGameAsync(
        OfficialPluginCatalogItem item,
        string serverDirectory,
        IReadOnlyList<InstalledOfficialGame> replace,
        string[] protectedNames,
        CancellationToken cancellationToken = default)
    {
        if (!item.HasJar) throw new InvalidOperationException("This plugin has no server file yet.");
        var target = PluginPath(serverDirectory, item.FileName)
            ?? throw new InvalidOperationException("Select a Minecraft server folder before adding a plugin.");
        // A running server holds its plugin jars open, so games are only swapped while it is stopped.
        if (replace.Count > 0 && _isServerRunning())
            throw new InvalidOperationException("Stop the Minecraft server before replacing installed games.");
        await DownloadAsync(item, target, cancellationToken);
        foreach (var game in replace)
        {
            if (!game.Path.Equals(target, StringComparison.OrdinalIgnoreCase) && !IsProtected(game.Path, protectedNames) && File.Exists(game.Path))
                File.Delete(game.Path);
        }
    }

    /// <summary>
    /// Brings every installed catalogue plugin that the plan allows to the catalogue's release
    /// (its SHA-256 differs from the file's) and returns one line per update or failed download. Nothing is touched
    /// while the server runs.
    /// </summary>
    public async Task<IEnumerable<string>> SynchronizeAsync(
        IReadOnlyList<OfficialPluginCatalogItem> catalog,
        string serverDirectory,
        PlanLimits plan,
        CancellationToken cancellationToken = default)
    {
        var changes = new List<string>();
        if (_isServerRunning()) return changes;
        foreach (var item in catalog)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = PluginPath(serverDirectory, item.FileName);
            if (!item.HasJar || string.IsNullOrWhiteSpace(item.JarSha256) || target is null || !File.Exists(target)
                || PlanPolicy.ForCode(item.RequiredPlan).Rank > plan.Rank)
                continue;
            if (Sha256(target).Equals(item.JarSha256.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                await DownloadAsync(item, target, cancellationToken);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // One refused or failed download is reported and the others still update.
                changes.Add($"Could not update {item.Name}: {error.Message}");
                continue;
            }
            changes.Add(string.IsNullOrWhiteSpace(item.Version)
                ? $"Updated {item.Name}."
                : $"Updated {item.Name} to {item.Version}.");
        }
        return changes;
    }

    private async Task DownloadAsync(OfficialPluginCatalogItem item, string target, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The ".download" name is not a jar, so the server never loads a partial file.
        var temp = Path.Combine(Path.GetDirectoryName(target)!, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".download");
        try
        {
            await _account.DownloadPluginAsync(item.Id, temp, item.JarSha256, cancellationToken);
            File.Move(temp, target, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>&lt;server&gt;/plugins/&lt;file name part of the catalogue entry&gt;, or null when either is blank.</summary>
    private static string? PluginPath(string serverDirectory, string fileName)
    {
        var leaf = Path.GetFileName(fileName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(serverDirectory) || string.IsNullOrWhiteSpace(leaf)) return null;
        return Path.Combine(Path.GetFullPath(serverDirectory), "plugins", leaf);
    }

    private static bool IsProtected(string path, string[] protectedNames)
        => protectedNames.Any(name => Path.GetFileName(path).Equals(name, StringComparison.OrdinalIgnoreCase));

    private static string Sha256(string path)
    {
        using var input = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(input));
    }
}
