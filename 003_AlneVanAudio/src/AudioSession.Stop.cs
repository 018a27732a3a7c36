using AlneVan.Core;

namespace AlneVan.Audio;

public sealed partial class AudioSession
{
    /// <summary>
    /// Ends the processing loop, stops and unhooks the devices and disposes the engine, which
    /// releases an RVC worker lease. The recording is left to its owner.
    /// </summary>
    private async Task StopCoreAsync()
    {
        _cts?.Cancel();
        _ready.Set();
        if (_processing is not null) await ReleaseAsync("Stop processing", () => _processing);
        _output.Stopped -= OnStopped;
        _capture.Stopped -= OnStopped;
        _capture.Samples -= OnSamples;
        await ReleaseAsync("Stop capture", () => Task.Run(_capture.Stop));
        await ReleaseAsync("Stop output", () => Task.Run(_output.Stop));
        await ReleaseAsync("Stop monitor", () => Task.Run(ReleaseMonitor));
        var engine = _engine;
        _engine = null;
        if (engine is not null) await ReleaseAsync("Dispose voice engine", () => engine.DisposeAsync().AsTask());
        _cts?.Dispose();
        _cts = null; _processing = null; _input = null;
        _auditionCapture = false; _writePrimary = false;
        _inputPeak = 0; _outputPeak = 0;
    }
}
