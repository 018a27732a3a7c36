using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

/// <summary>
/// Publishes the overlay state to the cloud overlay server through the publisher socket, so the
/// hosted widget pages show it without reaching this machine. Each account has its own overlay id
/// and publisher token (kept in CloudOverlayIdentities, the token DPAPI-protected); the account
/// server grants each connection for the overlay id and the token's SHA-256.
/// </summary>
public sealed class CloudOverlayService : ICloudOverlayService
{
    public static readonly Uri DefaultBaseUri = new(LocalAlertSocket.Origin);
    private static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromSeconds(60);
    private readonly ApplicationSettings _settings;
    private readonly string _assetCachePath;
    private readonly Func<string, string, CancellationToken, Task<OverlayPublishGrant?>> _publicationGrantAsync;
    private readonly Func<string> _currentUserIdProvider;
    private readonly OverlayPublisherSocket _socket;
    private readonly OverlayPublishQueue _queue = new();
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly SemaphoreSlim _assetGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly HttpClient _http = new();
    /// <summary>
    /// Replaced, never changed in place, so the publisher reads it without a lock.
    /// </summary>
    private Dictionary<string, CloudOverlayAsset>? _assets;
    private Func<string>? _stateProvider;
    private Uri? _localOverlayUri;
    private Task _worker = Task.CompletedTask;
    private string _publisherToken = string.Empty;
    private volatile bool _accountChanged;
    private volatile bool _denied;

    public CloudOverlayService(
        ApplicationSettings settings,
        string assetCachePath,
        Func<string, string, CancellationToken, Task<OverlayPublishGrant?>> publicationGrantAsync,
        Func<string> currentUserIdProvider,
        Uri? publicBaseUri = null)
    {
        _settings = settings;
        _assetCachePath = assetCachePath;
        _publicationGrantAsync = publicationGrantAsync;
        _currentUserIdProvider = currentUserIdProvider;
        PublicBaseUri = publicBaseUri ?? DefaultBaseUri;
        // A viewer opening the page gets the current state rather than waiting for a change.
        _socket = new OverlayPublisherSocket(RequestSync);
    }

    public string OverlayId => _settings.CloudOverlayId;
    public Uri PublicBaseUri { get; }

    public Uri GetWidgetUri(string widget, bool preview = false) =>
        new(PublicBaseUri, $"overlay/{Uri.EscapeDataString(OverlayId)}/{Uri.EscapeDataString(widget)}{(preview ? "?preview=1" : "")}");

    /// <summary>
    /// Returns at once; the publisher asks for a grant, connects and publishes the state in the
    /// background, and reconnects after a failure.
    /// </summary>
    public async Task StartAsync(Func<string> stateProvider, Uri localOverlayUri, CancellationToken cancellationToken = default)
    {
        if (_stateProvider is not null) return;
        await _assetGate.WaitAsync(cancellationToken);
        try { await LoadAssetsAsync(cancellationToken); }
        finally { _assetGate.Release(); }
        _localOverlayUri = localOverlayUri;
        _stateProvider = stateProvider;
        _worker = Task.Run(() => PublishAsync(_stop.Token), CancellationToken.None);
    }

    public void RequestSync() => RequestSync(OverlaySyncKind.Configuration);

    public void RequestSync(OverlaySyncKind kind)
    {
        if (_stateProvider is not { } provider) return;
        _queue.Request(kind, provider, DateTimeOffset.UtcNow);
        Wake();
    }

    /// <summary>
    /// The publisher reconnects with the identity and grant of the account now signed in.
    /// </summary>
    public void AccountChanged()
    {
        _accountChanged = true;
        _denied = false;
        Wake();
    }

