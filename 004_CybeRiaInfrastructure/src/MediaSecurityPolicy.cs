/*
 * Validates media by location, URL and file signature. ApplicationRoots lists the absolute media
 * folders under an application directory, and IsInsideTrustedRoot checks whether a local path is
 * an existing file under one of them with no reparse point anywhere on its path. IsPublicImageUrl
 * accepts only HTTPS URLs on port 443 with a dotted, non-local, non-IP host. TryContentType maps
 * an extension to a MIME type only when the leading bytes match that format, and reports the
 * top-level kind.
 */
using System.IO;

namespace CybeRia.Infrastructure;

public static partial class MediaSecurityPolicy
{
    /// <summary>
    /// 128 × 1024 × 1024 = 134,217,728 bytes.
    /// </summary>
    public const long MaximumBytes = 128L * 1024 * 1024;

    public static IEnumerable<string> ApplicationRoots(string? directory = null)
    {
        string root = directory ?? AppContext.BaseDirectory;
        // Each folder is combined with the given directory, or the application base directory, and
        // normalized; Select is lazy, so this runs again on every enumeration.
        return new[] { "Assets", "Audio", "OverlaySounds", "Data/GiftImages", "CommandLibrary/Images" }
            .Select(path => Path.GetFullPath(Path.Combine(root, path)));
    }

    public static bool IsInsideTrustedRoot(string path, IEnumerable<string> roots)
    {
        try
        {
            // Relative paths and paths starting with two backslashes, such as network shares, are
            // rejected before any normalization.
            if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            string full = Path.GetFullPath(path);
            // Appending a separator to each root keeps C:\App\AssetsX\a.png from matching root
            // C:\App\Assets, and also rejects the root folder itself.
            if (!roots.Any(root => full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) return false;
            // Walks from the file up through every parent directory to the drive root; a junction
            // or symbolic link at any level rejects the path.
            for (FileSystemInfo? item = new FileInfo(full); item is not null; item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent)
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            // Existence is checked last, so a missing file returns false here rather than
            // throwing, and so does any exception above.
            return File.Exists(full);
        }
        catch { return false; }
    }

    public static bool IsPublicImageUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? url) || url.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(url.UserInfo) || url.Port != 443) return false;
        string host = url.IdnHost.TrimEnd('.');
        // IdnHost gives the ASCII form of international names; a trailing dot is trimmed so
        // "localhost." cannot slip past, and single-label hosts like "intranet" fail the dot test.
        return host.Contains('.')
            && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            && !host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            && !host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            && !System.Net.IPAddress.TryParse(host, out _);
    }

    public static void RequireValidFile(string path, string kind)
    {
        if (!IsValidFile(path, kind)) throw new InvalidDataException($"The file is not a supported {kind} or its contents do not match its extension.");
    }

    public static bool TryContentType(string name, ReadOnlySpan<byte> bytes, out string contentType, out string kind)
    {
        contentType = kind = string.Empty;
        string ext = Path.GetExtension(name).ToLowerInvariant();
        // Both flags require 12 bytes, so the Slice(8, 4) calls in the RIFF cases stay in range.
        bool riff = bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8), ftyp = bytes.Length >= 12 && bytes.Slice(4, 4).SequenceEqual("ftyp"u8);
        contentType = ext switch
        {
            ".png" when bytes.Length >= 24 && bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) && bytes.Slice(12, 4).SequenceEqual("IHDR"u8) => "image/png",
            ".jpg" or ".jpeg" when bytes.Length >= 4 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff => "image/jpeg",
            ".gif" when bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8) => "image/gif",
            ".webp" when riff && bytes.Slice(8, 4).SequenceEqual("WEBP"u8) => "image/webp",
            ".wav" when riff && bytes.Slice(8, 4).SequenceEqual("WAVE"u8) => "audio/wav",
            ".mp3" when bytes.StartsWith("ID3"u8) || (bytes.Length >= 4 && bytes[0] == 0xff && (bytes[1] & 0xe0) == 0xe0 && (bytes[1] & 0x06) != 0 && (bytes[2] & 0xf0) is not 0 and not 0xf0) => "audio/mpeg",
            ".ogg" when bytes.StartsWith("OggS"u8) => "audio/ogg",
            ".m4a" when ftyp => "audio/mp4",
            ".wma" when bytes.StartsWith(new byte[] { 0x30, 0x26, 0xb2, 0x75, 0x8e, 0x66, 0xcf, 0x11, 0xa6, 0xd9, 0x00, 0xaa, 0x00, 0x62, 0xce, 0x6c }) => "audio/x-ms-wma",
            ".mp4" or ".m4v" when ftyp => "video/mp4",
            ".mov" when ftyp => "video/quicktime",
            ".avi" when riff && bytes.Slice(8, 4).SequenceEqual("AVI "u8) => "video/x-msvideo",
            ".webm" when bytes.StartsWith(new byte[] { 0x1a, 0x45, 0xdf, 0xa3 }) => "video/webm",
            _ => string.Empty
        };
        if (contentType.Length == 0) return false;
        // "image/png" yields "image"; on failure both outputs stay empty.
        kind = contentType.Split('/')[0];
        return true;
    }
}
