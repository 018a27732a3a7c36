/*
 * Downloads a split archive listed in a local manifest and verifies each part by size and SHA-256.
 * It then joins the parts and extracts them into a staging folder, which replaces the live payload
 * folder only once it holds a runtime and all three default voice archives. A lock file in the
 * download cache keeps concurrent installs apart. IsReady is checked before and after taking the
 * lock, so an installer that waited returns once another has finished. Verified parts stay cached
 * and are reused, so an interrupted install fetches only what is still missing.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using AlneVan.RVC;

namespace AlneVan.UI;

internal sealed class VoiceStudioPayload
{
    /// <summary>
    /// Parts are 64 MiB, so a 150 MiB payload maps to three parts, the last being 22 MiB.
    /// </summary>
    private const int PartSize = 64 * 1024 * 1024;
    /// <summary>
    /// A non-empty environment value overrides the built-in base address. Each part name is
    /// resolved against it as a relative URI.
    /// </summary>
    private static readonly string Address = Environment.GetEnvironmentVariable("CYBERIA_VOICE_PAYLOAD_URL") is { Length: > 0 } url
        ? url : "https://downloads.example/public/voice-studio/v1/";
    /// <summary>
    /// Redirects come back as plain responses for DownloadAsync to reject. The client itself never
    /// times out because each attempt sets its own ten-minute limit.
    /// </summary>
    private static readonly HttpClient Client =
        new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private readonly string _manifestPath;
    private readonly string _data;

    public VoiceStudioPayload(string manifestPath, string data)
    {
        _manifestPath = manifestPath;
        _data = data;
        DirectoryPath = Path.Combine(_data, "VoicePayload-v1");
    }

    public string DirectoryPath { get; }
    public string RuntimePath => Path.Combine(DirectoryPath, "VoiceRuntime");
    public string DefaultsPath => Path.Combine(DirectoryPath, "VoiceDefaults");

    public bool IsReady => RvcRuntimeInstaller.FindPreparedPython(RuntimePath) is not null
        && new[] { "Toji.zip", "Furina.zip", "Michael.zip" }.All(file => File.Exists(Path.Combine(DefaultsPath, file)));

    public async Task InstallAsync(IProgress<string> progress, CancellationToken token)
    {
        if (IsReady) return;
        Directory.CreateDirectory(_data);
        var cache = Path.Combine(_data, "VoicePayload-download-v1");
        Directory.CreateDirectory(cache);
        using var install = await LockAsync(Path.Combine(cache, "install.lock"), token);
        if (IsReady) return;
        var manifest = JsonSerializer.Deserialize<PayloadManifest>(
            await File.ReadAllTextAsync(_manifestPath, token))
            ?? throw new InvalidDataException("Missing Voice download manifest.");
        // Length must be 1 byte to 2 GiB, with one 64-hex-digit hash per part, i.e. the ceiling of
        // Length over PartSize; 150 MiB gives (150 + 63) / 64 = 3.
        if (manifest.Length <= 0
            || manifest.Length > 2_147_483_648L
            || manifest.Hashes is null
            || manifest.Hashes.Length != (manifest.Length + PartSize - 1) / PartSize
            || manifest.Hashes.Any(hash => hash.Length != 64 || !hash.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid Voice download manifest.");
        var parts = new List<string>(manifest.Hashes.Length);
        for (var index = 0; index < manifest.Hashes.Length; index++)
        {
            // Every part is full size except possibly the last, which gets the remainder. The int
            // cast fits because the value never exceeds PartSize.
            var length = (int)Math.Min((long)PartSize, manifest.Length - index * (long)PartSize);
            var name = $"{index:D3}.bin"; var target = Path.Combine(cache, name); var hash = manifest.Hashes[index];
            // Cached parts with the right size and hash are kept, so only missing or corrupt parts
            // are fetched.
            if (!await VerifyAsync(target, length, hash, token))
                await DownloadAsync(name, target, length, hash, index, manifest.Length, progress, token);
            parts.Add(target);
        }
        progress.Report("Installing Voice AI…");
        var stage = Path.Combine(_data, "VoicePayload-stage-" + Guid.NewGuid().ToString("N"));
        var archive = Path.Combine(cache, "verified.zip");
        try
        {
            await using (var output = File.Create(archive))
                foreach (var source in parts)
                    await using (var input = File.OpenRead(source)) await input.CopyToAsync(output, token);
            await Task.Run(() => Extract(archive, stage, token), token);
            token.ThrowIfCancellationRequested();
            if (RvcRuntimeInstaller.FindPreparedPython(Path.Combine(stage, "VoiceRuntime")) is null
                || !new[] { "Toji.zip", "Furina.zip", "Michael.zip" }.All(file =>
                    File.Exists(Path.Combine(stage, "VoiceDefaults", file)))) throw new InvalidDataException("Incomplete Voice installation.");
            // The current folder is moved aside under a unique name rather than deleted, so moving
            // the stage into place cannot collide with it.
            if (Directory.Exists(DirectoryPath)) Directory.Move(DirectoryPath,
                Path.Combine(_data, "VoicePayload-previous-" + Guid.NewGuid().ToString("N")));
            Directory.Move(stage, DirectoryPath);
            // Parts are removed only after the swap; on any earlier failure they remain cached for
            // the next run.
            foreach (var part in parts) File.Delete(part);
        }
        finally
        {
            // After a successful swap the stage no longer exists, so this cleanup only acts on
            // failure. IO errors during cleanup are ignored.
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch (IOException) { }
            try { File.Delete(archive); } catch (IOException) { }
        }
    }

    private static void Extract(string archive, string stage, CancellationToken token)
    {
        stage = Path.GetFullPath(stage);
        using var zip = ZipFile.OpenRead(archive);
        // Limits use the entry count and the summed uncompressed lengths the archive declares: at
        // most 30,000 entries and 3 GiB.
        if (zip.Entries.Count > 30_000
            || zip.Entries.Sum(entry => entry.Length) > 3L * 1024 * 1024 * 1024)
            throw new InvalidDataException("Voice archive exceeds its expected bounds.");
        Directory.CreateDirectory(stage);
        // The trailing separator stops a sibling folder whose name merely begins with the stage
        // path from passing the check below.
        var rootPrefix = stage + Path.DirectorySeparatorChar;
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            var name = entry.FullName;
            // Entries must sit under one of the two expected top folders, use only forward
            // slashes, and contain no drive colon.
            if ((!name.StartsWith("VoiceRuntime/", StringComparison.Ordinal)
                 && !name.StartsWith("VoiceDefaults/", StringComparison.Ordinal)) ||
                name.Contains('\\') || name.Contains(':')) throw new InvalidDataException("Invalid Voice archive entry.");
            var destination = Path.GetFullPath(Path.Combine(stage, name));
            // After full-path resolution, any entry whose .. segments climb out of the stage is
            // rejected.
            if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid Voice archive path.");
            // Names ending in a slash are folder entries. ExtractToFile does not overwrite, so a
            // duplicated file entry throws.
            if (name.EndsWith('/')) Directory.CreateDirectory(destination);
            else { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); entry.ExtractToFile(destination); }
        }
    }

    private static async Task DownloadAsync(string name, string target, int length, string hash,
        int index, long total, IProgress<string> progress, CancellationToken token)
    {
        // Allows up to four attempts: attempts 0 to 2 retry after 1, 2 and 4 seconds, while a
        // failure on the fourth propagates.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // The linked source adds a ten-minute cap per attempt. Its expiry surfaces as
            // TaskCanceledException, which is retried because the caller's token is not cancelled.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            cancel.CancelAfter(TimeSpan.FromMinutes(10));
            var tempPath = target + ".partial";
            try
            {
                using var response = await Client.GetAsync(
                    new Uri(new Uri(Address, UriKind.Absolute), name), HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                // The handler does not follow redirects, so these statuses arrive here and fail
                // the attempt as a retryable HTTP error.
                if (response.StatusCode is HttpStatusCode.Found or HttpStatusCode.SeeOther
                    or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
                    throw new HttpRequestException(
                        "The Voice update host returned an unsupported redirect. Update Launcher and retry.");
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(cancel.Token);
                await using var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[1 << 20]; var read = 0;
                // Exactly length bytes are read. A stream that ends early throws
                // EndOfStreamException and is retried, and any surplus is left unread.
                while (read < length)
                {
                    var count = await input.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, length - read)), cancel.Token);
                    if (count == 0) throw new EndOfStreamException();
                    await output.WriteAsync(buffer.AsMemory(0, count), cancel.Token); read += count;
                    progress.Report($"Downloading Voice AI…\n{index + 1}/{(total + PartSize - 1) / PartSize}");
                }
            }
            catch (Exception error) when ((error is HttpRequestException or EndOfStreamException or IOException
                                           or TaskCanceledException or TimeoutException) &&
                                          !token.IsCancellationRequested && attempt < 3)
            {
                // Reached only for transient errors while the caller has not cancelled. The
                // partial file is removed before the backoff wait.
                try { File.Delete(tempPath); } catch (IOException) { }
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), token);
                continue;
            }
            try
            {
                // Hashing ignores cancellation so a finished download is always checked. A
                // mismatch becomes InvalidDataException and is retried like a network failure.
                if (!await VerifyAsync(tempPath, length, hash, CancellationToken.None).ConfigureAwait(false))
                    throw new InvalidDataException("A Voice download failed verification.");
                File.Move(tempPath, target, true);
                return;
            }
            catch (InvalidDataException) when (attempt < 3)
            {
                try { File.Delete(tempPath); } catch (IOException) { }
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), token); continue;
            }
            catch (IOException) when (attempt < 3)
            {
                try { File.Delete(tempPath); } catch (IOException) { }
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), token); continue;
            }
        }
        throw new IOException("A Voice download failed after multiple attempts.");
    }

    private sealed record PayloadManifest(long Length, string[] Hashes);

    private static async Task<bool> VerifyAsync(string file, int length, string hash, CancellationToken token)
    {
        var info = new FileInfo(file);
        if (!info.Exists || info.Length != length) return false;
        await using var stream = File.OpenRead(file);
        var bytes = await SHA256.HashDataAsync(stream, token);
        // Convert.ToHexString yields uppercase, so manifest hashes match in either case.
        return Convert.ToHexString(bytes).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The lock is the returned stream, opened with FileShare.None; it holds until the caller
    /// disposes it.
    /// </summary>
    private static async Task<FileStream> LockAsync(string path, CancellationToken token)
    {
        for (var attempt = 0;; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 600) { await Task.Delay(500, token); }
        }
    }
}
