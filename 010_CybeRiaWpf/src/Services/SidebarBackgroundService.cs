using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using CybeRia.Infrastructure;

namespace CybeRia.Wpf.Services;

/// <summary>A sidebar background ready to show: a local file, the dim over it and the loop length.</summary>
public sealed record SidebarBackgroundAsset(string Path, double DimOpacity, double DurationSeconds);

/// <summary>
/// Fetches the sidebar background that the account server publishes, downloads its media once,
/// checks size and SHA-256, and keeps it under the state folder so the next start shows it before
/// the server answers.
/// </summary>
public sealed class SidebarBackgroundService : IDisposable
{
    private const string ConfigPath = "api/app/sidebar-background";
    private readonly string _directory;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _shutdown = new();

    public SidebarBackgroundService(string stateDirectory)
    {
        _directory = Path.Combine(stateDirectory, "ServerCache", "Sidebar");
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Shows the cached background first, then asks the server. A disabled background is applied as
    /// an empty path; a failed request or download keeps what is shown. Nothing is thrown.
    /// </summary>
    public async Task LoadAsync(string serverUrl, Action<SidebarBackgroundAsset> apply)
    {
        var cancellationToken = _shutdown.Token;
        var cached = ReadCachedConfig();
        SidebarBackgroundAsset? shown = null;
        if (cached is not null && Resolve(cached) is { } cachedAsset)
        {
            shown = cachedAsset;
            apply(cachedAsset);
        }
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var server) || server.Scheme is not ("http" or "https")) return;
        try
        {
            var config = await _http.GetFromJsonAsync<SidebarBackgroundConfig>(
                new Uri(WithTrailingSlash(server), ConfigPath), new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellationToken);
            if (config is null) return;
            if (!config.Enabled)
            {
                WriteCachedConfig(config);
                if (shown is not null) apply(new SidebarBackgroundAsset(string.Empty, config.DimOpacity, 0));
                return;
            }
            var target = MediaPath(config);
            if (target is null) return;
            // Either check leaves a file whose size and hash match, so it is not hashed again below.
            if (!IsCached(target, config)) await DownloadAsync(new Uri(WithTrailingSlash(server), config.MediaUrl), target, config, cancellationToken);
            WriteCachedConfig(config);
            if (Asset(target, config) is { } asset && asset != shown) apply(asset);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or InvalidDataException
            or UnauthorizedAccessException or NotSupportedException or UriFormatException or OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Reads at most the announced size plus one byte, so a larger answer is refused without being
    /// stored; the file is moved into place only after its hash matched.
    /// </summary>
    private async Task DownloadAsync(Uri source, string target, SidebarBackgroundConfig config, CancellationToken cancellationToken)
    {
        if (source.Scheme is not ("http" or "https")) throw new InvalidDataException("The background address is not a web address.");
        Directory.CreateDirectory(_directory);
        var temporary = target + ".download";
        try
        {
            using (var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var output = File.Create(temporary);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    if (total > config.SizeBytes) throw new InvalidDataException("The background is larger than announced.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
            if (!IsCached(temporary, config)) throw new InvalidDataException("The background does not match its checksum.");
            File.Move(temporary, target, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>The cached file for a config, or null when the config names no usable media.</summary>
    private string? MediaPath(SidebarBackgroundConfig config)
    {
        var extension = config.MediaType.Trim().ToLowerInvariant() switch
        {
            "video/mp4" or "video" or "mp4" => ".mp4",
            "image/gif" or "gif" => ".gif",
            "image/png" or "png" => ".png",
            "image/jpeg" or "jpeg" or "jpg" => ".jpg",
            "image/webp" or "webp" => ".webp",
            _ => null
        };
        var sha256 = config.Sha256.Trim();
        if (extension is null || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit) ||
            config.SizeBytes <= 0 || config.SizeBytes > MediaSecurityPolicy.MaximumBytes || string.IsNullOrWhiteSpace(config.MediaUrl))
            return null;
        return Path.Combine(_directory, sha256.ToLowerInvariant() + extension);
    }

    private static bool IsCached(string path, SidebarBackgroundConfig config)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != config.SizeBytes) return false;
        using var stream = info.OpenRead();
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(config.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private SidebarBackgroundAsset? Resolve(SidebarBackgroundConfig config) =>
        config.Enabled && MediaPath(config) is { } path && IsCached(path, config) ? Asset(path, config) : null;

    /// <summary>The asset of a cached file whose size and hash were checked.</summary>
    private static SidebarBackgroundAsset? Asset(string path, SidebarBackgroundConfig config)
    {
        var kind = Path.GetExtension(path) == ".mp4" ? "video" : "image";
        if (!MediaSecurityPolicy.IsValidFile(path, kind)) return null;
        return new SidebarBackgroundAsset(path, Math.Clamp(config.DimOpacity, 0, 1), Math.Max(0, config.DurationSeconds));
    }

    private SidebarBackgroundConfig? ReadCachedConfig()
    {
        try
        {
            var path = Path.Combine(_directory, "config.json");
            return File.Exists(path) ? JsonSerializer.Deserialize<SidebarBackgroundConfig>(File.ReadAllText(path)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private void WriteCachedConfig(SidebarBackgroundConfig config)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(Path.Combine(_directory, "config.json"), JsonSerializer.Serialize(config));
    }

    private static Uri WithTrailingSlash(Uri server) =>
        server.AbsoluteUri.EndsWith('/') ? server : new Uri(server.AbsoluteUri + "/");

    public void Dispose()
    {
        _shutdown.Cancel();
        _http.Dispose();
        _shutdown.Dispose();
    }
}
