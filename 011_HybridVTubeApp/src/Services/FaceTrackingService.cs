using System.Text.Json;
using HybridVTube.Core;

namespace HybridVTube.App.Services;

/// <summary>
/// The camera runs in the renderer's camera page: this service asks it to start and stop through
/// Requested, and takes the face frames it sends back through Accept. Latest is null until a face
/// frame arrives after a start.
/// </summary>
public sealed class FaceTrackingService(FaceTrackingSettings settings) : IFaceTrackingService
{
    public FaceTrackingProcessor Processor { get; } = new(settings);
    public FaceFrame? Latest { get; private set; }
    public event Action<FaceFrame>? FrameReceived;
    /// <summary>Commands for the camera page: "start" (camera id), "stop", "upperBody" (bool), "preview" (bool).</summary>
    public event Action<string, object?>? Requested;
    /// <summary>A camera picture as a data URL, sent while a preview is asked for.</summary>
    public event Action<string>? PreviewAvailable;

    public Task StartAsync(string? cameraId, CancellationToken cancellationToken = default)
    {
        Latest = null; Processor.Reset();
        Requested?.Invoke("start", cameraId);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        Requested?.Invoke("stop", null);
        Latest = null; Processor.Reset();
        return Task.CompletedTask;
    }

    public void Calibrate() => Processor.BeginCalibration(DateTimeOffset.UtcNow);
    public void SetUpperBody(bool enabled) => Requested?.Invoke("upperBody", enabled);
    public void SetPreview(bool enabled) => Requested?.Invoke("preview", enabled);

    /// <summary>
    /// A face message carries the FaceFrame values in camelCase (timestamp excepted: it is stamped
    /// on arrival, less an optional captureAgeMs); the processor centres, filters and calibrates it.
    /// </summary>
    public void Accept(JsonElement payload)
    {
        var raw = payload.Deserialize<FaceFrame>(Json.Options);
        if (raw is null) return;
        var age = payload.TryGetProperty("captureAgeMs", out var a) && a.TryGetDouble(out var ms) ? Math.Clamp(ms, 0, 1000) : 0;
        Latest = Processor.Process(raw with { Timestamp = DateTimeOffset.UtcNow.AddMilliseconds(-age) });
        FrameReceived?.Invoke(Latest);
    }

    public void AcceptPreview(string dataUrl) => PreviewAvailable?.Invoke(dataUrl);
}
