/*
 * Contracts for face and audio tracking: each exposes a latest frame and asynchronous start and
 * stop.
 */
using AlneVan.Core;

namespace HybridVTube.Core;

public interface IFaceTrackingService
{
    FaceFrame Latest { get; }
    event Action<FaceFrame>? FrameReceived;
    Task StartAsync(string cameraId, CancellationToken cancellationToken = default);
    Task StopAsync();
    void Calibrate();
}

/// <summary>
/// Unlike the face contract, this one is IDisposable, so holders must dispose it.
/// </summary>
public interface IAudioTrackingService : IDisposable
{
    AudioFrame Latest { get; }
    bool Muted { get; set; }
    bool IsCapturing { get; }
    IReadOnlyList<AudioDevice> GetDevices();
    Task StartAsync(string deviceId, CancellationToken cancellationToken = default);
    Task StopAsync();
}
