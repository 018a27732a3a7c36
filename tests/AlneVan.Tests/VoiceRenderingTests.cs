/*
 * Checks audio rendering through BasicVoiceEngine by counting samples. An offline audition of a
 * generated 220 Hz sine must come back at the requested pitch and level, and a file export must
 * come out as 48 kHz 16-bit mono with the same duration. WriteSine makes the input with NAudio,
 * ReadAll decodes a WAV stream back to floats, and LastProgress keeps only the last progress
 * report.
 */
using AlneVan.Core;
using AlneVan.DSP;
using AlneVan.Recording;
using NAudio.Wave;

namespace AlneVan.Tests;

public class VoiceRenderingTests
{
    sealed class BasicFactory : IVoiceEngineFactory
    {
        public IVoiceEngine Create(AppSettings settings, VoiceProfile profile) => new BasicVoiceEngine();
    }

    sealed class LastProgress : IProgress<double>
    {
        public double Value;
        public void Report(double value) => Value = value;
    }

    /// <summary>
    /// Writes the same sample to every channel at amplitude 0.3. The frame count is rate × seconds
    /// truncated, so 44100 Hz for 1 s gives 44100 frames.
    /// </summary>
    static string WriteSine(string path, int rate, int channels, double hz, double seconds)
    {
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        for (var i = 0; i < (int)(rate * seconds); i++)
            for (var channel = 0; channel < channels; channel++) writer.WriteSample(.3f * MathF.Sin(2 * MathF.PI * (float)hz * i / rate));
        return path;
    }

    static float[] ReadAll(Stream wave)
    {
        using var reader = new WaveFileReader(wave);
        var samples = new float[reader.SampleCount];
        reader.ToSampleProvider().Read(samples);
        return samples;
    }

    [Theory]
    [InlineData(12, 440)]
    [InlineData(0, 220)]
    public async Task Basic_voice_renders_an_audition_at_the_asked_pitch_and_level(float semitones, double expectedHz)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var input = new MemoryStream(File.ReadAllBytes(WriteSine(Path.Combine(folder, "in.wav"), 48000, 1, 220, 2)));
        var settings = new AppSettings { Voice = new VoiceSettings { Pitch = semitones } };

        await using var preview = await OfflineAudition.RenderAsync(input, new BasicFactory(), settings, VoiceCatalog.Basic[0], CancellationToken.None);

        // The first 24000 samples, half a second at 48 kHz, are skipped so start-up transients do
        // not count. Frequency is the number of upward zero crossings divided by the remaining
        // seconds: 12 semitones doubles 220 Hz to 440 Hz, so 1.5 s gives about 660 crossings,
        // which must be within ±3%.
        var output = ReadAll(preview.OpenRead())[24000..];
        var crossings = Enumerable.Range(1, output.Length - 1).Count(i => output[i - 1] < 0 && output[i] >= 0);
        Assert.InRange(crossings / (output.Length / 48000d), expectedHz * .97, expectedHz * 1.03);
        // At zero pitch the RMS must stay within 5% of 0.3/√2 ≈ 0.212, the RMS of the input sine,
        // so the basic voice keeps the level unchanged.
        if (semitones == 0) Assert.InRange(Math.Sqrt(output.Average(x => (double)x * x)), .3 / Math.Sqrt(2) * .95, .3 / Math.Sqrt(2) * 1.05);
    }

    [Fact]
    public async Task Audio_file_is_exported_as_48_kHz_mono_wav_of_the_same_length()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var input = WriteSine(Path.Combine(folder, "in.wav"), 44100, 2, 330, 1);
        var output = Path.Combine(folder, "out.wav");
        var progress = new LastProgress();

        await new AudioFileProcessor().ProcessAsync(input, output, new BasicVoiceEngine(), progress, CancellationToken.None);

        using var reader = new WaveFileReader(output);
        Assert.Equal((48000, 16, 1), (reader.WaveFormat.SampleRate, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels));
        // One second of 44.1 kHz stereo must become exactly 48000 mono samples. Progress must
        // finish at 1, and no ".partial" file may remain.
        Assert.Equal(48000, reader.SampleCount);
        Assert.Equal(1, progress.Value);
        Assert.False(File.Exists(output + ".partial"));
    }
}
