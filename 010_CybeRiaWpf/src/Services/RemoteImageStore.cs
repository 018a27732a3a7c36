/*
 * Loads remote images over HTTP or HTTPS and keeps validated copies on disk, each named by a
 * SHA-256 hash of its absolute URL. LoadAsync makes concurrent callers for one URL share a single
 * LoadCoreAsync task. That task serves a disk copy when it is versioned or under five minutes old;
 * otherwise it returns the stale copy and queues a background revalidation through QueueRefresh.
 * Network fetches send a stored ETag, retry once on transient failures, cap the size at
 * MaximumBytes and fall back to the previous copy when they fail. Foreground fetches share six
 * slots and background refreshes share two.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace CybeRia.Wpf.Services;

/// <summary>
/// Shares remote image bytes, caches them on disk and runs one download per URL at a time.
/// </summary>
public sealed class RemoteImageStore
{
    /// <summary>
    /// Process-wide instance whose cache lives under the user's local application data folder.
    /// </summary>
    public static RemoteImageStore Shared { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CybeRia", "WPF", "ServerCache", "Images-v1"));

    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes; bounds cached files, Content-Length and streamed bodies
    /// alike.
    /// </summary>
    public const int MaximumBytes = 10 * 1024 * 1024;
    private readonly string _directory;
    private readonly HttpClient _http;
    /// <summary>
    /// At most six foreground downloads run at once; refresh calls (revalidate) do not take these
    /// slots.
    /// </summary>
    private readonly SemaphoreSlim _downloads = new(6, 6);
    /// <summary>
    /// QueueRefresh takes a slot without waiting, and the refresh task releases it when it ends.
    /// </summary>
    private readonly SemaphoreSlim _backgroundDownloads = new(2, 2);
    /// <summary>
    /// Lazy with ExecutionAndPublication ensures one LoadCoreAsync per URL even if GetOrAdd runs
    /// its factory twice under contention.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<RemoteImageData>>> _inflight = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Lazy<Task>> _refreshes = new(StringComparer.Ordinal);
    private readonly object _refreshLock = new();
    /// <summary>
    /// Last refresh start per URL, used to allow at most one refresh per five minutes; capped at
    /// 512 entries.
    /// </summary>
    private readonly Dictionary<string, DateTime> _refreshAttempts = new(StringComparer.Ordinal);

    public RemoteImageStore(string directory, HttpClient? http = null)
    {
        _directory = directory;
        // The client has no overall timeout because each request carries its own 20-second token.
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    public async Task<RemoteImageData> LoadAsync(string url, CancellationToken cancellationToken = default)
    {
        // Relative URLs and any scheme other than http or https throw before the cache is touched.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https")) throw new InvalidOperationException("The command image URL is invalid.");
        var operation = _inflight.GetOrAdd(uri.AbsoluteUri,
            key => new Lazy<Task<RemoteImageData>>(() => LoadCoreAsync(new Uri(key)),
                LazyThreadSafetyMode.ExecutionAndPublication));
        var task = operation.Value;
        // Cancellation ends only this caller's wait; the shared task keeps running for other
        // callers.
        try { return await task.WaitAsync(cancellationToken).ConfigureAwait(false); }
        finally
        {
            // Removing by key and value pair drops only this operation, never a newer one added
            // later. If the wait ended early, removal waits for the task, so late callers still
            // share it.
            if (task.IsCompleted) _inflight.TryRemove(new KeyValuePair<string, Lazy<Task<RemoteImageData>>>(uri.AbsoluteUri, operation));
            else _ = task.ContinueWith(_ => _inflight.TryRemove(new KeyValuePair<string, Lazy<Task<RemoteImageData>>>(uri.AbsoluteUri, operation)),
                TaskScheduler.Default);
        }
    }

    private void QueueRefresh(Uri uri)
    {
        lock (_refreshLock)
        {
            // A refresh already running for this URL is not duplicated.
            if (_refreshes.ContainsKey(uri.AbsoluteUri)) return;
            if (_refreshAttempts.TryGetValue(uri.AbsoluteUri, out var attempted) &&
                DateTime.UtcNow - attempted < TimeSpan.FromMinutes(5)) return;
            // With both background slots busy, the refresh is skipped rather than queued.
            if (!_backgroundDownloads.Wait(0)) return;
            // At 512 entries the oldest timestamp is evicted, found by a full scan.
            if (_refreshAttempts.Count >= 512)
            {
                var oldest = _refreshAttempts.MinBy(pair => pair.Value).Key;
                _refreshAttempts.Remove(oldest);
            }
            _refreshAttempts[uri.AbsoluteUri] = DateTime.UtcNow;
        }
        var operation = _refreshes.GetOrAdd(uri.AbsoluteUri,
            _ => new Lazy<Task>(() => Task.Run(async () =>
            {
                // Errors are swallowed because nothing awaits this task; revalidate makes
                // LoadCoreAsync go to the network despite a stale copy.
                try { await LoadCoreAsync(uri, revalidate: true).ConfigureAwait(false); }
                catch { }
                finally { _backgroundDownloads.Release(); }
            })));
        // Clears the entry once the refresh ends, using the same pair-based removal as LoadAsync.
        _ = operation.Value.ContinueWith(_ =>
            _refreshes.TryRemove(new KeyValuePair<string, Lazy<Task>>(uri.AbsoluteUri, operation)), TaskScheduler.Default);
    }

    private async Task<RemoteImageData> LoadCoreAsync(Uri uri, bool revalidate = false)
    {
        // 64 uppercase hex characters; the .image, .etag and .hash files all share this base name.
        var name = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(uri.AbsoluteUri)));
        var cachePath = Path.Combine(_directory, name + ".image");
        RemoteImageData? previous = null;
        try
        {
            if (File.Exists(cachePath))
            {
                // Empty or oversized files count as absent and lead to a download.
                var length = new FileInfo(cachePath).Length;
                if (length > 0 && length <= MaximumBytes)
                {
                    var cached = await File.ReadAllBytesAsync(cachePath).ConfigureAwait(false);
                    // A corrupt file throws InvalidOperationException, which the catch below
                    // absorbs, leaving previous null so a full download follows.
                    previous = Validate(cached);
                    // Versioned URLs never expire; others stay fresh for five minutes after the
                    // last write, which a 304 reply also renews.
                    if (IsVersioned(uri) || DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) <
                        TimeSpan.FromMinutes(5))
                    {
                        CybeRia.Infrastructure.RequestMetrics.Count("image:disk-cache-hit");
                        return previous;
                    }
                    // A foreground caller gets the stale copy at once; a refresh call continues to
                    // the network with it as fallback.
                    if (!revalidate)
                    {
                        QueueRefresh(uri);
                        return previous;
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        // The matching release in the finally block uses the same condition, so only foreground
        // calls release.
        if (!revalidate) await _downloads.WaitAsync().ConfigureAwait(false);
        try
        {
            // Runs at most twice: the first attempt can retry, and the second returns or throws.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    // One 20-second budget covers the headers and the whole body read.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    var etagPath = cachePath + ".etag";
                    // An ETag is sent only with a valid previous copy, so a 304 can always be
                    // answered from it.
                    if (previous is not null && File.Exists(etagPath))
                        request.Headers.TryAddWithoutValidation("If-None-Match", await File.ReadAllTextAsync(etagPath));
                    using var response = await CybeRia.Infrastructure.RequestMetrics.SendTrackedAsync(_http, request,
                            HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                        .ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.NotModified && previous is not null)
                    {
                        File.SetLastWriteTimeUtc(cachePath, DateTime.UtcNow);
                        return previous;
                    }
                    response.EnsureSuccessStatusCode();
                    // Early rejection when the length is declared; the loop below enforces the
                    // limit when it is not.
                    if (response.Content.Headers.ContentLength > MaximumBytes)
                        throw new InvalidOperationException("The command image is larger than 10 MB.");
                    await using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
                    using var output = new MemoryStream();
                    var buffer = new byte[81_920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
                    {
                        // Checked before writing, so no more than MaximumBytes is ever buffered.
                        if (output.Length + read > MaximumBytes) throw new InvalidOperationException("The command image is larger than 10 MB.");
                        output.Write(buffer, 0, read);
                    }
                    // Unsupported content throws InvalidOperationException, which falls back to
                    // previous when one exists.
                    var data = Validate(output.ToArray());
                    try
                    {
                        Directory.CreateDirectory(_directory);
                        // Writing to a unique temporary file and then moving it means the cache
                        // file is replaced whole; the finally deletes the temporary file if the
                        // move did not happen.
                        var temporary = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            await File.WriteAllBytesAsync(temporary, data.Bytes).ConfigureAwait(false);
                            File.Move(temporary, cachePath, overwrite: true);
                            await File.WriteAllTextAsync(cachePath + ".hash", data.ContentKey);
                            var etag = response.Headers.ETag;
                            if (etag is not null) await File.WriteAllTextAsync(etagPath, etag.ToString());
                        }
                        finally { if (File.Exists(temporary)) File.Delete(temporary); }
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                    // A failed disk write is ignored, and the downloaded image is still returned.
                    return data;
                }
                catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
                {
                    // Retries once after 350 ms for a cancellation, a request error without
                    // status, a 5xx, 408 or 429. Example: a 503 on attempt 0 retries; a 404 does
                    // not.
                    if (attempt == 0 && (exception is not HttpRequestException { StatusCode: { } status } ||
                        status >= HttpStatusCode.InternalServerError ||
                        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests))
                    {
                        await Task.Delay(350).ConfigureAwait(false);
                        continue;
                    }
                    // When retrying is over, a stale copy is preferred to the error; size and
                    // format errors also fall back to it, and otherwise propagate.
                    if (previous is not null) return previous;
                    throw;
                }
                catch (InvalidOperationException) when (previous is not null) { return previous; }
            }
        }
        finally { if (!revalidate) _downloads.Release(); }
    }

    /// <summary>Returns the current content hash without awaiting a server roundtrip, or null when no fresh cached copy exists.</summary>
    public string? CachedContentKey(string url)
    {
        // Any failure, including a malformed URL, gives null.
        try
        {
            var uri = new Uri(url);
            var name = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(uri.AbsoluteUri)));
            var cachePath = Path.Combine(_directory, name + ".image");
            // Same freshness rule as LoadCoreAsync, decided from the file timestamp alone.
            if (File.Exists(cachePath) && (IsVersioned(uri) ||
                DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) < TimeSpan.FromMinutes(5)))
            {
                // Uses the hash saved at download, or computes it from the file and saves it for
                // next time.
                if (File.Exists(cachePath + ".hash")) return File.ReadAllText(cachePath + ".hash");
                var key = Validate(File.ReadAllBytes(cachePath)).ContentKey;
                File.WriteAllText(cachePath + ".hash", key);
                return key;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// True means the content at this URL is treated as unchanging, so its cache never expires.
    /// </summary>
    internal static bool IsVersioned(Uri uri)
    {
        // First rule: this host, a path under /content/, and a query carrying v= or sha256=.
        if (uri.Host.Equals("admin.imagehub.example", StringComparison.OrdinalIgnoreCase) &&
            uri.AbsolutePath.StartsWith("/content/", StringComparison.Ordinal) &&
            (uri.Query.Contains("v=", StringComparison.Ordinal) || uri.Query.Contains("sha256=", StringComparison.Ordinal)))
            return true;
        // Second rule: a host suffix plus a file name of 32 hex characters, an optional image
        // extension, then ~tplv-obj and an image extension.
        return uri.Host.EndsWith(".tiktokcdn.com", StringComparison.OrdinalIgnoreCase) &&
            System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(uri.AbsolutePath),
                @"\A[0-9a-f]{32}(?:\.(?:png|jpe?g|webp|gif))?~tplv-obj\.(?:png|jpe?g|webp|gif)\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    private static RemoteImageData Validate(byte[] bytes)
    {
        // Size rule shared by disk reads and downloads.
        if (bytes.Length == 0 || bytes.Length > MaximumBytes) throw new InvalidOperationException("The command image is empty or larger than 10 MB.");
        var source = bytes.AsSpan();
        // The format comes from the leading signature bytes, not from the URL.
        string? extension =
            source.Length >= 8 && source[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ? ".png" :
            source.Length >= 3 && source[0] == 0xff && source[1] == 0xd8 && source[2] == 0xff ? ".jpg" :
            source.Length >= 6 && (source[..6].SequenceEqual("GIF87a"u8) || source[..6].SequenceEqual("GIF89a"u8)) ? ".gif" :
            source.Length >= 12 && source[..4].SequenceEqual("RIFF"u8) && source[8..12].SequenceEqual("WEBP"u8) ? ".webp" : null;
        if (extension is null) throw new InvalidOperationException("The command image is not a supported PNG, JPG, WEBP, or GIF file.");
        // The key is uppercase hex SHA-256 of the bytes, so identical images from different URLs
        // share one key.
        return new RemoteImageData(bytes, extension, Convert.ToHexString(SHA256.HashData(bytes)));
    }
}

public sealed record RemoteImageData(byte[] Bytes, string Extension, string ContentKey);
