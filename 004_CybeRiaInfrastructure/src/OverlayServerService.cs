/*
 * A local HTTP server bound to loopback that serves browser overlay pages, a cached JSON state
 * snapshot, a short list of recent alert events, and media files registered under hashed tokens.
 * StartAsync binds the first free port, builds a URL that carries a random capability, and starts
 * an accept loop. Each request passes a gate of eight concurrent handlers, then HandleAsync checks
 * host, client address, Origin, method and capability before routing on the path. Publish and
 * GetMediaUrl fill the event queue and the token-to-file map that later requests read from. JSON
 * sent to pages has its /assets/ and /media/ strings rewritten to carry the capability. StopAsync
 * closes the listener and clears the media map and state cache, but keeps the capability and the
 * event queue.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

/// <summary>
/// Holds one listener at a time. Publish and GetMediaUrl can be called whether or not the server is
/// running, because the queue and the media map exist from construction.
/// </summary>
public sealed class OverlayServerService : IOverlayServerService, IAsyncDisposable
{
    /// <summary>
    /// Incremented atomically in Publish, so the first event gets 1. StopAsync never resets it, so
    /// sequences keep rising across restarts. The overlay page uses this value to tell a new newest
    /// event from one it has already seen.
    /// </summary>
    private long _eventSequence;
    /// <summary>
    /// Stopwatch timestamp taken when the state snapshot was last built. Zero means there is no
    /// snapshot, and GetCachedState always rebuilds in that case. StopAsync restores zero.
    /// </summary>
    private long _cachedStateAt;
    /// <summary>
    /// Full paths produced once by the constructor. Every local media path is tested against them
    /// in GetMediaUrl, ResolveRegisteredPreviewMedia, the /media/ route and WriteFileAsync.
    /// </summary>
    private readonly string[] _trustedMediaRoots;
    /// <summary>
    /// Set only after Start succeeds in StartAsync, and nulled by StopAsync. IsRunning reads its
    /// IsListening flag.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Linked to the caller's token in StartAsync, so cancelling that token also ends the accept
    /// loop and any in-flight handlers.
    /// </summary>
    private CancellationTokenSource? _shutdown;
    /// <summary>
    /// Supplies the raw state JSON that GetCachedState parses. A second StartAsync call while
    /// running keeps the first provider.
    /// </summary>
    private Func<string>? _stateProvider;
    /// <summary>
    /// The accept loop task, which StopAsync awaits after closing the listener.
    /// </summary>
    private Task? _loop;
    /// <summary>
    /// Oldest-first queue of published events. Publish trims it back to 30 after each enqueue, and
    /// /api/events and RecentEvents return snapshots of it.
    /// </summary>
    private readonly ConcurrentQueue<OverlayPublishedEvent> _events = new();
    /// <summary>
    /// Maps a 24-character token to a full file path. The case-insensitive comparer lets a token
    /// resolve whatever letter case the URL uses. Entries are added by GetMediaUrl and removed only
    /// by StopAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _media = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets at most eight requests run HandleAsync at once. Requests beyond that wait in
    /// HandleBoundedAsync for up to ten seconds.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(8, 8);
    /// <summary>
    /// Guards the three state-cache fields so a reader never sees a payload paired with another
    /// payload's ETag.
    /// </summary>
    private readonly object _stateCacheLock = new();
    private string _cachedState = "{}";
    /// <summary>
    /// Kept in quoted form, because HTTP entity tags are quoted strings and clients echo them back
    /// unchanged in If-None-Match.
    /// </summary>
    private string _cachedStateEtag = "\"empty\"";
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, created once per instance. Because
    /// StopAsync does not replace it, overlay URLs handed out before a restart still authenticate
    /// afterwards.
    /// </summary>
    private readonly string _capability = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Passing null uses MediaSecurityPolicy.ApplicationRoots(). Each root is run through
    /// Path.GetFullPath, so relative roots are resolved against the current directory at
    /// construction time, and an input that GetFullPath rejects makes the constructor throw.
    /// </summary>
    public OverlayServerService(IEnumerable<string>? trustedMediaRoots = null)
    {
        _trustedMediaRoots = (trustedMediaRoots ?? MediaSecurityPolicy.ApplicationRoots())
            .Select(Path.GetFullPath).ToArray();
    }

    /// <summary>
    /// True only while a listener exists and reports IsListening. Stopped or never-started
    /// instances read false.
    /// </summary>
    public bool IsRunning => _listener?.IsListening == true;
    public Uri? OverlayUri { get; private set; }
    /// <summary>
    /// Returns a copy, so callers can enumerate it while Publish keeps changing the queue.
    /// </summary>
    public IReadOnlyList<OverlayPublishedEvent> RecentEvents => _events.ToArray();
    /// <summary>
    /// Raised synchronously on the thread that calls Publish, and only for events whose alert is
    /// enabled.
    /// </summary>
    public event Action<OverlayPublishedEvent>? AlertPublished;

    public Task<Uri> StartAsync(Func<string> stateProvider, CancellationToken cancellationToken = default)
    {
        // Already running: return the existing URI and leave the state provider and listener
        // untouched.
        if (IsRunning && OverlayUri is not null)
        {
            return Task.FromResult(OverlayUri);
        }

        // Stored before binding, so the first /api/state request after Start has a provider to
        // call.
        _stateProvider = stateProvider;
        // Only the last bind failure is kept, for the message of the final exception.
        HttpListenerException? lastError = null;
        foreach (var host in new[] { "localhost", "127.0.0.1" })
        {
            for (var port = 18473; port <= 18572; port++)
            {
                // A fresh listener per attempt, because a listener whose Start failed is closed
                // below and cannot be reused.
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://{host}:{port}/");
                try
                {
                    // Throws HttpListenerException when the prefix cannot be bound, for example
                    // when the port is already taken. Control then moves to the next port.
                    listener.Start();
                    _listener = listener;
                    // The host and port recorded here are what HandleAsync later compares each
                    // request's Host and port against.
                    OverlayUri = new Uri($"http://{host}:{port}/overlay/?cap={_capability}");
                    // Linked rather than taken directly, so both StopAsync and the caller's token
                    // can end the loop.
                    _shutdown = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // Started without awaiting. The task runs until cancellation or listener close
                    // and is awaited by StopAsync.
                    _loop = AcceptLoopAsync(listener, _shutdown.Token);
                    return Task.FromResult(OverlayUri);
                }
                catch (HttpListenerException error)
                {
                    lastError = error;
                    // Frees the failed listener before the next port is tried.
                    listener.Close();
                }
            }
        }

        // Reached only when all 200 host/port pairs failed. The error code and message of the last
        // failure are included when one was caught.
        throw new InvalidOperationException(lastError is null
            ? "No local overlay port is available."
            : $"No local overlay port is available ({lastError.ErrorCode}: {lastError.Message}).");
    }

    /// <summary>
    /// Convenience overload that publishes with no event order.
    /// </summary>
    public void Publish(TikTokEvent liveEvent, PresetEventState? matchedEvent)
    {
        Publish(liveEvent, matchedEvent, null);
    }

    /// <summary>
    /// Builds an OverlayPublishedEvent from the live event and its matched preset entry, queues it,
    /// raises AlertPublished when the alert is enabled, then trims the queue. The GetMediaUrl calls
    /// inside the initializer register local images in the media map, which is what later lets
    /// /media/ requests for them succeed.
    /// </summary>
    public void Publish(TikTokEvent liveEvent, PresetEventState? matchedEvent, int? eventOrder)
    {
        // An event that matched no preset event has no card to publish.
        if (matchedEvent is null) return;
        // When UseGiftImage is set, the alert shows the trigger's gift image instead of the
        // configured alert media.
        var mediaPath = matchedEvent.Alert.UseGiftImage ? matchedEvent.Trigger.GiftImageUrl : matchedEvent.Alert.MediaPath;
        // Numeric settings are clamped here: a volume of 150 becomes 100, a duration of 100 ms
        // becomes 250, 90000 ms becomes 60000, and a priority of -5 becomes 0.
        // AlertUseMediaDuration is forced false when EventAlertPolicy.IsGif reports the configured
        // media kind as a GIF.
        var overlayEvent = new OverlayPublishedEvent
        {
            Sequence = Interlocked.Increment(ref _eventSequence),
            EventId = matchedEvent.Id,
            Type = liveEvent.Type,
            Username = liveEvent.Username,
            Nickname = liveEvent.Nickname,
            GiftName = liveEvent.GiftName,
            Count = liveEvent.GiftCount,
            FunctionName = matchedEvent.Function.Name,
            GiftImage = GetMediaUrl(matchedEvent.Trigger.GiftImageUrl),
            FunctionImage = GetMediaUrl(matchedEvent.Function.ImagePath),
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ShowInTriggerOverlay = !matchedEvent.Function.HideInOverlay,
            AlertVolume = Math.Clamp(matchedEvent.Alert.Volume, 0, 100),
            AlertEnabled = matchedEvent.Alert.Enabled,
            AlertMedia = GetMediaUrl(mediaPath),
            AlertMediaKind = matchedEvent.Alert.UseGiftImage ? "GiftImage" : matchedEvent.Alert.MediaKind,
            AlertDurationMs = Math.Clamp(matchedEvent.Alert.DurationMs, 250, 60000),
            AlertUseMediaDuration = matchedEvent.Alert.UseMediaDuration
                && !EventAlertPolicy.IsGif(matchedEvent.Alert.MediaKind),
            AlertShowUsername = matchedEvent.Alert.ShowUsername,
            AlertShowEventName = matchedEvent.Alert.ShowEventName,
            AlertShowBrand = matchedEvent.Alert.ShowBrand,
            AlertAnimation = matchedEvent.Alert.Animation,
            AlertPriority = Math.Clamp(matchedEvent.Alert.Priority, 0, 100),
            AlertEventOrder = eventOrder
        };

        // Enqueued before the event is raised, so a handler that reads RecentEvents already sees
        // this event.
        _events.Enqueue(overlayEvent);
        if (overlayEvent.AlertEnabled)
        {
            // Runs inside Publish. An exception thrown by a subscriber propagates to the caller,
            // and the trimming below then does not run for this call.
            AlertPublished?.Invoke(overlayEvent);
        }
        // Keeps the newest 30 events: after the 31st enqueue one pass removes the oldest. With
        // several threads publishing at once, the count can briefly exceed 30 between enqueue and
        // trim.
        while (_events.Count > 30)
        {
            _events.TryDequeue(out _);
        }
    }

    /// <summary>
    /// Turns a media reference into a URL the overlay can load, or an empty string. Absolute URLs
    /// accepted by IsPublicImageUrl and root-relative /assets/ or /media/ paths pass through
    /// unchanged. A local file that passes the root and file checks is registered under a
    /// content-derived token and returned as /media/&lt;token&gt;/&lt;escaped name&gt;.
    /// </summary>
    public string GetMediaUrl(string? path)
    {
        // Null, empty or whitespace means there is no media, so the caller gets an empty string
        // rather than a URL.
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }
        // Any absolute URI that IsPublicImageUrl rejects is not returned here and falls through to
        // the local-file handling below.
        if (Uri.TryCreate(path, UriKind.Absolute, out _) && MediaSecurityPolicy.IsPublicImageUrl(path))
        {
            return path;
        }
        // Already a server-relative URL. AuthenticateMedia later adds the capability when this
        // string is sent out in JSON.
        if (path.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/media/", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }
        try
        {
            // Resolves relative segments before the root check, so the check sees the real target
            // location.
            var fullPath = Path.GetFullPath(path);
            // Both the IsInsideTrustedRoot and IsValidFile checks must pass. A file that fails
            // either is dropped rather than registered.
            if (!MediaSecurityPolicy.IsInsideTrustedRoot(fullPath, _trustedMediaRoots) || !MediaSecurityPolicy.IsValidFile(fullPath))
            {
                return string.Empty;
            }
            var file = new FileInfo(fullPath);
            // Size and last-write ticks are part of the hashed text, so editing or replacing the
            // file yields a new token and URL. This is what allows /media/ responses to be marked
            // immutable.
            var version = $"{fullPath}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
            // SHA-256 produces 64 hex characters, and the first 24 become the token. The same
            // unchanged file always maps to the same token, so repeated calls overwrite one entry
            // instead of adding new ones.
            var token = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(version)))[..24].ToLowerInvariant();
            _media[token] = fullPath;
            // A file named "my clip.png" yields /media/<token>/my%20clip.png. Only the token
            // segment is used when the URL is resolved; the name segment is for readability.
            return "/media/" + token + "/" + Uri.EscapeDataString(file.Name);
        }
        catch
        {
            // Invalid path characters, a file removed between checks, or other I/O errors all give
            // an empty URL instead of an exception.
            return string.Empty;
        }
    }

    /// <summary>
    /// Resolves a /media/&lt;token&gt;/... URL to its registered file path, or null. The query is
    /// cut off first, so "/media/abc/x.png?cap=1" splits into media, abc and x.png, and only abc is
    /// looked up. The first segment must be exactly "media", compared with case sensitivity.
    /// </summary>
    public string? ResolveRegisteredPreviewMedia(string urlPath)
    {
        var segments = urlPath.Split('?', 2)[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The root and file checks are repeated at resolve time, because the file could have moved
        // or changed since registration.
        if (segments.Length < 2 || segments[0] != "media" || !_media.TryGetValue(segments[1], out var path)
                || !MediaSecurityPolicy.IsInsideTrustedRoot(path, _trustedMediaRoots) || !MediaSecurityPolicy.IsValidFile(path))
        {
            return null;
        }
        return path;
    }

    /// <summary>
    /// Paths under /assets/system/ map to PNG files in Assets/SystemIcons beside the application.
    /// All other paths are handled as registered media.
    /// </summary>
    public string? ResolveLocalAlertMedia(string urlPath)
    {
        if (!urlPath.StartsWith("/assets/system/", StringComparison.Ordinal))
        {
            return ResolveRegisteredPreviewMedia(urlPath);
        }

        // Skips the 15-character "/assets/system/" prefix, so "/assets/system/coin.png" gives
        // "coin.png".
        var fileName = urlPath[15..];
        // Requires a non-empty .png name with no invalid file-name characters. '/' is among those
        // characters on every platform, so names reaching into subfolders are rejected.
        if (fileName.Length == 0 || !fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }

        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "SystemIcons", fileName);
        // Returns null for a well-formed name whose file does not exist.
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Accepts requests until cancellation or until the listener stops listening. Each request is
    /// handed off without awaiting, so one slow request does not hold up the next accept.
    /// </summary>
    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // WaitAsync lets cancellation end the wait at once instead of waiting for the next
                // incoming request.
                context = await listener.GetContextAsync().WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (HttpListenerException)
            {
                // Raised when StopAsync closes the listener during a pending GetContextAsync. That
                // close ends the loop.
                break;
            }

            // The discarded task is never observed. HandleBoundedAsync and HandleAsync catch their
            // own exceptions for that reason.
            _ = HandleBoundedAsync(context, cancellationToken);
        }
    }

    /// <summary>
    /// Admits a request through the eight-slot gate. If no slot frees within ten seconds the client
    /// gets 503, and on shutdown the response is aborted. The slot is released only if it was
    /// actually taken.
    /// </summary>
    private async Task HandleBoundedAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        var entered = false;
        try
        {
            // Returns false on timeout. It throws OperationCanceledException if shutdown happens
            // while waiting, and that case is handled by the catch below.
            entered = await _requestGate.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
            if (!entered)
            {
                context.Response.StatusCode = 503;
                // Closing sends the 503 status with an empty body.
                context.Response.Close(); return;
            }

            await HandleAsync(context, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // The response may already be closed or broken, so any error from Abort is swallowed.
            try { context.Response.Abort(); } catch { }
        }
        finally
        {
            // Releasing a slot that was never taken would raise the semaphore above its limit of
            // eight, so release is tied to the entered flag.
            if (entered) _requestGate.Release();
        }
    }

    /// <summary>
    /// Applies checks in a fixed order: host/port/client/Origin (403), then method (405), then
    /// capability (401). After that it routes on the lowercased path. Any exception inside aborts
    /// the response instead of returning an error body.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        try
        {
            // Default for every response. The /media/ route later replaces it with a long-lived
            // cache policy.
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            var uri = context.Request.Url;
            var origin = context.Request.Headers["Origin"];
            // Marks cross-origin requests from LocalAlertSocket.Origin for /media/ or
            // /assets/system/ files. These are the only requests from another origin that pass the
            // check below, and they receive a CORS header.
            var overlayMediaRequest = uri is not null && origin == LocalAlertSocket.Origin
                && (uri.AbsolutePath.StartsWith("/media/", StringComparison.Ordinal)
                    || uri.AbsolutePath.StartsWith("/assets/system/", StringComparison.Ordinal));
            if (OverlayUri is null || uri is null || uri.Port != OverlayUri.Port
                || !uri.Host.Equals(OverlayUri.Host, StringComparison.OrdinalIgnoreCase)
                || context.Request.RemoteEndPoint is not { } remoteEndPoint
                || !IPAddress.IsLoopback(remoteEndPoint.Address)
                || (!string.IsNullOrWhiteSpace(origin)
                    && origin != OverlayUri.GetLeftPart(UriPartial.Authority)
                    && !overlayMediaRequest))
            {
                context.Response.StatusCode = 403;
                context.Response.Close(); return;
            }

            // Only read methods are served. HEAD follows the same routes, and the write helpers
            // omit the body for it.
            if (context.Request.HttpMethod is not ("GET" or "HEAD"))
            {
                context.Response.StatusCode = 405;
                context.Response.Close(); return;
            }

            // The header set by the fetch wrapper from AuthenticateHtml is checked first. Image
            // and media URLs cannot send headers, so they rely on the cap query parameter.
            var suppliedCapability = context.Request.Headers["X-H2-Overlay-Token"]
                ?? context.Request.QueryString["cap"] ?? string.Empty;
            // The length test rejects tokens of the wrong size directly. Equal-length tokens are
            // compared with FixedTimeEquals, which takes the same time however many bytes match.
            if (suppliedCapability.Length != _capability.Length
                || !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(suppliedCapability), Encoding.UTF8.GetBytes(_capability)))
            {
                context.Response.StatusCode = 401;
                context.Response.Close(); return;
            }

            if (overlayMediaRequest)
            {
                // Lets the page at LocalAlertSocket.Origin read this file in the browser. No other
                // origin gets this header.
                context.Response.Headers["Access-Control-Allow-Origin"] = LocalAlertSocket.Origin;
            }

            // The raw path keeps its case for the media token. Routing uses the lowercased copy.
            var path = context.Request.Url?.AbsolutePath.Trim('/') ?? string.Empty;
            var normalized = path.ToLowerInvariant();
            if (normalized == "api/state")
            {
                // May return a snapshot up to 250 ms old. The ETag is sent even on a 304 so the
                // client keeps a current value.
                var (payload, etag) = GetCachedState();
                context.Response.Headers["ETag"] = etag;
                // An exact string match only: a weak W/ tag or a list of tags in If-None-Match
                // does not match, and the full body is sent.
                if (string.Equals(context.Request.Headers["If-None-Match"], etag, StringComparison.Ordinal))
                {
                    context.Response.StatusCode = 304;
                    context.Response.Close();
                    return;
                }
                await WriteAsync(context, payload, "application/json; charset=utf-8", cancellationToken);
                return;
            }
            if (normalized == "api/events")
            {
                // Serialized on each request from a queue snapshot, then media strings are
                // rewritten. The relative URLs keep this route on the same origin.
                var eventsNode = JsonSerializer.SerializeToNode(_events.ToArray());
                AuthenticateMedia(eventsNode);
                // SerializeToNode returns null only for a null value. The fallback keeps the body
                // valid JSON as an empty array.
                var eventsPayload = eventsNode?.ToJsonString() ?? "[]";
                await WriteAsync(context, eventsPayload, "application/json; charset=utf-8", cancellationToken);
                return;
            }
            if (normalized?.StartsWith("assets/system/", StringComparison.OrdinalIgnoreCase) == true)
            {
                // The name comes from the lowercased path, so the file on disk is looked up by its
                // lowercase name. Path.GetFileName keeps only the last segment, so
                // "assets/system/a/b.png" serves "b.png".
                var fileName = Path.GetFileName(normalized);
                var assetPath = Path.Combine(AppContext.BaseDirectory, "Assets", "SystemIcons", fileName);
                if (!fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || !File.Exists(assetPath))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close(); return;
                }
                // WriteFileAsync still applies the root and file checks, so an icon outside the
                // configured roots is answered 404.
                await WriteFileAsync(context, assetPath, "image/png", cancellationToken);
                return;
            }
            if (normalized?.StartsWith("assets/styles/", StringComparison.OrdinalIgnoreCase) == true)
            {
                var fileName = Path.GetFileName(normalized);
                // Same pattern as system icons, but from Assets/OverlayStyles.
                var assetPath = Path.Combine(AppContext.BaseDirectory, "Assets", "OverlayStyles", fileName);
                if (!fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || !File.Exists(assetPath))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close(); return;
                }
                await WriteFileAsync(context, assetPath, "image/png", cancellationToken);
                return;
            }
            if (normalized?.StartsWith("assets/sounds/", StringComparison.OrdinalIgnoreCase) == true)
            {
                var fileName = Path.GetFileName(normalized);
                // Sounds live in an OverlaySounds folder directly under the application directory,
                // and only .wav files are served.
                var assetPath = Path.Combine(AppContext.BaseDirectory, "OverlaySounds", fileName);
                if (!fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || !File.Exists(assetPath))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close(); return;
                }
                await WriteFileAsync(context, assetPath, "audio/wav", cancellationToken);
                return;
            }
            if (normalized?.StartsWith("media/", StringComparison.OrdinalIgnoreCase) == true)
            {
                // The token is the second path segment, taken from the original-case path. The
                // case-insensitive map accepts it in either case.
                var token = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault() ?? string.Empty;
                // The same checks as ResolveRegisteredPreviewMedia: the token must be registered
                // and the file must still pass the root and file checks.
                if (!_media.TryGetValue(token, out var mediaPath) || !MediaSecurityPolicy.IsInsideTrustedRoot(mediaPath, _trustedMediaRoots) || !MediaSecurityPolicy.IsValidFile(mediaPath))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close(); return;
                }
                // Safe to cache for a year because the token changes whenever the file's path,
                // size or write time changes.
                context.Response.Headers["Cache-Control"] = "public, max-age=31536000, immutable";
                await WriteFileAsync(context, mediaPath, ContentType(mediaPath), cancellationToken); return;
            }
            // Checked before the generic widget/ route, so trigger-action widgets get the card
            // overlay and not the widget page.
            if (normalized == "widget/trigger-actions" || normalized?.StartsWith("widget/trigger-actions/", StringComparison.OrdinalIgnoreCase) == true)
            {
                await WriteAsync(context, AuthenticateHtml(OverlayHtml), "text/html; charset=utf-8", cancellationToken);
                return;
            }
            if (normalized?.StartsWith("widget/", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Every other widget/<key> path gets the widget page, which reads its key from the
                // second path segment.
                await WriteAsync(context, AuthenticateHtml(GetWidgetOverlayHtml()), "text/html; charset=utf-8", cancellationToken);
                return;
            }
            // The site root, /overlay and /overlay/<preset id> all serve the card overlay. The
            // page reads the preset id from the path itself.
            if (normalized is "" or "overlay" || normalized?.StartsWith("overlay/", StringComparison.OrdinalIgnoreCase) == true)
            {
                await WriteAsync(context, AuthenticateHtml(OverlayHtml), "text/html; charset=utf-8", cancellationToken);
                return;
            }

            context.Response.StatusCode = 404;
            context.Response.Close();
        }
        catch
        {
            // Covers failures after headers were set or while writing, including client
            // disconnects. The connection is aborted rather than answered.
            try { context.Response.Abort(); } catch { }
        }
    }

    /// <summary>
    /// Inserts a script right after each "&lt;head&gt;" tag, matched without regard to case. The
    /// script replaces window.fetch so every same-origin request sends the page's cap query value
    /// in X-H2-Overlay-Token. Requests to other origins are passed through unchanged.
    /// </summary>
    private string AuthenticateHtml(string html)
    {
        const string script = "<script>(()=>{const cap=new URLSearchParams(location.search).get('cap')||'';const original=window.fetch.bind(window);window.fetch=(input,options={})=>{const target=new URL(typeof input==='string'?input:input.url,location.href);if(target.origin===location.origin){options={...options,headers:new Headers(options.headers)};options.headers.set('X-H2-Overlay-Token',cap)}return original(input,options)}})();</script>";
        return html.Replace("<head>", "<head>" + script, StringComparison.OrdinalIgnoreCase);
    }

    public string BuildBrowserWidgetState(string json)
    {
        var state = JsonNode.Parse(json);
        AuthenticateMedia(state, OverlayUri?.GetLeftPart(UriPartial.Authority) ?? "");
        return state?.ToJsonString() ?? "{}";
    }

    /// <summary>
    /// Walks a JSON tree in place. Any string value that begins with /assets/ or /media/ becomes
    /// authority + text + ?cap=&lt;capability&gt;, or &amp;cap= when the text already has a query.
    /// So "/media/ab/x.png?v=2" becomes "/media/ab/x.png?v=2&amp;cap=&lt;capability&gt;". Other
    /// values are searched recursively. Scalars that are not strings are left unchanged.
    /// </summary>
    private void AuthenticateMedia(JsonNode? node, string authority = "")
    {
        if (node is JsonObject obj)
        {
            // The keys are copied first, because assigning obj[key] while enumerating the object
            // itself would change the collection during enumeration.
            foreach (var key in obj.Select(item => item.Key).ToArray())
            {
                if (obj[key] is JsonValue value && value.TryGetValue<string>(out var text)
                    && (text.StartsWith("/assets/") || text.StartsWith("/media/")))
                {
                    obj[key] = authority + text + (text.Contains('?') ? "&" : "?") + "cap=" + _capability;
                }
                else
                {
                    // Recurses into nested objects and arrays. For a scalar or null the call
                    // matches neither branch and returns.
                    AuthenticateMedia(obj[key], authority);
                }
            }
            return;
        }

        if (node is JsonArray array)
        {
            // Indexes by position, so replacing an element does not disturb the loop.
            for (var index = 0; index < array.Count; index++)
            {
                if (array[index] is JsonValue value && value.TryGetValue<string>(out var text)
                    && (text.StartsWith("/assets/") || text.StartsWith("/media/")))
                {
                    array[index] = authority + text + (text.Contains('?') ? "&" : "?") + "cap=" + _capability;
                }
                else
                {
                    AuthenticateMedia(array[index], authority);
                }
            }
        }
    }

    /// <summary>
    /// Reads Assets/overlay-widget.html on every call when it exists, so edits to that file take
    /// effect on the next request. A missing file or any read error falls back to the embedded
    /// page.
    /// </summary>
    private static string GetWidgetOverlayHtml()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "overlay-widget.html");
            return File.Exists(path) ? File.ReadAllText(path) : WidgetOverlayHtml;
        }
        catch
        {
            return WidgetOverlayHtml;
        }
    }

    /// <summary>
    /// Card overlay page. It chooses a preset by the id in /overlay/&lt;id&gt; or
    /// /widget/trigger-actions/&lt;id&gt;, else the active preset, else the first. It polls
    /// /api/state with If-None-Match every 1 s, or 3 s while hidden, and skips redrawing when a
    /// signature of the settings is unchanged. Layout is clamped to 1–4 and columns to 4–15. It
    /// polls /api/events every 650 ms and pulses the card whose id matches the newest event when
    /// its sequence changes. With preview=1 it skips event polling.
    /// </summary>
    private const string OverlayHtml = """
<!doctype html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><style>
:root{--canvas-bg:transparent;--card-bg:#111923;--card-text:#fff;--columns:8;--gap:8px;--stage-width:1600px;--overlay-scale:1}*{box-sizing:border-box}html,body{margin:0;width:100%;height:100%;background:transparent;color:var(--card-text);font-family:Segoe UI,sans-serif;overflow:hidden}body{position:relative}#overlay-viewport{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;overflow:hidden}#overlay-stage{width:var(--stage-width);flex:0 0 auto;transform:scale(var(--overlay-scale));transform-origin:center center}#overlay-canvas{width:100%;padding:12px;background:var(--canvas-bg)}#list{width:100%;display:grid;grid-template-columns:repeat(var(--columns),minmax(0,1fr));align-items:start;gap:var(--gap)}.card{position:relative;min-width:0;background:var(--card-bg);color:var(--card-text);box-shadow:0 5px 18px rgba(0,0,0,.2)}.card img{display:block;min-width:0;min-height:0;max-width:100%;object-fit:contain}.hide-function-image .function-image{display:none!important}.function-name,.quantity{font-weight:900;text-align:center;text-shadow:-1px -1px 0 #000,1px -1px 0 #000,-1px 1px 0 #000,1px 1px 0 #000}.trigger-value{position:absolute;z-index:5;display:flex;align-items:center;justify-content:center;text-align:center;padding:3%;font-family:'Segoe UI Black','Arial Black',sans-serif;font-weight:950;line-height:.94;color:#fff;text-shadow:-2px -2px 0 #080b10,2px -2px 0 #080b10,-2px 2px 0 #080b10,2px 2px 0 #080b10;overflow-wrap:anywhere}.trigger-value.likes-value{font-family:Impact,'Arial Black',sans-serif;font-size:28px}.card.live{animation:pulse .75s ease-out;border-color:#30AFFF!important;box-shadow:0 0 26px rgba(48,175,255,.72)!important}
.layout-1 .card{aspect-ratio:86/142;padding:3px;display:grid;grid-template-rows:16% 45% 39%;border:0;border-radius:0}.layout-1 .function-name{display:none}.layout-1 .quantity{grid-row:1;font-size:18px;line-height:1.2}.layout-1 .function-image{grid-row:2;width:90%;height:100%;justify-self:center}.layout-1 .trigger-image{grid-row:3;width:62%;height:100%;justify-self:center}
.layout-2 .card{aspect-ratio:154/82;padding:5%;display:grid;grid-template-columns:1fr 1fr;grid-template-rows:1fr;border:1px solid rgba(146,238,255,.24);border-radius:8px}.layout-2 .function-name{display:none}.layout-2 .trigger-image,.layout-2 .function-image{grid-row:1;width:92%;height:100%;align-self:center;justify-self:center}.layout-2 .trigger-image{grid-column:1}.layout-2 .function-image{grid-column:2}.layout-2 .quantity{position:absolute;right:3%;bottom:1%;font-size:18px}
.layout-3 .card{aspect-ratio:120/150;padding:4%;border:1px solid rgba(0,0,0,.5);border-radius:10px}.layout-3 .function-name{height:23%;font-size:16px;line-height:1.05;overflow:hidden}.layout-3 .function-image{position:absolute;left:8%;top:24%;width:72%;height:68%}.layout-3 .trigger-image{position:absolute;right:2%;bottom:2%;width:38%;height:32%;z-index:2}.layout-3 .quantity{position:absolute;left:4%;bottom:2%;font-size:17px;z-index:3}
.layout-4 #list{padding-bottom:18px}.layout-4 .card{--edge:#ff6485;aspect-ratio:118/130;margin-bottom:18px;padding:4%;border:4px solid var(--edge);border-radius:7px}.layout-4 .card:nth-child(4n+3),.layout-4 .card:nth-child(4n+4){--edge:#72ff73}.layout-4 .function-name{height:21%;font-size:17px;line-height:1.05;overflow:hidden}.layout-4 .function-image{position:absolute;left:12%;top:22%;width:72%;height:68%}.layout-4 .trigger-image{position:absolute;left:31%;bottom:-15%;width:42%;height:42%;z-index:3}.layout-4 .quantity{position:absolute;left:3%;bottom:1%;font-size:16px;z-index:4}
.layout-1 .trigger-value{left:13%;bottom:1%;width:74%;height:29%}.layout-2 .trigger-value{left:3%;top:6%;width:35%;height:88%}.layout-3 .trigger-value{right:2%;bottom:2%;width:38%;height:32%}.layout-4 .trigger-value{left:31%;bottom:-15%;width:42%;height:42%}
@keyframes pulse{0%{transform:scale(.92);opacity:.45}45%{transform:scale(1.07);opacity:1}100%{transform:scale(1)}}
</style></head><body class="layout-1"><div id="overlay-viewport"><div id="overlay-stage"><div id="overlay-canvas"><div id="list"></div></div></div></div><script>
const list=document.getElementById('list'),stage=document.getElementById('overlay-stage');const parts=location.pathname.split('/').filter(Boolean);const requestedPreset=decodeURIComponent(parts[0]==='widget'&&parts[1]==='trigger-actions'?(parts[2]||''):parts[0]==='overlay'?(parts[1]||''):'');const previewMode=new URLSearchParams(location.search).get('preview')==='1';let signature='',lastEvent=0,stateEtag='',stopped=false,stateTimer=0,eventTimer=0,stateController=null,eventController=null;
function value(object,camel,pascal,fallback){return object?.[camel]??object?.[pascal]??fallback}function image(source,className){const element=document.createElement('img');element.className=className;if(source)element.src=source;else element.hidden=true;return element}function color(raw,fallback){const text=String(raw||'').trim();if(/^transparent$/i.test(text))return'transparent';if(/^#[0-9a-f]{6}$/i.test(text))return text;if(/^#[0-9a-f]{8}$/i.test(text))return'#'+text.slice(3)+text.slice(1,3);return fallback}function contrast(css){const hex=css.slice(1,7);if(hex.length!==6)return'#fff';const r=parseInt(hex.slice(0,2),16),g=parseInt(hex.slice(2,4),16),b=parseInt(hex.slice(4,6),16);return(r*299+g*587+b*114)/1000>155?'#111':'#fff'}
function fitStage(){const width=stage.offsetWidth||1600,height=stage.offsetHeight||1;const scale=Math.min(1,innerWidth/width,innerHeight/height);document.documentElement.style.setProperty('--overlay-scale',String(Math.max(.01,scale)))}
function compactLikes(text){const number=Number(text);if(!/^\d+$/.test(String(text))||!Number.isSafeInteger(number))return String(text);let n=number,u=0;const units=['','k','m','b','t','q','Q'];while(n>=1000&&u<units.length-1){n/=1000;u++}const decimals=n<10?2:n<100?1:0,factor=10**decimals;n=Math.round(n*factor)/factor;if(n>=1000&&u<units.length-1){n/=1000;u++}return String(n)+units[u]}
function render(preset){const events=value(preset,'events','Events',[]);const layout=Math.max(1,Math.min(4,Number(value(preset,'overlayLayout','OverlayLayout',1))||1));const columns=Math.max(4,Math.min(15,Number(value(preset,'overlayColumns','OverlayColumns',8))||8));const canvas=color(value(preset,'backgroundColor','BackgroundColor','Transparent'),'transparent');const cardColor=color(value(preset,'cardColor','CardColor','#111923'),'#111923');const showChat=value(preset,'showChatValue','ShowChatValue',true),showLikes=value(preset,'showLikesRequired','ShowLikesRequired',true),showAllLikes=value(preset,'showAllLikesRequired','ShowAllLikesRequired',true),showFunctionImage=value(preset,'showFunctionImage','ShowFunctionImage',true);const gap=layout===4?7:8;document.body.className='layout-'+layout+(showFunctionImage?'':' hide-function-image');document.documentElement.style.setProperty('--columns',columns);document.documentElement.style.setProperty('--gap',gap+'px');document.documentElement.style.setProperty('--canvas-bg',canvas);document.documentElement.style.setProperty('--card-bg',cardColor);document.documentElement.style.setProperty('--card-text',contrast(cardColor));const next=JSON.stringify([value(preset,'id','Id',''),layout,columns,canvas,cardColor,showChat,showLikes,showAllLikes,showFunctionImage,events.map(item=>[value(item,'id','Id',''),value(item,'name','Name',''),value(item,'triggerImage','TriggerImage',''),value(item,'functionImage','FunctionImage',''),value(item,'kind','Kind',''),value(item,'value','Value',''),value(item,'repetition','Repetition',1)])]);if(next===signature){fitStage();return}signature=next;list.replaceChildren();for(const item of events){const card=document.createElement('div');card.className='card';card.dataset.id=value(item,'id','Id','');card.title=(value(item,'title','Title','')+' → '+value(item,'name','Name','')).trim();const name=document.createElement('div');name.className='function-name';name.textContent=value(item,'name','Name','');card.append(name);card.append(image(value(item,'functionImage','FunctionImage',''),'function-image'));card.append(image(value(item,'triggerImage','TriggerImage',''),'trigger-image'));const trigger=String(value(item,'kind','Kind','')).toLowerCase(),triggerValue=String(value(item,'value','Value','')).trim();if(triggerValue&&((showChat&&trigger==='chat')||(showLikes&&trigger==='likesbyperson')||(showAllLikes&&trigger==='alllikes'))){const badge=document.createElement('span');badge.className='trigger-value '+(trigger==='chat'?'chat-value':'likes-value');badge.textContent=trigger==='chat'?triggerValue:compactLikes(triggerValue);badge.title=triggerValue;card.append(badge)}const quantity=document.createElement('div');quantity.className='quantity';quantity.textContent='x'+Math.max(1,value(item,'repetition','Repetition',1));card.append(quantity);list.append(card)}requestAnimationFrame(fitStage)}
async function syncState(){if(stopped)return;try{stateController=new AbortController();const headers=stateEtag?{'If-None-Match':stateEtag}:{};const response=await fetch('/api/state',{cache:'no-store',headers,signal:stateController.signal});if(response.status!==304){stateEtag=response.headers.get('ETag')||stateEtag;const state=await response.json();const presets=value(state,'presets','Presets',[]);const active=value(state,'activePresetId','ActivePresetId','');const preset=presets.find(item=>value(item,'id','Id','')===requestedPreset)||presets.find(item=>value(item,'id','Id','')===active)||presets[0];if(preset)render(preset)}}catch{}finally{stateController=null;if(!stopped)stateTimer=setTimeout(syncState,document.hidden?3000:1000)}}
async function syncEvents(){if(stopped||previewMode)return;try{eventController=new AbortController();const response=await fetch('/api/events',{cache:'no-store',signal:eventController.signal});const events=await response.json();const current=events[events.length-1];const created=value(current,'createdAt','CreatedAt',0),sequence=value(current,'sequence','Sequence',created);if(current&&sequence!==lastEvent){lastEvent=sequence;const card=[...list.children].find(item=>item.dataset.id===value(current,'eventId','EventId',''));if(card){card.classList.remove('live');void card.offsetWidth;card.classList.add('live');setTimeout(()=>card.classList.remove('live'),3500)}}}catch{}finally{eventController=null;if(!stopped&&!previewMode)eventTimer=setTimeout(syncEvents,document.hidden?3000:650)}}window.addEventListener('resize',fitStage);new ResizeObserver(fitStage).observe(stage);window.addEventListener('pagehide',()=>{stopped=true;clearTimeout(stateTimer);clearTimeout(eventTimer);stateController?.abort();eventController?.abort();list.replaceChildren()});syncState();if(!previewMode)syncEvents();
</script></body></html>
""";

    /// <summary>
    /// Widget page for the key in /widget/&lt;key&gt;, defaulting to likes. It polls /api/state
    /// every 750 ms, 500 ms for gacha, or 3 s while hidden. It redraws only when the key's
    /// signature changes, and scales its fixed design size to fit the viewport, never above 1. A
    /// sound plays when a per-key signal changes, except for the first value seen and in preview
    /// mode. The gacha strip comes from a random sequence seeded by the spin id, so repeated
    /// renders of one spin produce identical cards.
    /// </summary>
    private const string WidgetOverlayHtml = """
<!doctype html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><style>
:root{--text:#fff;--bg:#202224;--accent:#30AFFF;--font:'Segoe UI',sans-serif;--design-width:960px;--design-height:180px;--widget-scale:1}*{box-sizing:border-box}html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;color:var(--text);font-family:var(--font)}body{position:relative;padding:0}#widget-viewport{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;overflow:hidden}#app{position:relative;width:var(--design-width);height:var(--design-height);flex:0 0 auto;display:flex;align-items:center;justify-content:center;transform:scale(var(--widget-scale));transform-origin:center center}.panel{position:relative;background:var(--bg);border:2px solid var(--accent);border-radius:12px;overflow:hidden}.style-neon .panel{box-shadow:0 0 20px color-mix(in srgb,var(--accent),transparent 38%);border-color:var(--accent)}.style-glass .panel{background:color-mix(in srgb,var(--bg),transparent 28%);backdrop-filter:blur(9px)}.style-minimal .panel{background:transparent;border-color:transparent}.style-outlined .panel{background:transparent;border:4px solid var(--accent)}.style-candy .panel{border-color:var(--accent);background:var(--bg)}.title{font-weight:900;letter-spacing:.07em;text-align:center}.goal{width:920px;padding:22px 34px}.goal .headline{display:flex;justify-content:space-between;align-items:flex-end;margin-bottom:10px}.goal .name{font-size:36px;font-weight:900}.goal .numbers{font-size:25px;font-weight:850}.track{height:28px;background:rgba(255,255,255,.14);border:2px solid rgba(255,255,255,.14);border-radius:8px;overflow:hidden}.fill{height:100%;width:0;background:linear-gradient(90deg,var(--accent),color-mix(in srgb,var(--accent),white 38%));transition:width .35s ease}.percent{text-align:center;font-weight:900;margin-top:-25px;height:25px;line-height:25px;color:#fff;text-shadow:0 1px 2px #000}.goal.angled{clip-path:polygon(3% 0,100% 0,97% 100%,0 100%);border-left:8px solid var(--accent)}
.spotlight{width:min(720px,100%);height:min(250px,100%);padding:14px;display:grid;grid-template-columns:1fr 1.2fr;grid-template-rows:auto 1fr;justify-items:center}.spotlight .title{grid-column:2;font-size:clamp(20px,5vw,40px);color:var(--accent)}.spotlight .gift-image{grid-row:1/3;width:100%;height:100%;object-fit:contain}.spotlight .user{font-size:clamp(24px,7vw,52px);font-weight:1000;line-height:1;text-align:center;text-shadow:-2px -2px 0 #000,2px -2px 0 #000,-2px 2px 0 #000,2px 2px 0 #000}.spotlight .value{font-size:clamp(16px,4vw,32px);font-weight:1000;color:var(--accent);text-align:center}.timer{width:min(700px,100%);padding:20px 32px;text-align:center;font-weight:900;font-variant-numeric:tabular-nums;font-size:clamp(46px,15vw,128px);letter-spacing:.04em}.win{display:flex;align-items:center;gap:18px;padding:17px 28px;min-width:min(520px,100%);border-left:8px solid var(--accent)}.win .trophy{font-size:clamp(46px,11vw,90px)}.win .label{font-size:clamp(29px,8vw,62px);font-weight:900}.win .score{margin-left:auto;padding:8px 22px;background:rgba(255,255,255,.12);border-radius:9px;font-size:clamp(27px,7vw,55px);font-weight:900}.smart{display:flex;align-items:center;gap:25px;padding:12px 26px;min-width:min(920px,100%);font-size:clamp(19px,4vw,37px);font-weight:800}.smart .stat{display:flex;align-items:center;gap:9px;white-space:nowrap}.smart-icon{width:33px;height:33px;object-fit:contain}.live-dot{width:24px;height:24px;border-radius:50%;background:#ed1111}.coin{color:#ffc72d}.follower{color:#55d467}
.coin-icon{display:inline-block;width:1.05em;height:1.05em;object-fit:contain;vertical-align:-.18em;border-radius:50%}.spotlight .value small{display:block;margin-top:3px;font-size:.48em;color:var(--text)}
.gacha{--gacha-card:120px;--gacha-height:156px;width:100%;height:100%;display:flex;align-items:center;justify-content:center;position:relative;overflow:hidden;background:var(--bg)}.gacha:before{content:'';position:absolute;top:calc(50% - 111px);left:50%;transform:translateX(-50%);border-left:18px solid transparent;border-right:18px solid transparent;border-top:28px solid var(--accent);filter:drop-shadow(0 2px 2px color-mix(in srgb,var(--accent),black 60%));z-index:5}.gacha-window{width:100%;overflow:hidden;padding-block:20px}.gacha-track{width:max-content;display:flex;gap:10px;align-items:center;padding-inline:calc(50vw - var(--gacha-card)/2);will-change:transform;transform:translate3d(0,0,0);backface-visibility:hidden}.gacha-card{flex:0 0 var(--gacha-card);height:var(--gacha-height);display:grid;grid-template-rows:minmax(0,1fr) auto;background:color-mix(in srgb,#303337 86%,var(--bg));border:2px solid color-mix(in srgb,var(--accent),transparent 45%);border-radius:12px;padding:9px;text-align:center;opacity:.9}.style-circle .gacha-card{border-radius:50%}.style-circle .gacha-card div{display:none}.style-square .gacha-card{border-radius:0}.gacha-card.selected{opacity:1;outline:4px solid var(--accent)}.gacha-card img{width:100%;height:105px;object-fit:contain}.gacha-card div{font-weight:800;color:var(--text);white-space:normal;overflow-wrap:anywhere;line-height:1.05}
.gacha-track{padding-inline:calc(50% - var(--gacha-card)/2)}.gacha-card.rarity-white{background:linear-gradient(145deg,#fff,#dce6ef);border-color:#fff}.gacha-card.rarity-white div{color:#111820}.gacha-card.rarity-green{background:linear-gradient(145deg,#d9ffe8,#85efae);border-color:#19b85f}.gacha-card.rarity-green div{color:#0c351d}.gacha-card.rarity-blue{background:linear-gradient(145deg,#d9edff,#7bc3ff);border-color:#168be8}.gacha-card.rarity-blue div{color:#092b4b}.gacha-card.rarity-purple{background:linear-gradient(145deg,#edddff,#c092fa);border-color:#8946d6}.gacha-card.rarity-purple div{color:#28103f}.gacha-card.rarity-yellow{background:linear-gradient(145deg,#fff3a6,#ffd84d);border-color:#d59f00}.gacha-card.rarity-yellow div{color:#3b2b00}.gacha-card.rarity-red{background:linear-gradient(145deg,#ffdce3,#ff8ba0);border-color:#e52b49}.gacha-card.rarity-red div{color:#4b0b16}.gacha[data-running="false"] .gacha-card:not(.selected){animation:gacha-neighbor-out .5s ease forwards}.gacha[data-running="false"] .gacha-card.selected{z-index:4;animation:gacha-winner-in .5s cubic-bezier(.18,.88,.28,1.2) forwards}@keyframes gacha-neighbor-out{to{opacity:0;filter:blur(5px);transform:scale(.78)}}@keyframes gacha-winner-in{from{transform:scale(1)}to{transform:scale(1.12);box-shadow:0 9px 0 var(--accent),0 0 30px color-mix(in srgb,var(--accent),transparent 18%)}}
.leaderboard{width:min(570px,100%);padding:18px}.leaderboard .title{font-size:clamp(22px,5vw,40px);color:var(--accent);margin-bottom:10px}.rank{display:grid;grid-template-columns:40px 46px 1fr auto;align-items:center;gap:10px;padding:9px 12px;margin-top:7px;background:rgba(255,255,255,.08);border:1px solid rgba(255,255,255,.12);border-radius:10px;font-size:clamp(14px,3vw,24px);font-weight:750}.rank:first-of-type,.style-podium .rank:first-of-type{font-size:1.16em;border:2px solid var(--accent);background:color-mix(in srgb,var(--accent),transparent 84%)}.rank .number{color:var(--accent);font-weight:1000}.rank-avatar{width:40px;height:40px;border-radius:50%;object-fit:cover;border:2px solid color-mix(in srgb,var(--accent),white 22%)}.style-cyber-board .leaderboard{border:4px solid var(--accent);clip-path:polygon(5% 0,95% 0,100% 6%,100% 94%,95% 100%,5% 100%,0 94%,0 6%)}.empty{opacity:.65;text-align:center;padding:28px}
.commands{width:100%;overflow:hidden;contain:layout paint}.command-track{display:flex;gap:12px;width:max-content;animation:scroll-command var(--command-duration,28s) linear infinite;will-change:transform;transform:translate3d(0,0,0);backface-visibility:hidden}.page-hidden .command-track,.preview-mode .command-track{animation-play-state:paused}.command-card{width:170px;height:185px;background:var(--bg);border:2px solid color-mix(in srgb,var(--accent),transparent 64%);border-radius:14px;padding:10px;display:grid;grid-template-rows:1fr auto auto;text-align:center;contain:layout paint}.style-ribbon .command-card{border-radius:4px 18px 4px 18px;border-left:7px solid var(--accent)}.style-cards .command-card{background:color-mix(in srgb,var(--bg),white 6%)}.style-minimal .command-card{background:transparent;border-color:transparent}.command-card img{width:100%;height:115px;object-fit:contain}.command-card .function{font-weight:850}.command-card .message{color:var(--accent);font-weight:800;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}@keyframes scroll-command{from{transform:translate3d(0,0,0)}to{transform:translate3d(-50%,0,0)}}
.spotlight{width:430px;height:430px;max-width:none;max-height:none;aspect-ratio:auto;padding:16px 22px;grid-template-columns:1fr;grid-template-rows:auto minmax(0,1fr) auto auto}.spotlight .title{grid-column:1;grid-row:1;writing-mode:horizontal-tb;font-size:54px;margin:0 0 5px!important}.spotlight .gift-image{grid-column:1;grid-row:2;width:82%;height:100%;max-width:none;max-height:225px}.spotlight .user{grid-column:1;grid-row:3;font-size:49px}.spotlight .value{grid-column:1;grid-row:4;font-size:31px}.timer{width:700px;font-size:128px}.smart{min-width:0;width:960px;font-size:37px}.gacha{width:960px;height:280px}.leaderboard{width:570px;max-width:none}.leaderboard .title{font-size:40px}.rank{font-size:24px}.commands{width:960px;height:205px;display:flex;align-items:center}body.preview-mode .panel,body.preview-mode .gacha,body.preview-mode .commands{flex-shrink:0;box-sizing:border-box}
body.widget-win-count .win{position:relative;width:1000px!important;height:1000px!important;max-width:none;max-height:none;display:block;padding:0!important;border:0!important;border-radius:0!important;background:transparent!important;box-shadow:none!important;overflow:visible!important}body.widget-win-count .win-bg{position:absolute;z-index:0;display:block;background:var(--bg);border-radius:45px}body.widget-win-count .win .label,body.widget-win-count .win .current,body.widget-win-count .win .target{position:absolute;z-index:2;display:flex;align-items:center;justify-content:center;margin:0;padding:0;color:var(--text);font-family:var(--font);font-style:normal;font-weight:900;line-height:1;white-space:nowrap;-webkit-text-stroke:var(--win-stroke) var(--accent);paint-order:stroke fill;filter:none;text-shadow:none}body.widget-win-count .win .label{display:flex;text-transform:uppercase;letter-spacing:-.065em;-webkit-text-stroke-color:var(--win-title-accent)}body.widget-win-count .win .current.negative{color:#ff244f}body.widget-win-count .win .divider{position:absolute;z-index:2;display:block;box-sizing:border-box;background:var(--text);border:var(--divider-stroke) solid var(--accent);border-radius:9px}body.widget-win-count .win .trophy{position:absolute;z-index:1;display:block;object-fit:contain;filter:none}
body.widget-win-count.style-style-1{--win-stroke:7px;--divider-stroke:7px;--win-number-clearance:22px}body.widget-win-count.style-style-1 .win-bg{left:257px;top:0;width:500px;height:1000px}body.widget-win-count.style-style-1 .label{left:285px;top:21px;width:430px;height:174px;font-size:180px;transform:scaleX(.94)}body.widget-win-count.style-style-1 .current{left:442px;top:178px;width:140px;height:153px;font-size:150px}body.widget-win-count.style-style-1 .divider{left:419px;top:364px;width:190px;height:29px}body.widget-win-count.style-style-1 .target{left:441px;top:350px;width:140px;height:155px;font-size:150px}body.widget-win-count.style-style-1 .trophy{left:269px;top:510px;width:490px;height:490px}
body.widget-win-count.style-style-2{--win-stroke:7px;--divider-stroke:7px;--win-number-clearance:28px}body.widget-win-count.style-style-2 .win-bg{left:0;top:407px;width:1000px;height:300px}body.widget-win-count.style-style-2 .trophy{left:0;top:443px;width:230px;height:230px}body.widget-win-count.style-style-2 .label{left:185px;top:474px;width:410px;height:174px;font-size:180px;transform:scaleX(.94)}body.widget-win-count.style-style-2 .current{left:663px;top:477px;width:140px;height:153px;font-size:150px}body.widget-win-count.style-style-2 .divider{left:790px;top:517px;width:30px;height:148px;transform:rotate(16deg)}body.widget-win-count.style-style-2 .target{left:821px;top:472px;width:140px;height:155px;font-size:150px}
body.widget-win-count.style-style-3{--win-stroke:14px;--divider-stroke:15px;--win-number-clearance:30px}body.widget-win-count.style-style-3 .win-bg{left:123px;top:0;width:763px;height:1000px}body.widget-win-count.style-style-3 .label{left:144px;top:22px;width:744px;height:286px;font-size:315px;transform:scaleX(.96)}body.widget-win-count.style-style-3 .current{left:390px;top:325px;width:230px;height:305px;font-size:400px;transform:translateY(-22px)}body.widget-win-count.style-style-3 .divider{left:347px;top:653px;width:316px;height:61px;border-radius:18px}body.widget-win-count.style-style-3 .target{left:323px;top:611px;width:360px;height:315px;font-size:350px}body.widget-win-count.style-style-3 .trophy{display:none}
body.widget-win-count.style-style-4{--win-stroke:10px;--divider-stroke:10px;--win-number-clearance:32px}body.widget-win-count.style-style-4 .win-bg{left:0;top:372px;width:1000px;height:300px}body.widget-win-count.style-style-4 .label{left:12px;top:423px;width:510px;height:216px;font-size:235px;transform:scaleX(.9)}body.widget-win-count.style-style-4 .current{left:579px;top:420px;width:170px;height:225px;font-size:275px;transform:translateY(-23px)}body.widget-win-count.style-style-4 .divider{left:754px;top:444px;width:45px;height:220px;transform:rotate(16deg)}body.widget-win-count.style-style-4 .target{left:807px;top:420px;width:185px;height:225px;font-size:230px;transform:translateY(-38px)}body.widget-win-count.style-style-4 .trophy{display:none}
body.widget-win-count.style-style-5{--win-stroke:25px;--divider-stroke:25px;--win-number-clearance:44px}body.widget-win-count.style-style-5 .win-bg{left:0;top:247px;width:1000px;height:556px}body.widget-win-count.style-style-5 .label,body.widget-win-count.style-style-5 .trophy{display:none}body.widget-win-count.style-style-5 .current{left:42px;top:257px;width:320px;height:480px;font-size:650px;transform:translateY(-48px)}body.widget-win-count.style-style-5 .divider{left:425px;top:278px;width:92px;height:520px;border-radius:0;transform:rotate(16deg)}body.widget-win-count.style-style-5 .target{left:578px;top:255px;width:400px;height:480px;font-size:520px;transform:translateY(-90px)}
body.widget-win-count.style-style-6{--win-stroke:20px;--divider-stroke:20px;--win-number-clearance:36px}body.widget-win-count.style-style-6 .win-bg{left:224px;top:0;width:557px;height:1000px}body.widget-win-count.style-style-6 .label,body.widget-win-count.style-style-6 .trophy{display:none}body.widget-win-count.style-style-6 .current{left:365px;top:21px;width:275px;height:390px;font-size:500px;transform:translateY(-45px)}body.widget-win-count.style-style-6 .divider{left:339px;top:419px;width:417px;height:76px;border-radius:14px}body.widget-win-count.style-style-6 .target{left:360px;top:575px;width:325px;height:410px;font-size:410px;transform:translateY(-70px) scaleX(.94)}
</style></head><body><div id="widget-viewport"><div id="app"></div></div><script>
const app=document.getElementById('app'),widgetViewport=document.getElementById('widget-viewport'),parts=location.pathname.split('/').filter(Boolean),key=decodeURIComponent(parts[0]==='widget'?(parts[1]||'likes'):'likes'),previewMode=new URLSearchParams(location.search).get('preview')==='1';let lastSignature='',lastSoundSignal=null,lastSoundAt=0,currentState=null,stateEtag='',stopped=false,syncTimer=0,clockTimer=0,widgetFitFrame=0,gachaAnimationFrame=0,syncController=null,widgetFitObserver=null;
const value=(o,c,p,f)=>o?.[c]??o?.[p]??f,esc=s=>String(s??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c])),clamp=(n,a,b)=>Math.min(b,Math.max(a,Number(n)||0)),color=(raw,f)=>/^(transparent|#[0-9a-f]{6}|#[0-9a-f]{8})$/i.test(String(raw||''))?String(raw):f,image=(src,cls='')=>{let url=String(src||'/assets/system/viewjoinicon.png');if(url.startsWith('/assets/')&&!/[?&]cap=/.test(url))url+=(url.includes('?')?'&':'?')+'cap='+encodeURIComponent(new URLSearchParams(location.search).get('cap')||'');return`<img class="${cls}" src="${esc(url)}" alt="">`},format=n=>Number(n||0).toLocaleString();
function elapsed(start){if(!start)return 0;return Math.max(0,Math.floor((Date.now()-Date.parse(start))/1000))}function clock(seconds){seconds=Math.max(0,Math.floor(seconds));const h=Math.floor(seconds/3600),m=Math.floor(seconds%3600/60),s=seconds%60;return[h,m,s].map(v=>String(v).padStart(2,'0')).join(':')}function config(state){return value(state,'widgets','Widgets',[]).find(w=>value(w,'key','Key','')===key)||{key}}function preset(state){const ps=value(state,'presets','Presets',[]),active=value(state,'activePresetId','ActivePresetId','');return ps.find(p=>value(p,'id','Id','')===active)||ps[0]||{events:[]}}
function widgetDesign(c){const style=String(value(c,'style','Style','')).toLowerCase();if(key==='likes'||key==='follow')return[960,150];if(key==='top-gift'||key==='top-streak')return[430,430];if(key==='countdown')return[700,180];if(key==='win-count')return[1000,1000];if(key==='smart-bar')return[960,110];if(key==='gacha')return[960,280];if(key==='chat-command')return[960,205];if(key==='top-donators'||key==='top-likes')return style.includes('arena wide')?[1000,500]:[570,650];return[960,540]}
function scheduleWidgetFit(){if(widgetFitFrame)return;widgetFitFrame=requestAnimationFrame(()=>{widgetFitFrame=0;const width=parseFloat(getComputedStyle(document.documentElement).getPropertyValue('--design-width'))||960,height=parseFloat(getComputedStyle(document.documentElement).getPropertyValue('--design-height'))||540,scale=Math.min(1,widgetViewport.clientWidth/width,widgetViewport.clientHeight/height);document.documentElement.style.setProperty('--widget-scale',String(Math.max(.01,scale)))})}
function setup(c){const style=String(value(c,'style','Style','modern')).toLowerCase().replace(/[^a-z0-9]+/g,'-'),design=widgetDesign(c),accent=color(value(c,'accentColor','AccentColor','#30AFFF'),'#30AFFF');document.body.className='widget-'+key+' style-'+style+(previewMode?' preview-mode':'');document.documentElement.style.setProperty('--design-width',design[0]+'px');document.documentElement.style.setProperty('--design-height',design[1]+'px');document.documentElement.style.setProperty('--text',color(value(c,'textColor','TextColor','#fff'),'#fff'));document.documentElement.style.setProperty('--bg',color(value(c,'backgroundColor','BackgroundColor','#202224'),'#202224'));document.documentElement.style.setProperty('--accent',accent);document.documentElement.style.setProperty('--win-title-accent',style==='style-3'&&accent.toUpperCase()==='#808080'?'#806400':accent);document.documentElement.style.setProperty('--font',`'${String(value(c,'fontFamily','FontFamily','Segoe UI')).replace(/'/g,'')}',sans-serif`);scheduleWidgetFit()}
function fitWinNumbers(){const run=()=>{const scale=Math.max(.01,parseFloat(getComputedStyle(document.documentElement).getPropertyValue('--widget-scale'))||1),clearance=parseFloat(getComputedStyle(document.body).getPropertyValue('--win-number-clearance'))||24;app.querySelectorAll('.win .current,.win .target').forEach(node=>{node.style.removeProperty('font-size');if(node.clientWidth<1||Array.from(node.textContent||'').length<=1)return;const style=getComputedStyle(node),base=parseFloat(style.fontSize)||16,stroke=parseFloat(style.webkitTextStrokeWidth)||0,range=document.createRange();range.selectNodeContents(node);const measured=range.getBoundingClientRect().width/scale,available=Math.max(1,node.clientWidth-stroke*2-clearance);if(measured>available)node.style.fontSize=`${Math.max(18,base*available/measured)}px`})};run();document.fonts?.ready?.then(run)}
function goal(c,current,kind){const target=Math.max(1,value(c,'goal','Goal',100)),pct=clamp(current/target*100,0,100),angled=String(value(c,'style','Style','')).toLowerCase().includes('angle')?' angled':'';return `<div class="panel goal${angled}"><div class="headline"><span class="name">${esc(value(c,'title','Title',kind))}</span><span class="numbers">${format(current)} / ${format(target)} ${esc(kind)}</span></div><div class="track"><div class="fill" style="width:${pct}%"></div></div><div class="percent">${Math.floor(pct)}%</div></div>`}
function spotlight(c,gift,streak){const user=value(gift,'username','Username','USERNAME'),name=value(gift,'giftName','GiftName','Gift'),amount=streak?'x '+format(value(gift,'count','Count',0)):`${image('/assets/system/coin.png','coin-icon')} ${format(value(gift,'coins','Coins',0))} coins`;return `<div class="panel spotlight"><div class="title">${esc(value(c,'title','Title',streak?'TOP STREAK':'TOP GIFT'))}</div>${image(value(gift,'image','Image',''),'gift-image')}<div class="user">${esc(user)}</div><div class="value">${amount}<small>${esc(name)}</small></div></div>`}
function leaderboard(c,items,kind){const limit=clamp(value(c,'limit','Limit',5),1,50),unit=kind==='likes'?'♥':image('/assets/system/coin.png','coin-icon'),rows=(items||[]).slice(0,limit).map((x,i)=>`<div class="rank"><span class="number">${i+1}</span>${image(value(x,'avatar','Avatar',''), 'rank-avatar')}<span>${esc(value(x,'username','Username','Viewer'))}</span><span>${format(value(x,'value','Value',0))} ${unit}</span></div>`).join('');return `<div class="panel leaderboard"><div class="title">${esc(value(c,'title','Title','TOP'))}</div>${rows||'<div class="empty">Waiting for LIVE data…</div>'}</div>`}
function hashSeed(text){let seed=2166136261;for(const char of String(text||'welvinex')){seed^=char.charCodeAt(0);seed=Math.imul(seed,16777619)}return seed>>>0}function seeded(seed){return()=>{seed+=0x6D2B79F5;let n=seed;n=Math.imul(n^n>>>15,n|1);n^=n+Math.imul(n^n>>>7,n|61);return((n^n>>>14)>>>0)/4294967296}}
function rarityKey(raw){const key=String(raw||'White').toLowerCase();return['white','green','blue','purple','yellow','red'].includes(key)?key:'white'}function rarityWeight(raw){return{white:50,green:25,blue:15,purple:5,yellow:1,red:.1}[rarityKey(raw)]}function weightedCard(pool,rarities,random){let total=0;for(const event of pool)total+=rarityWeight(rarities.get(String(value(event,'id','Id','')))||'white');let roll=random()*total;for(const event of pool){roll-=rarityWeight(rarities.get(String(value(event,'id','Id','')))||'white');if(roll<0)return event}return pool[pool.length-1]}
function gacha(c,state){const p=preset(state),events=value(p,'events','Events',[]),live=value(state,'live','Live',{}),spin=value(live,'gachaSpinId','GachaSpinId','');if(!spin)return '';const selected=value(live,'gachaEventId','GachaEventId',''),settings=value(c,'gachaRarities','GachaRarities',[])||[],rarities=new Map(settings.map(item=>[String(value(item,'eventId','EventId','')),rarityKey(value(item,'rarity','Rarity','White'))])),legacy=value(c,'gachaFunctions','GachaFunctions',[]),configured=settings.length?settings.map(item=>String(value(item,'eventId','EventId',''))):legacy,pool=(configured?.length?events.filter(event=>configured.includes(String(value(event,'id','Id','')))):events);if(!pool.length)return '';const winner=pool.find(event=>value(event,'id','Id','')===selected)||pool[0],running=value(live,'isGachaRunning','IsGachaRunning',false),random=seeded(hashSeed(spin)),cards=[];let selectedIndex=3;if(running){const leadCount=Math.max(48,pool.length*10),tailCount=Math.max(12,pool.length*3);for(let index=0;index<leadCount;index++)cards.push(weightedCard(pool,rarities,random));selectedIndex=cards.length;cards.push(winner);for(let index=0;index<tailCount;index++)cards.push(weightedCard(pool,rarities,random))}else{const center=Math.max(0,pool.indexOf(winner));for(let offset=-3;offset<=3;offset++)cards.push(pool[(center+offset+pool.length)%pool.length])}const html=cards.map((event,index)=>{const id=String(value(event,'id','Id','')),rarity=rarities.get(id)||'white';return`<div class="gacha-card rarity-${rarity} ${index===selectedIndex?'selected':''}">${image(value(event,'functionImage','FunctionImage',''))}<div>${esc(value(event,'name','Name','Event'))}</div></div>`}).join('');return`<div class="gacha" data-running="${running}" data-start="${esc(value(live,'gachaStartedAtUtc','GachaStartedAtUtc',''))}" data-duration="${clamp(value(live,'gachaDurationMs','GachaDurationMs',4000),250,60000)}"><div class="gacha-window"><div class="gacha-track">${html}</div></div></div>`}
function startGachaAnimation(){cancelAnimationFrame(gachaAnimationFrame);const stage=app.querySelector('.gacha-window'),track=app.querySelector('.gacha-track'),selected=track?.querySelector('.gacha-card.selected');if(!stage||!track||!selected)return;const target=Math.max(0,selected.offsetLeft+selected.offsetWidth/2-stage.clientWidth/2),root=stage.closest('.gacha'),running=root?.dataset.running==='true',duration=Number(root?.dataset.duration)||4000,start=Date.parse(root?.dataset.start||''),elapsed=Number.isFinite(start)?Math.max(0,Date.now()-start):0,remaining=Math.max(0,duration-elapsed);track.style.transition='none';track.style.transform=!running||remaining===0?`translate3d(${-target}px,0,0)`:'translate3d(0,0,0)';if(!running||remaining===0)return;gachaAnimationFrame=requestAnimationFrame(()=>{gachaAnimationFrame=requestAnimationFrame(()=>{track.style.transition=`transform ${remaining}ms cubic-bezier(.05,.82,.08,1)`;track.style.transform=`translate3d(${-target}px,0,0)`})})}
function commands(c,state){let items=value(state,'chatCommands','ChatCommands',[]).slice(0,clamp(value(c,'limit','Limit',10),1,50));if(!items.length)return '<div class="panel empty">No Chat trigger with a Message value in the active preset.</div>';items=[...items,...items];document.documentElement.style.setProperty('--command-duration',Math.max(20,items.length*2.4)+'s');return `<div class="commands"><div class="command-track">${items.map(x=>`<div class="command-card">${image(value(x,'image','Image',''))}<div class="function">${esc(value(x,'name','Name','Event'))}</div><div class="message">${esc(value(x,'value','Value',''))}</div></div>`).join('')}</div></div>`}
function render(state){const c=config(state),l=value(state,'live','Live',{});setup(c);let html='';if(key==='likes')html=goal(c,value(l,'likeProgress','LikeProgress',0),'likes');else if(key==='follow')html=goal(c,value(l,'followProgress','FollowProgress',0),'follows');else if(key==='top-gift')html=spotlight(c,value(l,'topGift','TopGift',{}),false);else if(key==='top-streak')html=spotlight(c,value(l,'topStreak','TopStreak',{}),true);else if(key==='countdown')html=`<div class="panel timer" data-clock="countdown" data-start="${esc(value(l,'liveStartedAtUtc','LiveStartedAtUtc',''))}" data-live="${value(l,'isLive','IsLive',false)}" data-duration="${value(c,'durationSeconds','DurationSeconds',300)}"></div>`;else if(key==='win-count'){const current=Number(value(c,'winCount','WinCount',0))||0;html=`<div class="panel win"><i class="win-bg"></i>${image('/assets/system/cup.png','trophy')}<span class="label">${esc(value(c,'title','Title','WIN'))}</span><b class="current${current<0?' negative':''}">${format(current)}</b><i class="divider"></i><b class="target">${format(value(c,'goal','Goal',5))}</b></div>`}else if(key==='smart-bar')html=`<div class="panel smart"><span class="stat"><i class="live-dot"></i><b data-clock="elapsed" data-start="${esc(value(l,'liveStartedAtUtc','LiveStartedAtUtc',''))}"></b></span><span class="stat follower">${image('/assets/system/followicon.png','smart-icon')}${format(value(l,'totalFollows','TotalFollows',0))}</span><span class="stat coin">${image('/assets/system/coin.png','smart-icon')}${format(value(l,'totalCoins','TotalCoins',0))}</span><span class="stat">◉ ${format(value(l,'viewerCount','ViewerCount',0))}</span></div>`;else if(key==='gacha')html=gacha(c,state);else if(key==='top-donators')html=leaderboard(c,value(l,'topDonators','TopDonators',[]),'coins');else if(key==='top-likes')html=leaderboard(c,value(l,'topLikes','TopLikes',[]),'likes');else if(key==='chat-command')html=commands(c,state);app.innerHTML=html;if(key==='win-count')fitWinNumbers();if(key==='gacha')startGachaAnimation();tickClocks();scheduleWidgetFit()}
function tickClocks(){document.querySelectorAll('[data-clock]').forEach(node=>{const mode=node.dataset.clock,start=node.dataset.start;if(mode==='elapsed')node.textContent=clock(elapsed(start));else{const duration=Number(node.dataset.duration)||300,nodeLive=node.dataset.live==='true',remaining=nodeLive?duration-elapsed(start):duration;node.textContent=clock(remaining)}})}function clockLoop(){if(stopped)return;tickClocks();clockTimer=setTimeout(clockLoop,document.hidden?1000:250)}clockLoop();
function signatureFor(c,state){const l=value(state,'live','Live',{}),active=value(state,'activePresetId','ActivePresetId','');if(key==='chat-command')return JSON.stringify([c,active,value(state,'chatCommands','ChatCommands',[])]);if(key==='gacha')return JSON.stringify([c,active,value(l,'gachaSpinId','GachaSpinId',''),value(l,'gachaEventId','GachaEventId',''),value(l,'isGachaRunning','IsGachaRunning',false),value(l,'gachaStartedAtUtc','GachaStartedAtUtc',''),value(l,'gachaDurationMs','GachaDurationMs',0),value(preset(state),'events','Events',[])]);if(key==='likes')return JSON.stringify([c,value(l,'likeProgress','LikeProgress',0)]);if(key==='follow')return JSON.stringify([c,value(l,'followProgress','FollowProgress',0)]);if(key==='top-gift')return JSON.stringify([c,value(l,'topGift','TopGift',{})]);if(key==='top-streak')return JSON.stringify([c,value(l,'topStreak','TopStreak',{})]);if(key==='top-donators')return JSON.stringify([c,value(l,'topDonators','TopDonators',[])]);if(key==='top-likes')return JSON.stringify([c,value(l,'topLikes','TopLikes',[])]);if(key==='smart-bar')return JSON.stringify([c,value(l,'liveStartedAtUtc','LiveStartedAtUtc',''),value(l,'totalFollows','TotalFollows',0),value(l,'totalCoins','TotalCoins',0),value(l,'viewerCount','ViewerCount',0)]);return JSON.stringify([c,value(l,'isLive','IsLive',false),value(l,'liveStartedAtUtc','LiveStartedAtUtc','')])}
function soundSignal(l,c){if(key==='likes')return value(l,'likeGoalHits','LikeGoalHits',0);if(key==='follow')return value(l,'followGoalHits','FollowGoalHits',0);if(key==='top-gift'||key==='top-streak')return value(l,'giftRevision','GiftRevision',0);if(key==='gacha')return value(l,'gachaRevision','GachaRevision',0);if(key==='win-count')return value(c,'winCount','WinCount',0);return 0}function maybePlay(c,l){if(previewMode)return;const signal=String(soundSignal(l,c));if(lastSoundSignal===null){lastSoundSignal=signal;return}if(signal===lastSoundSignal)return;lastSoundSignal=signal;if(!value(c,'soundEnabled','SoundEnabled',false)||signal==='0')return;const now=Date.now();if(key==='gacha'&&now-lastSoundAt<240)return;lastSoundAt=now;const source=value(c,'soundUrl','SoundUrl','');if(!source)return;const audio=new Audio(source);audio.volume=clamp(value(c,'soundVolume','SoundVolume',80),0,100)/100;audio.play().catch(()=>{})}
async function sync(){if(stopped)return;try{syncController=new AbortController();const headers=stateEtag?{'If-None-Match':stateEtag}:{};const response=await fetch('/api/state',{cache:'no-store',headers,signal:syncController.signal});if(response.status!==304){stateEtag=response.headers.get('ETag')||stateEtag;const state=await response.json(),c=config(state),l=value(state,'live','Live',{});currentState=state;maybePlay(c,l);const signature=signatureFor(c,state);if(signature!==lastSignature){lastSignature=signature;render(state)}}}catch{}finally{syncController=null;if(!stopped)syncTimer=setTimeout(sync,document.hidden?3000:(key==='gacha'?500:750))}}document.addEventListener('visibilitychange',()=>document.body.classList.toggle('page-hidden',document.hidden));window.addEventListener('resize',scheduleWidgetFit);window.visualViewport?.addEventListener('resize',scheduleWidgetFit);if('ResizeObserver'in window){widgetFitObserver=new ResizeObserver(scheduleWidgetFit);widgetFitObserver.observe(widgetViewport)}window.addEventListener('pagehide',()=>{stopped=true;clearTimeout(syncTimer);clearTimeout(clockTimer);cancelAnimationFrame(widgetFitFrame);cancelAnimationFrame(gachaAnimationFrame);widgetFitObserver?.disconnect();syncController?.abort();app.replaceChildren();currentState=null});sync();
</script></body></html>
""";

    /// <summary>
    /// Stops the server before disposing the gate. Disposing first could make running handlers fail
    /// on Release.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _requestGate.Dispose();
    }

    /// <summary>
    /// Cancels first, so handlers waiting at the gate or writing responses see cancellation. It
    /// then closes the listener, which ends a pending accept, and then awaits the loop. After that
    /// it clears the URI, media map and state cache. Calling it again, or before StartAsync, is
    /// harmless because every field is null-checked.
    /// </summary>
    public async Task StopAsync()
    {
        _shutdown?.Cancel();
        // Makes GetContextAsync fail with HttpListenerException, which the accept loop treats as
        // its exit signal.
        _listener?.Close();
        if (_loop is not null)
        {
            // Only cancellation is expected from the loop, which catches its own listener errors.
            // Anything else propagates to the caller.
            try { await _loop; } catch (OperationCanceledException) { }
        }
        _listener = null;
        OverlayUri = null;
        // Old /media/ URLs stop resolving after a stop, until Publish or GetMediaUrl registers the
        // same files again and produces the same tokens.
        _media.Clear();
        // Reset under the lock, so a GetCachedState call running at the same time never sees a
        // partly cleared cache.
        lock (_stateCacheLock)
        {
            _cachedState = "{}";
            _cachedStateEtag = "\"empty\"";
            _cachedStateAt = 0;
        }
        // Disposed only after the loop finished, because the loop and handlers were using its
        // token.
        _shutdown?.Dispose();
        _shutdown = null;
    }

    /// <summary>
    /// Returns the state payload and its ETag, rebuilding them at most once every 250 ms. A request
    /// at 100 ms after a build gets the cached pair, and one at 300 ms triggers a rebuild. The
    /// provider is called while the lock is held, so requests that arrive together share one
    /// provider call.
    /// </summary>
    private (string Payload, string Etag) GetCachedState()
    {
        // Taken before the lock, so time spent waiting for the lock counts toward the snapshot's
        // age.
        var now = Stopwatch.GetTimestamp();
        lock (_stateCacheLock)
        {
            // Zero marks an empty cache, so the first call after construction or StopAsync always
            // rebuilds.
            if (_cachedStateAt != 0 && Stopwatch.GetElapsedTime(_cachedStateAt, now) < TimeSpan.FromMilliseconds(250))
            {
                return (_cachedState, _cachedStateEtag);
            }

            // A missing provider gives "{}". A provider that returns invalid JSON makes Parse
            // throw out of this method, and HandleAsync then aborts the request.
            var state = JsonNode.Parse(_stateProvider?.Invoke() ?? "{}");
            // Called without an authority, so media URLs stay relative and resolve against
            // whichever host the page was loaded from.
            AuthenticateMedia(state);
            _cachedState = state?.ToJsonString() ?? "{}";
            // The first 16 hex characters of the payload's SHA-256, wrapped in quotes. Identical
            // payloads always get identical ETags, which lets polling clients receive 304 while
            // the state is unchanged.
            _cachedStateEtag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_cachedState)))[..16].ToLowerInvariant() + "\"";
            _cachedStateAt = now;
            return (_cachedState, _cachedStateEtag);
        }
    }

    /// <summary>
    /// Encodes the text once so Content-Length is exact. For HEAD the headers report the full
    /// length but no body is written.
    /// </summary>
    private static async Task WriteAsync(HttpListenerContext context, string content, string contentType, CancellationToken cancellationToken)
    {
        var buffer = Encoding.UTF8.GetBytes(content);
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = buffer.Length;
        if (context.Request.HttpMethod != "HEAD")
        {
            await context.Response.OutputStream.WriteAsync(buffer, cancellationToken);
        }
        // Closing completes the response. Without it the client would keep waiting for the rest of
        // the declared length.
        context.Response.Close();
    }

    /// <summary>
    /// Streams a file with its length. It repeats the root and file checks at send time, so a file
    /// that changed or moved since routing is answered 404.
    /// </summary>
    private async Task WriteFileAsync(HttpListenerContext context, string path, string contentType, CancellationToken cancellationToken)
    {
        context.Response.ContentType = contentType;
        if (!MediaSecurityPolicy.IsInsideTrustedRoot(path, _trustedMediaRoots) || !MediaSecurityPolicy.IsValidFile(path))
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        // Opened only after the checks. If opening fails, the exception reaches HandleAsync's
        // catch and the response is aborted.
        await using var input = File.OpenRead(path);
        // Set before any bytes are written, because HttpListener needs the length before the body
        // starts.
        context.Response.ContentLength64 = input.Length;
        if (context.Request.HttpMethod != "HEAD")
        {
            await input.CopyToAsync(context.Response.OutputStream, cancellationToken);
        }
        context.Response.Close();
    }

    /// <summary>
    /// Maps a lowercased extension to a MIME type, so "clip.MP4" gives video/mp4. PNG and any
    /// unknown or missing extension both give image/png.
    /// </summary>
    internal static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".webp" => "image/webp",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".svg" => "image/svg+xml",
        ".wav" => "audio/wav",
        ".mp3" => "audio/mpeg",
        ".ogg" => "audio/ogg",
        ".m4a" => "audio/mp4",
        ".wma" => "audio/x-ms-wma",
        ".mp4" or ".m4v" => "video/mp4",
        ".webm" => "video/webm",
        ".mov" => "video/quicktime",
        ".avi" => "video/x-msvideo",
        _ => "image/png"
    };
}
