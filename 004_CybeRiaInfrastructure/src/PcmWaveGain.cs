namespace CybeRia.Infrastructure.Audio;

/// <summary>
/// Scales the samples of a 16-bit PCM RIFF/WAVE file in place, clipping at the sample limits.
/// </summary>
public static class PcmWaveGain
{
    public static void Amplify(byte[] wav, double gain)
    {
        if (wav.Length < 12 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return;
        var bits = 0;
        for (var offset = 12; offset + 8 <= wav.Length;)
        {
            var id = wav.AsSpan(offset, 4);
            var size = (int)Math.Min(BitConverter.ToUInt32(wav, offset + 4), (uint)(wav.Length - offset - 8));
            var body = offset + 8;
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                // Only uncompressed PCM (format tag 1) with 16 bits per sample is scaled.
                bits = BitConverter.ToUInt16(wav, body) == 1 ? BitConverter.ToUInt16(wav, body + 14) : 0;
            }
            else if (id.SequenceEqual("data"u8))
            {
                if (bits != 16) return;
                for (var i = body; i + 1 < body + size; i += 2)
                {
                    var sample = Math.Clamp(Math.Round(BitConverter.ToInt16(wav, i) * gain), short.MinValue, short.MaxValue);
                    BitConverter.TryWriteBytes(wav.AsSpan(i, 2), (short)sample);
                }
                return;
            }
            // Chunks are padded to an even length.
            offset = body + size + (size & 1);
        }
    }
}
