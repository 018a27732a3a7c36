using System.Buffers.Binary;
using System.Windows.Media.Imaging;

namespace HybridVTube.App.Services;

public static class PngDecode
{
    /// <summary>
    /// Called between BeginInit and UriSource: reads the PNG header and, when the larger side is
    /// over maxSide, decodes at that side (the other follows the aspect ratio). Other files are
    /// left at full size.
    /// </summary>
    public static void Limit(BitmapImage image, string path, int maxSide)
    {
        var header = new byte[24];
        using (var stream = File.OpenRead(path)) if (stream.Read(header) < 24 || header[1] != 'P' || header[2] != 'N' || header[3] != 'G') return;
        var width = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(20, 4));
        if (Math.Max(width, height) <= maxSide) return;
        if (width >= height) image.DecodePixelWidth = maxSide; else image.DecodePixelHeight = maxSide;
    }
}
