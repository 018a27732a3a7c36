/*
 * Provides test doubles and fixtures: a capture whose samples are pushed by hand, an output that
 * records every sample written, a log that ignores errors, a lookup of python3 on PATH, and a
 * writer for a minimal RVC checkpoint. FakeCapture.Push raises Samples synchronously on the
 * caller's thread. The recorded output is read back through Written as a copy taken under the same
 * lock that Write takes.
 */
using AlneVan.Core;

namespace AlneVan.Tests;

sealed class FakeCapture : IAudioCaptureService
{
    public event AudioSamplesHandler? Samples;
    public event Action<Exception?>? Stopped;
    public int SampleRate => 48000;
    public double DeviceLatencyMs => 0;
    public bool Running { get; private set; }
    /// <summary>
    /// Lets a test check that its consumer removed its handlers from both events.
    /// </summary>
    public bool HasListeners => Samples is not null || Stopped is not null;
    public void Start(string deviceId, int sampleRate) => Running = true;
    public void Stop() => Running = false;
    /// <summary>
    /// Runs the handlers on the caller's thread; with no subscriber the samples are discarded.
    /// </summary>
    public void Push(float[] samples) => Samples?.Invoke(samples);
    public void Dispose() { }
}

sealed class FakeOutput : IAudioOutputService
{
    private readonly List<float> _written = [];
    public event Action<Exception?>? Stopped;
    public int QueuedSamples => 0;
    public long Underruns => 0;
    public long DroppedSamples => 0;
    public double DeviceLatencyMs => 0;
    public bool IsVirtual => true;
    public bool Running { get; private set; }
    /// <summary>
    /// Copies the samples under the lock that Write also takes, so a test reading while samples
    /// arrive still gets a consistent snapshot.
    /// </summary>
    public float[] Written { get { lock (_written) return [.. _written]; } }
    /// <summary>
    /// The device, rate and capacity are ignored; Start and Stop only flip Running.
    /// </summary>
    public void Start(string deviceId, int sampleRate, int capacityMs) => Running = true;
    public void Write(ReadOnlySpan<float> samples) { lock (_written) _written.AddRange(samples); }
    public void Stop() => Running = false;
    public void Dispose() { }
}

sealed class NullLog : IAppLog
{
    public void Error(string context, Exception exception) { }
}

static class Python
{
    /// <summary>A full path, because the worker pool identifies the interpreter by its file.</summary>
    public static string Path => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator)
        .Select(folder => System.IO.Path.Combine(folder, "python3")).First(File.Exists);
}

static class Checkpoint
{
    /// <summary>
    /// Writes the smallest RVC checkpoint the worker reads: a zip whose data.pkl (pickle protocol 2)
    /// holds {"config": [rate], "f0": 1, "version": "v2"} and no weights.
    /// </summary>
    public static string Write(string path, int rate)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var pickle = new MemoryStream();
        // Emits the pickle BINUNICODE opcode 'X', then a 4-byte length, then the UTF-8 bytes of
        // the string.
        void Text(string value) { var bytes = System.Text.Encoding.UTF8.GetBytes(value); pickle.WriteByte((byte)'X'); pickle.Write(BitConverter.GetBytes(bytes.Length)); pickle.Write(bytes); }
        // PROTO 2, then EMPTY_DICT, then MARK to open the run of key and value pairs that SETITEMS
        // closes.
        pickle.Write([0x80, 2, (byte)'}', (byte)'(']);
        // EMPTY_LIST, then BININT with the 4-byte rate, then APPEND puts that rate in the list, so
        // config becomes [rate].
        Text("config"); pickle.Write([(byte)']', (byte)'J']); pickle.Write(BitConverter.GetBytes(rate)); pickle.WriteByte((byte)'a');
        // BININT1 takes a single byte, so f0 becomes 1.
        Text("f0"); pickle.Write([(byte)'K', 1]);
        Text("version"); Text("v2");
        // SETITEMS adds every pair pushed since MARK to the dict, and STOP ends the pickle.
        pickle.Write([(byte)'u', (byte)'.']);
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
        // The entry stream is closed here, before the archive itself is disposed when the method
        // returns.
        using (var entry = zip.CreateEntry("model/data.pkl").Open()) entry.Write(pickle.ToArray());
        return path;
    }
}
