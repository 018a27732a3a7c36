using CybeRia.Core;

namespace CybeRia.Wpf.Services;

/// <summary>
/// Tracks a connect the user started until TikTok answers, and plays a short sound for the
/// outcome: connected, failed, or a running LIVE connection lost. The sounds ship in
/// Assets/Sounds; a missing file stays silent.
/// </summary>
public sealed class TikTokConnectionFeedbackService : IDisposable
{
    private readonly IAudioPlaybackService _audio;
    private readonly Func<int> _volume;
    private readonly CancellationTokenSource _shutdown = new();
    private int _connecting;
    private int _connected;

    public TikTokConnectionFeedbackService(IAudioPlaybackService audio, Func<int> volume)
    {
        _audio = audio;
        _volume = volume;
    }

    /// <summary>
    /// True from BeginConnect until TikTok reports Connected, Disconnected or Ended, or the connect
    /// call fails; the connect call itself may return before that.
    /// </summary>
    public bool IsConnecting => Volatile.Read(ref _connecting) != 0;

    public void BeginConnect() => Volatile.Write(ref _connecting, 1);

    /// <summary>The connect call threw; plays the failure sound unless a status already ended the attempt.</summary>
    public void FailConnect()
    {
        if (Interlocked.Exchange(ref _connecting, 0) != 0) Play("tiktok-connect-failed.wav");
    }

    public void ObserveStatus(object? sender, ServiceStatus status)
    {
        switch (status.State)
        {
            case "Connected":
                Interlocked.Exchange(ref _connected, 1);
                // Reconnects after a drop count as success too; a status without a pending
                // connect or a drop stays silent.
                if (Interlocked.Exchange(ref _connecting, 0) != 0 || status.IsReconnect) Play("tiktok-connected.wav");
                break;
            case "Disconnected" or "Ended":
                var wasConnected = Interlocked.Exchange(ref _connected, 0) != 0;
                if (Interlocked.Exchange(ref _connecting, 0) != 0) Play("tiktok-connect-failed.wav");
                // A disconnect the user asked for carries no reason; anything else is a loss.
                else if (wasConnected && (status.State == "Ended" || status.DisconnectReason != TikTokDisconnectReason.None)) Play("tiktok-disconnected.wav");
                break;
        }
    }

    private void Play(string fileName)
    {
        if (_shutdown.IsCancellationRequested) return;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", fileName);
        _ = PlayAsync(path, Math.Clamp(_volume(), 0, 100), _shutdown.Token);
    }

    /// <summary>Feedback is never worth an error: every failure is dropped.</summary>
    private async Task PlayAsync(string path, int volume, CancellationToken cancellationToken)
    {
        try { await _audio.PlayAsync(path, volume, cancellationToken); }
        catch { }
    }

    public void Dispose()
    {
        _shutdown.Cancel();
        _shutdown.Dispose();
    }
}
