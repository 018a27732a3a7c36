using System.IO;

namespace CybeRia.Infrastructure;

public static partial class MediaSecurityPolicy
{
    /// <summary>
    /// A file passes when it exists, is not a link, is at most MaximumBytes long and its first
    /// bytes match its extension; with a kind ("image", "audio", "video") the sniffed kind must
    /// also be that one.
    /// </summary>
    public static bool IsValidFile(string path, string? kind = null)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0 || file.Length > MaximumBytes) return false;
            // 32 bytes cover the longest signature TryContentType reads (the 24-byte PNG header
            // check and the 16-byte WMA GUID).
            var header = new byte[32];
            int read;
            using (var stream = file.OpenRead()) read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
            return TryContentType(file.Name, header.AsSpan(0, read), out _, out var actual)
                && (kind is null || actual == kind);
        }
        catch { return false; }
    }
}
