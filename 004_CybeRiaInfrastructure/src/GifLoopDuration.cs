using System.Buffers.Binary;

namespace CybeRia.Infrastructure;

/// <summary>
/// The play time of one loop of an animated GIF: the sum of the frame delays of its graphic
/// control extensions. Delays under 20 ms play as 100 ms, as browsers (the overlay) show them.
/// </summary>
public static class GifLoopDuration
{
    /// <summary>The alert default (1000 ms) stands in when the file is missing or not a GIF.</summary>
    private const int Fallback = 1000;

    public static int ReadMilliseconds(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 13 || !(bytes.AsSpan().StartsWith("GIF87a"u8) || bytes.AsSpan().StartsWith("GIF89a"u8))) return Fallback;
            var position = 13;
            // A global colour table of 3 * 2^(n+1) bytes follows the screen descriptor when its flag is set.
            if ((bytes[10] & 0x80) != 0) position += 3 << ((bytes[10] & 7) + 1);
            long total = 0;
            var frames = 0;
            while (position < bytes.Length)
            {
                switch (bytes[position])
                {
                    case 0x21: // extension
                        if (bytes[position + 1] == 0xf9 && bytes[position + 2] >= 4)
                        {
                            int delay = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(position + 4, 2)) * 10;
                            total += delay < 20 ? 100 : delay;
                            frames++;
                        }
                        position = SkipSubBlocks(bytes, position + 2);
                        break;
                    case 0x2c: // image descriptor, optional local colour table, LZW code size, data
                        var flags = bytes[position + 9];
                        position += 10 + ((flags & 0x80) != 0 ? 3 << ((flags & 7) + 1) : 0) + 1;
                        position = SkipSubBlocks(bytes, position);
                        break;
                    default: // 0x3b trailer, or damage: stop with what was read
                        position = bytes.Length;
                        break;
                }
            }
            return frames == 0 ? Fallback : (int)Math.Min(total, int.MaxValue);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            return Fallback;
        }
    }

    private static int SkipSubBlocks(byte[] bytes, int position)
    {
        while (position < bytes.Length && bytes[position] != 0) position += bytes[position] + 1;
        return position + 1;
    }
}
