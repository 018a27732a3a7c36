/*
 * Copies user-chosen image, audio and video files into per-kind folders under a state directory,
 * checks their type and validity, and returns the stored path. Each import first looks for a
 * byte-identical stored file (same length, then the same SHA-256 hash) and returns it instead of
 * copying. Images and videos get GUID file names, while audio gets a sanitized name made unique
 * with a counter. Per-kind path lists are loaded lazily under one lock; imports prepend to a
 * loaded list, deletes clear it, and an audio version counter rises on each audio change. Video
 * thumbnails are rendered on demand on a private STA thread, and concurrent requests for one video
 * share a single task.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CybeRia.Infrastructure;

namespace CybeRia.Wpf.Services;

/// <summary>Copies imported media into WELVINEX-owned persistent storage.</summary>
public sealed class UserMediaStore
{
    /// <summary>
    /// Used by EnumerateMedia and DeleteManagedFile. Lookups ignore case, and callers also
    /// lowercase the extension before checking it.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".gif"
    };

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".ogg", ".m4a", ".wma"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".webm", ".mov", ".m4v", ".avi"
    };

    /// <summary>
    /// Static, so it is shared by every store instance, and keyed case-insensitively by video path.
    /// Later calls for the same path get the same task, including a task that finished with an
    /// empty string.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<string>>> VideoThumbnailTasks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Called on each storage check rather than read once, so the limit can change while the store
    /// is alive.
    /// </summary>
    private readonly Func<long> _storageLimit;
    private readonly RemoteImageStore _remoteImages;
    /// <summary>
    /// Guards the three catalogs and _displayNames. Every read-then-replace of these fields happens
    /// under it.
    /// </summary>
    private readonly object _catalogLock = new();
    /// <summary>
    /// Null means the list is not loaded yet or was invalidated by a delete. The next Get call
    /// re-enumerates the folder.
    /// </summary>
    private IReadOnlyList<string>? _imageCatalog;
    private IReadOnlyList<string>? _audioCatalog;
    private IReadOnlyList<string>? _videoCatalog;
    /// <summary>
    /// Read and incremented only through Interlocked, so readers outside the lock see whole values.
    /// </summary>
    private long _audioCatalogVersion;
    /// <summary>
    /// Maps a path relative to RootDirectory to the source file name without its extension. It
    /// stays null until the first DisplayName call.
    /// </summary>
    private Dictionary<string, string>? _displayNames;

    /// <summary>
    /// A cached hash is valid only while the file's length and last-write ticks both still match.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Length, long Ticks, string Key)> ContentKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the content key of a remote image, or null when it cannot be loaded.
    /// </summary>
    public async Task<string?> RemoteContentKeyAsync(string url)
    {
        // Only these three exception types become null. Any other failure from LoadAsync
        // propagates to the caller.
        try { return (await _remoteImages.LoadAsync(url)).ContentKey; }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or InvalidOperationException) { return null; }
    }
    /// <summary>
    /// Follows the same length and timestamp rule as ContentKeys, so an unchanged video is not
    /// probed again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Length, long Ticks, double Seconds)> VideoDurations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Creates a store using the current user's roaming application data.</summary>
    /// <param name="stateDirectory">Hybrid VTuber state directory in application data.</param>
    public UserMediaStore(string stateDirectory, HttpClient? httpClient = null, Func<long>? storageLimit = null)
    {
        // With no limit, long.MaxValue minus the used bytes stays large, so EnsureStorageAvailable
        // never throws.
        _storageLimit = storageLimit ?? (() => long.MaxValue);
        // Without an HttpClient the shared remote store is used. Otherwise the store gets its own
        // cache folder under this state directory.
        _remoteImages = httpClient is null ? RemoteImageStore.Shared : new RemoteImageStore(Path.Combine(stateDirectory, "ServerCache", "Images-v1"), httpClient);
        RootDirectory = Path.Combine(stateDirectory, "UserMedia");
        ImageDirectory = Path.Combine(RootDirectory, "Images");
        AudioDirectory = Path.Combine(RootDirectory, "Audio");
        VideoDirectory = Path.Combine(RootDirectory, "Videos");

        // CreateDirectory does nothing for folders that already exist. It also creates
        // RootDirectory along the way.
        Directory.CreateDirectory(ImageDirectory);
        Directory.CreateDirectory(AudioDirectory);
        Directory.CreateDirectory(VideoDirectory);
    }

    /// <summary>Gets the root storage directory.</summary>
    public string RootDirectory { get; }

    /// <summary>Gets the image storage directory.</summary>
    public string ImageDirectory { get; }

    /// <summary>Gets the audio storage directory.</summary>
    public string AudioDirectory { get; }

    /// <summary>Gets the video storage directory.</summary>
    public string VideoDirectory { get; }

    /// <summary>Gets the UI-owned media dependency snapshot revision.</summary>
    public long AudioCatalogVersion => Interlocked.Read(ref _audioCatalogVersion);

    /// <summary>Gets the original file name for a managed file.</summary>
    public string DisplayName(string path)
    {
        // Bundled catalog entries take priority over any stored name.
        var bundled = BundledAlertCatalog.Find(path);
        if (bundled is not null) return bundled.Name;
        lock (_catalogLock)
        {
            // The table loads once. A missing or unreadable file, or JSON that deserializes to
            // null, leaves an empty table.
            if (_displayNames is null)
            {
                try
                {
                    var namesFile = Path.Combine(RootDirectory, "media-names.json");
                    _displayNames = File.Exists(namesFile)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(namesFile)) ?? new Dictionary<string, string>()
                        : new Dictionary<string, string>();
                }
                catch (Exception error) when (error is IOException or JsonException)
                {
                    _displayNames = new Dictionary<string, string>();
                }
            }
            // The key is relative to RootDirectory, for example Images\abc.png on Windows. With no
            // entry, the fallback strips the extension, so Audio\Song (2).mp3 shows as Song (2).
            return _displayNames.GetValueOrDefault(Path.GetRelativePath(RootDirectory, path), Path.GetFileNameWithoutExtension(path));
        }
    }

    /// <summary>
    /// Records the source file's name for a stored path and rewrites the whole JSON table.
    /// </summary>
    private void RememberDisplayName(string path, string source)
    {
        lock (_catalogLock)
        {
            // Monitor locks are reentrant, so DisplayName's nested lock on the same object does
            // not block here.
            DisplayName(path); // ensures the in-memory table is initialized
            _displayNames![Path.GetRelativePath(RootDirectory, path)] = Path.GetFileNameWithoutExtension(source);
            // A failed write is ignored. The name then survives only in memory until the process
            // ends.
            try { File.WriteAllText(Path.Combine(RootDirectory, "media-names.json"), JsonSerializer.Serialize(_displayNames)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Gets the app-owned media roots trusted outside the media store itself.</summary>
    public IEnumerable<string> TrustedMediaRoots => new[] { RootDirectory }.Concat(MediaSecurityPolicy.ApplicationRoots(null));

    /// <summary>Copies an image into the WELVINEX image store.</summary>
    public string ImportImage(string sourcePath)
    {
        // Checks run in this order before the lock: existence, extension, then the policy check.
        // Any failure throws before anything is copied.
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Image file was not found.", sourcePath);
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".webp" or ".gif"))
            throw new InvalidOperationException("Choose a PNG, JPG, WEBP, or GIF image.");
        MediaSecurityPolicy.RequireValidFile(sourcePath, "image");
        lock (_catalogLock)
        {
            // Deduplicating inside the lock means two concurrent imports of the same bytes yield
            // one stored copy. The second import finds the first one in the catalog.
            var duplicate = FindEquivalent(GetImages(), sourcePath);
            if (duplicate is not null) return duplicate;
            // Only the size of the incoming file is weighed against the remaining space.
            EnsureStorageAvailable(new FileInfo(sourcePath).Length);
            // The N format gives 32 hex digits with no dashes. File.Copy with overwrite false
            // throws rather than replace an existing file.
            var target = Path.Combine(ImageDirectory, $"{Guid.NewGuid():N}{extension}");
            File.Copy(sourcePath, target, false);
            RememberDisplayName(target, sourcePath);
            // Prepending keeps newest-first order without re-enumerating the folder. GetImages
            // above has already loaded the list.
            if (_imageCatalog is not null) _imageCatalog = new[] { target }.Concat(_imageCatalog).ToArray();
            return target;
        }
    }

    /// <summary>
    /// Copies an audio file into the writable WELVINEX audio store.
    /// </summary>
    public string ImportAudio(string sourcePath)
    {
        // Passes the source file name as the display name, so the stored audio file is named after
        // the source.
        return ImportAudioCore(sourcePath, Path.GetFileName(sourcePath), deduplicate: true);
    }

    /// <summary>Imports an audio file using a caller supplied library name.</summary>
    public string ImportAudioDeduplicated(string sourcePath, string? displayName = null) => ImportAudioCore(sourcePath, displayName, true);
    /// <summary>
    /// Looks for a duplicate before ImportImage, which repeats the lookup under the lock.
    /// </summary>
    public string ImportImageDeduplicated(string sourcePath)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Image file was not found.", sourcePath);
        MediaSecurityPolicy.RequireValidFile(sourcePath, "image");
        return FindEquivalent(GetImages(), sourcePath) ?? ImportImage(sourcePath);
    }
    /// <summary>Downloads a remote image, writes it to a temporary file, and imports it.</summary>
    public async Task<string> ImportRemoteImageAsync(string sourceUrl, CancellationToken cancellationToken = default)
    {
        // Unlike RemoteContentKeyAsync, load failures here propagate to the caller.
        var remote = await _remoteImages.LoadAsync(sourceUrl, cancellationToken);
        var bytes = remote.Bytes;
        var extension = remote.Extension;
        // The temporary file sits in RootDirectory, not in Images, so catalog enumeration never
        // lists it. It keeps the remote extension so ImportImage's extension check applies.
        var temporary = Path.Combine(RootDirectory, $"remote-image-{Guid.NewGuid():N}{extension}");
        // The finally block deletes the temporary file whether the import copied, returned a
        // duplicate or threw.
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken);
            return ImportImageDeduplicated(temporary);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Audio keeps a readable name instead of a GUID, so DisplayName's fallback shows it without a
    /// names-table entry.
    /// </summary>
    private string ImportAudioCore(string sourcePath, string? displayName, bool deduplicate)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Audio file was not found.", sourcePath);
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not (".mp3" or ".wav" or ".ogg" or ".m4a" or ".wma"))
            throw new InvalidOperationException("Choose an MP3, WAV, OGG, M4A, or WMA audio file.");
        MediaSecurityPolicy.RequireValidFile(sourcePath, "audio");
        lock (_catalogLock)
        {
            // Every caller shown here passes true.
            if (deduplicate)
            {
                var duplicate = FindEquivalent(GetAudio(), sourcePath);
                if (duplicate is not null) return duplicate;
            }
            EnsureStorageAvailable(new FileInfo(sourcePath).Length);
            // A null display name yields null, which sanitizes to empty and becomes Imported audio
            // on the next line.
            var baseName = SanitizeBaseName(Path.GetFileNameWithoutExtension(displayName));
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "Imported audio";
            // The name is chosen and copied while holding the lock, so two imports in this store
            // do not pick the same free name.
            var target = UniquePath(AudioDirectory, baseName, extension);
            File.Copy(sourcePath, target, false);
            if (_audioCatalog is not null) _audioCatalog = new[] { target }.Concat(_audioCatalog).ToArray();
            // The version rises after the catalog update, so a reader that sees the new version
            // also sees the new list.
            Interlocked.Increment(ref _audioCatalogVersion);
            return target;
        }
    }
    /// <summary>Reports bytes consumed by stored images and audio.</summary>
    public long StorageUsedBytes => Directory.EnumerateFiles(ImageDirectory).Concat(Directory.EnumerateFiles(AudioDirectory)).Sum(path => new FileInfo(path).Length);

    /// <summary>
    /// Subtracting from the limit instead of adding to the used bytes avoids overflow when the
    /// limit is long.MaxValue. Example: with a 1 GiB limit (1073741824) and 1000000000 bytes used,
    /// 73741824 bytes remain, so an 80000000-byte file throws. The message shows the limit in GiB
    /// with up to two decimals.
    /// </summary>
    private void EnsureStorageAvailable(long incomingBytes)
    {
        if (incomingBytes > _storageLimit() - StorageUsedBytes)
            throw new InvalidOperationException($"Images + sounds storage limit reached ({_storageLimit() / (1024d * 1024d * 1024d):0.##} GB). Remove unused uploads or upgrade your plan.");
    }

    /// <summary>Computes a stable content key for local-vs-remote media migration.</summary>
    public static string ContentKey(string path)
    {
        // Returns 64 uppercase hex characters of the SHA-256 hash. The cache is keyed by full
        // path.
        var info = new FileInfo(path);
        // A changed length or write time forces the file to be read and hashed again.
        if (ContentKeys.TryGetValue(info.FullName, out var cached) && cached.Length == info.Length && cached.Ticks == info.LastWriteTimeUtc.Ticks) return cached.Key;
        using var stream = info.OpenRead();
        var key = Convert.ToHexString(SHA256.HashData(stream));
        ContentKeys[info.FullName] = (info.Length, info.LastWriteTimeUtc.Ticks, key);
        return key;
    }

    /// <summary>
    /// Removes media that renders to an already selected asset. Display order,
    /// not directory order, determines which equivalent choice wins.
    /// </summary>
    public static IReadOnlyList<string> DistinctMedia(IEnumerable<string> paths)
        => paths.Where(File.Exists)
            .GroupBy(ContentKey, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();

    /// <summary>Deletes a user-owned image by resolved path without allowing catalog escapes.</summary>
    public bool DeleteImage(string path) => DeleteManagedFile(path, ImageDirectory, ImageExtensions, () => _imageCatalog = null);

    /// <summary>Deletes a user-owned audio file by resolved path without allowing catalog escapes.</summary>
    public bool DeleteAudio(string path)
    {
        // Only a real deletion bumps the audio version. A missing file returns false and leaves
        // the version unchanged.
        var deleted = DeleteManagedFile(path, AudioDirectory, AudioExtensions, () => _audioCatalog = null);
        if (deleted) Interlocked.Increment(ref _audioCatalogVersion);
        return deleted;
    }

    /// <summary>Copies a video into the writable WELVINEX video store.</summary>
    public string ImportVideo(string sourcePath)
    {
        // The extension check uses VideoExtensions. Validation then throws on failure, and its
        // duration result is discarded here.
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Video file was not found.", sourcePath);
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!VideoExtensions.Contains(extension))
            throw new InvalidOperationException("Choose an MP4, WEBM, MOV, M4V, or AVI video.");
        ValidateVideo(sourcePath);
        var duplicate = FindEquivalent(GetVideos(), sourcePath);
        if (duplicate is not null) return duplicate;
        // The name is a GUID, like stored images.
        var target = Path.Combine(VideoDirectory, $"{Guid.NewGuid():N}{extension}");
        File.Copy(sourcePath, target, false);
        // RememberDisplayName takes the catalog lock itself.
        RememberDisplayName(target, sourcePath);
        lock (_catalogLock)
        {
            if (_videoCatalog is not null) _videoCatalog = new[] { target }.Concat(_videoCatalog).ToArray();
        }
        return target;
    }

    /// <summary>Validates duration, size, and a container signature using metadata alone.</summary>
    public Task<double> ValidateVideoAsync(string path, CancellationToken cancellationToken = default)
        => Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); return ValidateVideo(path); }, cancellationToken);

    /// <summary>
    /// Runs the existence check, the policy check and the size check before the duration is read.
    /// It returns the duration in seconds.
    /// </summary>
    private static double ValidateVideo(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Video file was not found.", path);
        MediaSecurityPolicy.RequireValidFile(path, "video");
        CybeRia.Core.AlertVideoPolicy.ValidateSize(info.Length);
        // A cached duration is reused only when the full path, length and last-write ticks all
        // match.
        var duration = VideoDurations.TryGetValue(info.FullName, out var cached)
            && cached.Length == info.Length && cached.Ticks == info.LastWriteTimeUtc.Ticks
                ? cached.Seconds
                : CybeRia.Infrastructure.AudioDurationReader.ReadSeconds(path);
        CybeRia.Core.AlertVideoPolicy.Validate(info.Length, duration);
        // Caching happens only after Validate returns. A null duration here would make Value
        // throw, so it never gets cached.
        VideoDurations[info.FullName] = (info.Length, info.LastWriteTimeUtc.Ticks, duration!.Value);
        return duration.Value;
    }

    /// <summary>Copies a video unless the same active asset is already selected.</summary>
    public string ImportVideoDeduplicated(string sourcePath)
    {
        // ImportVideo validates again, but the second duration lookup hits the cache when the file
        // is unchanged.
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Video file was not found.", sourcePath);
        // Validate before fingerprinting any visible duplicate.
        ValidateVideo(sourcePath);
        return FindEquivalent(GetVideos(), sourcePath) ?? ImportVideo(sourcePath);
    }

    /// <summary>Gets stored image paths, newest first.</summary>
    public IReadOnlyList<string> GetImages()
    {
        // The folder is enumerated only when the cached list is null, and under the lock so two
        // threads do not both load it.
        lock (_catalogLock) return _imageCatalog ??= EnumerateMedia(ImageDirectory, ImageExtensions);
    }

    /// <summary>Gets stored audio paths, newest first.</summary>
    public IReadOnlyList<string> GetAudio()
    {
        lock (_catalogLock) return _audioCatalog ??= EnumerateMedia(AudioDirectory, AudioExtensions);
    }

    /// <summary>Gets stored video paths, newest first.</summary>
    public IReadOnlyList<string> GetVideos()
    {
        lock (_catalogLock) return _videoCatalog ??= EnumerateMedia(VideoDirectory, VideoExtensions);
    }

    /// <summary>
    /// Populates metadata-only catalog snapshots outside the WPF UI thread.
    /// This performs no WPF image decoding.
    /// </summary>
    public Task WarmUpAsync(CancellationToken cancellationToken = default)
        => Task.WhenAll(
            Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); GetImages(); }, cancellationToken),
            Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); GetAudio(); }, cancellationToken),
            Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); GetVideos(); }, cancellationToken));

    /// <summary>
    /// Lists only the top level of the folder, so the Thumbnails subfolder under Videos is never
    /// included. Files are sorted by last-write time in UTC, newest first.
    /// </summary>
    private static IReadOnlyList<string> EnumerateMedia(string directory, IReadOnlySet<string> extensions)
        => Directory.EnumerateFiles(directory)
            .Where(path => extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToArray();

    /// <summary>
    /// GetFullPath collapses dot segments before the containment test. For example,
    /// Images\..\Audio\x.mp3 becomes ..\Audio\x.mp3 relative to Images and is rejected. A path on
    /// another drive comes back rooted. The folder itself comes back as a single dot, which has no
    /// listed extension and throws.
    /// </summary>
    private bool DeleteManagedFile(string path, string managedDirectory, IReadOnlySet<string> extensions, Action invalidate)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var fullPath = Path.GetFullPath(path);
        var relativePath = Path.GetRelativePath(Path.GetFullPath(managedDirectory), fullPath);
        if (Path.IsPathRooted(relativePath) || relativePath.Equals("..", StringComparison.Ordinal) || relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("Only user-uploaded media can be deleted.");
        if (!extensions.Contains(Path.GetExtension(fullPath).ToLowerInvariant()))
            throw new InvalidOperationException("The selected media type cannot be deleted here.");
        // A missing file returns false and leaves the catalog untouched.
        if (!File.Exists(fullPath)) return false;
        File.Delete(fullPath);
        // Clearing the catalog under the lock makes the next Get call re-read the folder.
        lock (_catalogLock) invalidate();
        return true;
    }

    /// <summary>
    /// Returns the full path of the first candidate whose bytes match, in catalog order. Files of a
    /// different length are skipped unread.
    /// </summary>
    private static string? FindEquivalent(IEnumerable<string> candidates, string sourcePath)
    {
        var source = new FileInfo(sourcePath);
        if (!source.Exists) return null;
        byte[]? sourceHash = null;
        foreach (var candidate in candidates)
        {
            var info = new FileInfo(candidate);
            if (!info.Exists || info.Length != source.Length) continue;
            // The source is hashed only once, and only when some candidate has the same length.
            if (sourceHash is null)
            {
                using var sourceStream = source.OpenRead();
                sourceHash = SHA256.HashData(sourceStream);
            }
            byte[] candidateHash;
            // Candidates are hashed directly on each call, not through the ContentKeys cache.
            using (var candidateStream = info.OpenRead()) candidateHash = SHA256.HashData(candidateStream);
            if (sourceHash.AsSpan().SequenceEqual(candidateHash)) return info.FullName;
        }
        return null;
    }

    /// <summary>
    /// Example: if Song.mp3 exists it tries Song (2).mp3, then Song (3).mp3, and so on until a free
    /// name is found.
    /// </summary>
    private static string UniquePath(string directory, string baseName, string extension)
    {
        var target = Path.Combine(directory, baseName + extension);
        for (var i = 2; File.Exists(target); i++)
            target = Path.Combine(directory, $"{baseName} ({i}){extension}");
        return target;
    }
    /// <summary>
    /// Replaces characters that are invalid in file names with underscores. It strips any repeats
    /// of a fixed preset prefix, ignoring case, and finally trims spaces and dots from both ends.
    /// The result can be empty, for example for a name of only dots, in which case the caller
    /// substitutes Imported audio.
    /// </summary>
    private static string SanitizeBaseName(string? value)
    {
        var cleaned = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars()) cleaned = cleaned.Replace(invalid, '_');
        while (cleaned.StartsWith("CybeRia-Preset-", StringComparison.OrdinalIgnoreCase))
            cleaned = cleaned["CybeRia-Preset-".Length..];
        // Protect against stray internal storage ids if metadata is missing.
        if (cleaned.Length == 32 && cleaned.All(Uri.IsHexDigit)) cleaned = "Imported audio " + cleaned[..8];
        // A 32-hex-digit name, the same shape as the GUID names used for stored images, has by now
        // been turned into Imported audio plus its first eight digits.
        return cleaned.Trim(' ', '.');
    }

    /// <summary>
    /// Gets a stable absolute path where the first-frame cover for a local
    /// video belongs. Generation is separate, so lightweight galleries do not
    /// force media decoding merely to enumerate files.
    /// </summary>
    public string GetVideoThumbnailPath(string videoPath)
    {
        // Bundled videos use their catalog thumbnail instead of a generated one.
        var bundled = BundledAlertCatalog.Find(videoPath);
        if (bundled is not null) return bundled.Thumbnail;
        // Example: Videos\3fa.mp4 maps to Videos\Thumbnails\3fa.thumbnail.png. Videos with the
        // same base name but different extensions map to the same path.
        return Path.Combine(Path.Combine(VideoDirectory, "Thumbnails"), Path.GetFileNameWithoutExtension(videoPath) + ".thumbnail.png");
    }

    /// <summary>
    /// Generates a cached local video cover on demand and returns its path.
    /// Concurrent callers share the exact same task, and completed files are
    /// reused without reopening the video.
    /// </summary>
    public Task<string> EnsureVideoThumbnailAsync(string videoPath)
    {
        // A missing video gives a completed task with an empty string, and no work is started.
        if (!File.Exists(videoPath)) return Task.FromResult(string.Empty);
        var targetPath = GetVideoThumbnailPath(videoPath);
        // An existing thumbnail is returned without opening the video.
        if (File.Exists(targetPath)) return Task.FromResult(targetPath);

        // GetOrAdd may build several Lazy wrappers in a race, but only the stored one is used.
        // ExecutionAndPublication starts generation at most once for it. The target path comes
        // from whichever caller added the entry.
        return VideoThumbnailTasks.GetOrAdd(videoPath, path => new Lazy<Task<string>>(
            () => GenerateVideoThumbnailAsync(path, targetPath),
            LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>
    /// Renders the first frame on a dedicated STA thread that runs its own
    /// dispatcher; every decoder object lives only for that thread.
    /// </summary>
    private static Task<string> GenerateVideoThumbnailAsync(string videoPath, string targetPath)
    {
        // Continuations run asynchronously so awaiting code does not run on the worker thread
        // inside Finish, just before its dispatcher shuts down.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            // Getting the current dispatcher creates one for this new thread. The timers and
            // player events are bound to it.
            var dispatcher = Dispatcher.CurrentDispatcher;
            var player = new MediaPlayer { ScrubbingEnabled = true, Volume = 0 };
            DispatcherTimer? settleTimer = null;
            DispatcherTimer? timeoutTimer = null;
            // Success, MediaFailed and the timeout can all call Finish. The flag lets only the
            // first one act.
            var finished = false;

            void Finish(string result)
            {
                if (finished) return;
                finished = true;
                settleTimer?.Stop();
                timeoutTimer?.Stop();
                player.Close();
                completion.TrySetResult(result);
                // Shutting down ends Dispatcher.Run below, which lets the thread exit.
                dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            }
            void Extract()
            {
                // Any exception while rendering or saving completes the task with an empty string.
                try
                {
                    var width = player.NaturalVideoWidth;
                    var height = player.NaturalVideoHeight;
                    // A media file with no video size, such as one with no picture, produces no
                    // thumbnail.
                    if (width <= 0 || height <= 0) { Finish(string.Empty); return; }
                    const int maxWidth = 360;
                    var targetWidth = Math.Min(maxWidth, width);
                    // Example: a 1920x1080 video renders at 360 by Math.Round(202.5), which rounds
                    // to even and gives 202. A 320x240 video stays 320x240. Math.Max keeps very
                    // wide videos at least one pixel tall.
                    var targetHeight = Math.Max(1, (int)Math.Round(targetWidth * (double)height / width));
                    var visual = new DrawingVisual();
                    using (var context = visual.RenderOpen())
                        context.DrawVideo(player, new Rect(0, 0, targetWidth, targetHeight));
                    // At 96 DPI, the drawing units map one-to-one to bitmap pixels.
                    var bitmap = new RenderTargetBitmap(targetWidth, targetHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(visual);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                    // Writing to a .tmp file and then moving it over the target means the target
                    // path only ever holds a complete PNG, which the File.Exists check in
                    // EnsureVideoThumbnailAsync relies on.
                    var temp = targetPath + ".tmp";
                    using (var output = File.Create(temp)) encoder.Save(output);
                    File.Move(temp, targetPath, true);
                    Finish(targetPath);
                }
                catch { Finish(string.Empty); }
            }

            player.MediaOpened += (_, _) =>
            {
                // Pausing and seeking 40 ms in, with scrubbing enabled, makes the player show a
                // frame without playing.
                player.Pause();
                player.Position = TimeSpan.FromMilliseconds(40);
                // The frame is captured 280 ms after the seek, giving the decoder time to present
                // it.
                settleTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(280), DispatcherPriority.Render, (_, _) => Extract(), dispatcher);
                settleTimer.Start();
            };
            player.MediaFailed += (_, _) => Finish(string.Empty);
            // The eight-second limit starts before Open, so it covers both opening the file and
            // the settle delay.
            timeoutTimer = new DispatcherTimer(TimeSpan.FromSeconds(8), DispatcherPriority.Background, (_, _) => Finish(string.Empty), dispatcher);
            timeoutTimer.Start();
            player.Open(new Uri(Path.GetFullPath(videoPath), UriKind.Absolute));
            // Pumps this thread's messages until Finish requests shutdown. The player events and
            // timer callbacks are all delivered through this loop.
            Dispatcher.Run();
        }) { IsBackground = true, Name = "WELVINEX video thumbnail" };
        // WPF media and rendering objects need an STA thread. IsBackground lets the process exit
        // while a render is still pending.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        return completion.Task;
    }
}
