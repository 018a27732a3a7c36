namespace HybridVTube.Tests;

/// <summary>A scratch folder for one test, removed afterwards, plus the smallest file headers the checks accept.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hvt-" + Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);
    public string File(string relative, byte[] data)
    {
        var path = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }
    public string File(string relative, string text) => File(relative, System.Text.Encoding.UTF8.GetBytes(text));
    public void Dispose() { if (Directory.Exists(Path)) Directory.Delete(Path, true); }

    /// <summary>PNG signature and an IHDR of the given size, padded to 33 bytes.</summary>
    public static byte[] Png(int width = 64, int height = 64)
    {
        var data = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(data, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(16), (uint)width);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(20), (uint)height);
        data[24] = 8; data[25] = 6;
        return data;
    }
}
