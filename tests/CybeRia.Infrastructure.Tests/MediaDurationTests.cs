namespace CybeRia.Infrastructure.Tests;

/// <summary>Durations read from small MP3 and GIF files made here.</summary>
public class MediaDurationTests
{
    // MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, stereo: 417-byte frames of 1152 samples.
    private static readonly byte[] FrameHeader = [0xff, 0xfb, 0x90, 0x00];

    [Theory]
    [InlineData(false, 100, 2.606)]   // constant bitrate: 41,700 audio bytes at 16,000 bytes/s
    [InlineData(true, 1000, 26.122)]  // Xing header: 1000 frames x 1152 / 44,100
    public void Mp3_duration_comes_from_its_frames(bool xing, int frames, double seconds)
    {
        using var folder = new TempFolder();
        var path = folder.Combine("clip.mp3");
        using (var file = File.Create(path))
        {
            // An ID3v2 tag of 20 bytes (synchsafe size) is skipped first.
            file.Write([(byte)'I', (byte)'D', (byte)'3', 4, 0, 0, 0, 0, 0, 20, .. new byte[20]]);
            for (var index = 0; index < (xing ? 1 : frames); index++)
            {
                var frame = new byte[417];
                FrameHeader.CopyTo(frame, 0);
                if (xing) { "Xing"u8.CopyTo(frame.AsSpan(36)); frame[43] = 1; frame[46] = (byte)(frames >> 8); frame[47] = (byte)frames; }
                file.Write(frame);
            }
        }

        Assert.Equal(seconds, AudioDurationReader.ReadSeconds(path)!.Value, 2);
    }

    [Fact]
    public void Gif_loop_is_the_sum_of_its_frame_delays()
    {
        using var folder = new TempFolder();
        var path = folder.Combine("loop.gif");
        var gif = new List<byte>("GIF89a"u8.ToArray()) { 1, 0, 1, 0, 0x80, 0, 0, 0, 0, 0, 255, 255, 255 };
        gif.AddRange([0x21, 0xff, 11, .. "NETSCAPE2.0"u8.ToArray(), 3, 1, 0, 0, 0]);
        // 50 ms, 120 ms, and a 0 delay that browsers play as 100 ms.
        foreach (var delay in new byte[] { 5, 12, 0 })
            gif.AddRange([0x21, 0xf9, 4, 0, delay, 0, 0, 0, 0x2c, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 0x01, 0]);
        gif.Add(0x3b);
        File.WriteAllBytes(path, gif.ToArray());

        Assert.Equal(270, GifLoopDuration.ReadMilliseconds(path));
    }
}

/// <summary>Media files accepted for alerts, sounds and overlay media.</summary>
public class MediaSecurityPolicyTests
{
    [Theory]
    [InlineData("a.png", "png", null, true)]
    [InlineData("a.png", "png", "image", true)]
    [InlineData("a.png", "png", "audio", false)]
    [InlineData("a.mp3", "png", null, false)]
    [InlineData("a.png", "text", null, false)]
    [InlineData("a.mp3", "mp3", "audio", true)]
    [InlineData("missing.png", "", "image", false)]
    public void File_is_valid_when_its_contents_match_its_name_and_kind(string name, string contents, string? kind, bool valid)
    {
        using var folder = new TempFolder();
        var path = folder.Combine(name);
        byte[]? bytes = contents switch { "png" => Until.Png, "mp3" => [0xff, 0xfb, 0x90, 0x00], "text" => "hello, world"u8.ToArray(), _ => null };
        if (bytes is not null) File.WriteAllBytes(path, bytes);

        Assert.Equal(valid, kind is null ? MediaSecurityPolicy.IsValidFile(path) : MediaSecurityPolicy.IsValidFile(path, kind));
    }
}