    /// <summary>
    /// Fetches an image from the local overlay server, converts it with OverlayIconOptimizer and
    /// keeps it in the asset cache file; published states then carry it inline instead of the
    /// local path.
    /// </summary>
    public async Task PrepareMediaAsync(string localUrl, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report(0);
        var source = Uri.TryCreate(localUrl, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(_localOverlayUri ?? throw new InvalidOperationException("The cloud overlay has not started."), localUrl);
        using var response = await _http.GetAsync(source, cancellationToken);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        progress?.Report(50);
        if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            await _assetGate.WaitAsync(cancellationToken);
            try
            {
                var assets = await LoadAssetsAsync(cancellationToken);
                if (!assets.TryGetValue(source.AbsolutePath, out var cached) ||
                    cached.Sha256 != hash || cached.Variant != OverlayIconOptimizer.Variant)
                {
                    var optimized = OverlayIconOptimizer.Optimize(bytes, cancellationToken);
                    var type = optimized.IsWebp ? "image/webp" : contentType;
                    var next = new Dictionary<string, CloudOverlayAsset>(assets)
                    {
                        [source.AbsolutePath] = new(OverlayIconOptimizer.Variant, hash,
                            $"data:{type};base64,{Convert.ToBase64String(optimized.Bytes)}"),
                    };
                    var temporary = _assetCachePath + ".tmp";
                    await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(next), cancellationToken);
                    File.Move(temporary, _assetCachePath, true);
                    _assets = next;
                    RequestSync();
                }
            }
            finally { _assetGate.Release(); }
        }
        progress?.Report(100);
    }

    private async Task<Dictionary<string, CloudOverlayAsset>> LoadAssetsAsync(CancellationToken cancellationToken)
    {
        if (_assets is not null) return _assets;
        try
        {
            _assets = File.Exists(_assetCachePath)
                ? JsonSerializer.Deserialize<Dictionary<string, CloudOverlayAsset>>(await File.ReadAllTextAsync(_assetCachePath, cancellationToken))
                : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException) { }
        return _assets ??= [];
    }

    private async Task PublishAsync(CancellationToken cancellationToken)
    {
        var provider = _stateProvider!;
        var retryDelay = TimeSpan.FromSeconds(1);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (_accountChanged)
                {
                    _accountChanged = false;
                    _socket.Disconnect();
                    _queue.Clear();
                }
                if (!_socket.Connected)
                {
                    // Nothing is published while signed out, after the account refused a grant or
                    // when the server has no publisher endpoint, until the account changes.
                    if (_denied || _socket.Unsupported || string.IsNullOrEmpty(_currentUserIdProvider()))
                    {
                        await _wake.WaitAsync(Timeout.Infinite, cancellationToken);
                        continue;
                    }
                    if (!await ConnectAsync(cancellationToken)) continue;
                    // A new connection starts from the full state.
                    _queue.Request(OverlaySyncKind.Configuration, provider, DateTimeOffset.UtcNow);
                    retryDelay = TimeSpan.FromSeconds(1);
                }
                var now = DateTimeOffset.UtcNow;
                if (_queue.TryTakeItem(provider, now, out var item, out var wait))
                {
                    try { await _socket.SendAsync(WithPreparedMedia(item!.Source), cancellationToken); }
                    catch (Exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        _queue.Retry(item!, provider, DateTimeOffset.UtcNow);
                        throw;
                    }
                }
                else
                {
                    await _wake.WaitAsync(wait < TimeSpan.Zero && wait != Timeout.InfiniteTimeSpan ? TimeSpan.Zero : wait, cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("Cloud overlay publishing failed ({0}).", exception.Message);
                _socket.Disconnect();
                try { await Task.Delay(retryDelay, cancellationToken); }
                catch (OperationCanceledException) { return; }
                retryDelay = TimeSpan.FromTicks(Math.Min(MaximumRetryDelay.Ticks, retryDelay.Ticks * 2));
            }
        }
    }

    /// <summary>
    /// Asks the account for a grant for this overlay and the token's hash, then connects. A null
    /// grant means the account may not publish.
    /// </summary>
    private async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        SelectIdentity();
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(_publisherToken)));
        var grant = await _publicationGrantAsync(OverlayId, hash, cancellationToken);
        if (grant is null)
        {
            _denied = true;
            return false;
        }
        return await _socket.ConnectAsync(PublicBaseUri, OverlayId, _publisherToken, grant.Token, cancellationToken);
    }

    /// <summary>
    /// Makes the current account's identity the active overlay, creating one on first use. A token
    /// saved in CloudOverlayPublisherToken before identities were kept per account moves into its
    /// owner's identity.
    /// </summary>
    private void SelectIdentity()
    {
        var user = _currentUserIdProvider();
        if (_settings.CloudOverlayPublisherToken.Length > 0 && _settings.CloudOverlayId.Length > 0)
        {
            _settings.CloudOverlayIdentities[_settings.CloudOverlayOwnerId] = new()
            {
                Id = _settings.CloudOverlayId,
                ProtectedPublisherToken = Protect(_settings.CloudOverlayPublisherToken),
            };
            _settings.CloudOverlayPublisherToken = string.Empty;
        }
        if (!_settings.CloudOverlayIdentities.TryGetValue(user, out var identity) ||
            identity.Id.Length == 0 ||
            Unprotect(identity.ProtectedPublisherToken) is not { Length: > 0 } token)
        {
            token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            identity = new()
            {
                Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                ProtectedPublisherToken = Protect(token),
            };
            _settings.CloudOverlayIdentities[user] = identity;
        }
        _settings.CloudOverlayId = identity.Id;
        _settings.CloudOverlayOwnerId = user;
        _publisherToken = token;
    }

    /// <summary>
    /// DPAPI exists only on Windows, where the program runs; elsewhere the token is kept as it is.
    /// </summary>
    private static string Protect(string token) =>
        OperatingSystem.IsWindows()
            ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser))
            : token;

    /// <summary>
    /// A token protected for another Windows user or damaged gives null, so a new identity is made.
    /// </summary>
    private static string? Unprotect(string value)
    {
        if (!OperatingSystem.IsWindows()) return value;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); }
        catch (Exception exception) when (exception is CryptographicException or FormatException) { return null; }
    }

    /// <summary>
    /// Local media paths that PrepareMediaAsync cached are replaced by their inline copies.
    /// </summary>
    private string WithPreparedMedia(string state)
    {
        if (_assets is not { Count: > 0 } assets) return state;
        var root = JsonNode.Parse(state);
        Replace(root);
        return root?.ToJsonString() ?? state;

        void Replace(JsonNode? node)
        {
            if (node is JsonObject obj)
            {
                foreach (var key in obj.Select(pair => pair.Key).ToArray())
                {
                    if (Cached(obj[key]) is { } inline) obj[key] = inline;
                    else Replace(obj[key]);
                }
            }
            else if (node is JsonArray array)
            {
                for (var index = 0; index < array.Count; index++)
                {
                    if (Cached(array[index]) is { } inline) array[index] = inline;
                    else Replace(array[index]);
                }
            }
        }

        string? Cached(JsonNode? node) =>
            node is JsonValue value && value.TryGetValue<string>(out var text) &&
            (text.StartsWith("/media/", StringComparison.Ordinal) || text.StartsWith("/assets/", StringComparison.Ordinal)) &&
            assets.TryGetValue(text.Split('?')[0], out var asset)
                ? asset.DataUri
                : null;
    }

    private void Wake()
    {
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        Wake();
        try { await _worker; }
        catch (OperationCanceledException) { }
        await _socket.DisposeAsync();
        _http.Dispose();
        _stop.Dispose();
    }

    private sealed record CloudOverlayAsset(string Variant, string Sha256, string DataUri);
}
