using System.Buffers.Binary;
using System.IO;

namespace CybeRia.Infrastructure;

public static partial class AudioDurationReader
{
    /// <summary>
    /// Skips an ID3v2 tag, finds the first MPEG Layer III frame and takes the frame count from
    /// its Xing/Info or VBRI header; without one the length is estimated from the first frame's
    /// bitrate (constant bitrate). Returns null when no frame is found.
    /// </summary>
    private static double? ReadMp3Seconds(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            long length = stream.Length;
            var head = new byte[10];
            long start = 0;
            if (stream.ReadAtLeast(head, 10, throwOnEndOfStream: false) == 10 && head.AsSpan(0, 3).SequenceEqual("ID3"u8))
            {
                // The tag size is a 28-bit synchsafe integer that excludes the 10-byte header and
                // the optional 10-byte footer (flag 0x10).
                start = 10 + ((head[6] & 0x7f) << 21 | (head[7] & 0x7f) << 14 | (head[8] & 0x7f) << 7 | (head[9] & 0x7f))
                    + ((head[5] & 0x10) != 0 ? 10 : 0);
            }
            if (start >= length) return null;
            stream.Position = start;
            var buffer = new byte[64 * 1024];
            int read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            for (int i = 0; i + 4 <= read; i++)
            {
                if (buffer[i] != 0xff || (buffer[i + 1] & 0xe0) != 0xe0) continue;
                int version = (buffer[i + 1] >> 3) & 3;     // 3 = MPEG 1, 2 = MPEG 2, 0 = MPEG 2.5
                int layer = (buffer[i + 1] >> 1) & 3;       // 1 = Layer III
                int bitrateIndex = buffer[i + 2] >> 4;
                int rateIndex = (buffer[i + 2] >> 2) & 3;
                if (version == 1 || layer != 1 || bitrateIndex is 0 or 15 || rateIndex == 3) continue;
                bool mpeg1 = version == 3;
                int sampleRate = SampleRates[rateIndex] >> (mpeg1 ? 0 : version == 2 ? 1 : 2);
                int bitrate = (mpeg1 ? Mpeg1Bitrates : Mpeg2Bitrates)[bitrateIndex] * 1000;
                int samplesPerFrame = mpeg1 ? 1152 : 576;
                bool mono = (buffer[i + 3] >> 6) == 3;
                // The Xing/Info header follows the side information, whose size depends on the
                // version and channel mode.
                int xing = i + 4 + (mpeg1 ? (mono ? 17 : 32) : (mono ? 9 : 17));
                long frames = 0;
                if (xing + 12 <= read && (buffer.AsSpan(xing, 4).SequenceEqual("Xing"u8) || buffer.AsSpan(xing, 4).SequenceEqual("Info"u8))
                    && (buffer[xing + 7] & 1) != 0)
                    frames = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(xing + 8, 4));
                else if (i + 36 + 18 <= read && buffer.AsSpan(i + 36, 4).SequenceEqual("VBRI"u8))
                    frames = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(i + 36 + 14, 4));
                if (frames > 0) return frames * (double)samplesPerFrame / sampleRate;
                // Constant bitrate: the audio bytes after the first frame start, less a trailing
                // 128-byte ID3v1 tag, divided by the byte rate.
                long audioBytes = length - (start + i);
                if (length >= 128)
                {
                    stream.Position = length - 128;
                    var tag = new byte[3];
                    if (stream.ReadAtLeast(tag, 3, throwOnEndOfStream: false) == 3 && tag.AsSpan().SequenceEqual("TAG"u8)) audioBytes -= 128;
                }
                return audioBytes > 0 ? audioBytes * 8d / bitrate : null;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }
}
