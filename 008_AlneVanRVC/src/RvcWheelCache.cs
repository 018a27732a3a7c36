/*
 * Brings a wheel file to a verified state at a fixed path. An existing file with the right size
 * and SHA-256 is kept. Otherwise bytes are fetched into a sibling .part file, resumed with an HTTP
 * Range request when a shorter partial exists. Only after the partial passes the size and hash
 * check is it moved into place. Progress is reported as whole percentages, ending with 100 after
 * the move.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace AlneVan.RVC;

/// <summary>Downloads a prerequisite wheel with resume support and SHA-256 verification; an existing
/// file that already matches is kept.</summary>
public static class RvcWheelCache
{
    /// <summary>
    /// Longest wait for response headers or for any single read; the timer is suspended while
    /// writing to disk.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(50);

    public static async Task DownloadAsync(HttpClient client, Uri uri, string path, long size,
        string sha256, IProgress<int>? progress, CancellationToken token)
    {
        if (await MatchesAsync(path, size, sha256, token))
        {
            return;
        }
        var partial = path + ".part";
        var offset = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        // A partial file at or beyond the target size leaves nothing to resume and is discarded.
        if (offset >= size)
        {
            File.Delete(partial);
            offset = 0;
        }
        // Requires the full size to be under 90% of free space even when resuming, e.g. a 2 GB
        // wheel with 2.1 GB free fails because 2 >= 1.89.
        if (size >= 0.9 * new DriveInfo(Path.GetPathRoot(partial) ?? partial).AvailableFreeSpace)
        {
            throw new IOException("Not enough disk space for the PyTorch wheel.");
        }
        await ReceiveAsync(client, uri, partial, offset, size, progress, token);
        // A partial that fails verification is deleted, so the next call starts from zero instead
        // of resuming bad bytes.
        if (!await MatchesAsync(partial, size, sha256, token))
        {
            File.Delete(partial);
            throw new CryptographicException("The downloaded PyTorch wheel failed SHA-256 verification.");
        }
        // If the target already exists (a file that failed the match), the move overwrites it and
        // is retried every 250 ms until it succeeds or the token cancels; without an existing
        // target, a failed move throws at once.
        var retrying = File.Exists(path);
        for (; ; )
        {
            try
            {
                File.Move(partial, path, overwrite: retrying);
                progress?.Report(100);
                return;
            }
            catch when (retrying)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250), token);
            }
        }
    }

    private static async Task ReceiveAsync(HttpClient client, Uri uri, string partial, long offset,
        long size, IProgress<int>? progress, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (offset > 0)
        {
            request.Headers.Range = new RangeHeaderValue(offset, null);
        }
        // The linked source lets the idle timer cancel the request without cancelling the caller's
        // token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(IdleTimeout);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            linked.Token);
        response.EnsureSuccessStatusCode();
        // A 206 must cover exactly offset through size - 1 of a size-byte file. A 200 must carry
        // the full length, and offset is then reset so the partial is rewritten from the start,
        // since the server ignored the range.
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            var range = response.Content.Headers.ContentRange;
            if (range?.From != offset || range.To != size - 1 || range.Length != size)
            {
                throw new IOException("Unexpected range in the PyTorch response.");
            }
        }
        else if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength != size)
        {
            throw new IOException("Unexpected length in the PyTorch response.");
        }
        else
        {
            offset = 0;
        }
        await using var source = await response.Content.ReadAsStreamAsync(linked.Token);
        await using var destination = new FileStream(partial, offset == 0 ? FileMode.Create : FileMode.Append,
            FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
        var buffer = new byte[128 * 1024];
        var total = offset;
        var reported = -1;
        // Reads are capped at the remaining byte count so the file never grows past size; an early
        // end of stream throws but leaves the partial for a later resume.
        while (total < size)
        {
            linked.CancelAfter(IdleTimeout);
            var read = await source.ReadAsync(buffer.AsMemory(0,
                (int)Math.Min(buffer.Length, size - total)), linked.Token);
            if (read == 0)
            {
                throw new EndOfStreamException(
                    "PyTorch download ended before the expected size.");
            }
            // The idle timer is re-armed before each read and disabled during the write, so slow
            // disk writes do not count toward it.
            linked.CancelAfter(Timeout.InfiniteTimeSpan);
            await destination.WriteAsync(buffer.AsMemory(0, read), token);
            total += read;
            // Integer percent, reported only when it changes, e.g. 505 of 1000 bytes gives 50.
            var percent = (int)(total * 100 / size);
            if (percent != reported)
            {
                reported = percent;
                progress?.Report(percent);
            }
        }
    }

    private static async Task<bool> MatchesAsync(string path, long size, string sha256, CancellationToken token)
    {
        // The length check skips hashing files of the wrong size; the hex digest is compared
        // case-insensitively.
        if (!File.Exists(path) || new FileInfo(path).Length != size)
        {
            return false;
        }
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}
