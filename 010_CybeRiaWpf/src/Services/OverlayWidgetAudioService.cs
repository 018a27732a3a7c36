using CybeRia.Core;

namespace CybeRia.Wpf.Services;

/// <summary>
/// Plays the overlay widgets' sounds on this computer. Each widget has a signal that changes when
/// its moment comes (a likes or follow goal reached, a new top gift, a gacha spin, a win count
/// change), the same signals the browser widget watches; the published overlay state carries no
/// sound address, so the app plays them. It wires itself to the overlay hub when built.
/// </summary>
public sealed class OverlayWidgetAudioService : IDisposable
{
    private static readonly TimeSpan GachaSpacing = TimeSpan.FromMilliseconds(240);
    private readonly AppRuntime _runtime;
    private readonly object _sync = new();
    private readonly Dictionary<string, long> _signals = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _shutdown = new();
    private DateTime _lastGachaSound = DateTime.MinValue;
    private bool _disposed;

    /// <summary>
    /// The runtime is still being built when this runs: only its overlay hub, state, account and
    /// audio player are used, and only once events arrive.
    /// </summary>
    public OverlayWidgetAudioService(AppRuntime runtime)
    {
        _runtime = runtime;
        _runtime.OverlayHub.Changed += OnChanged;
        _runtime.OverlayHub.StatisticsChanged += OnChanged;
        _runtime.OverlayHub.ActivityChanged += OnChanged;
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        var hub = _runtime.OverlayHub.Snapshot(false);
        var limits = _runtime.CurrentPlan;
        var sounds = new List<(string Path, int Volume)>();
        lock (_sync)
        {
            if (_disposed) return;
            OverlayWidgetSettings[] widgets;
            // The widget list belongs to the UI thread; a change caught half way is read again on
            // the next hub change.
            try { widgets = _runtime.State.OverlayWidgets.ToArray(); }
            catch (ArgumentException) { return; }
            catch (InvalidOperationException) { return; }
            foreach (var widget in widgets)
            {
                long? signal = widget.Key.ToLowerInvariant() switch
                {
                    "likes" => hub.LikeGoalHits,
                    "follow" => hub.FollowGoalHits,
                    "top-gift" or "top-streak" => hub.GiftRevision,
                    "gacha" => hub.GachaRevision,
                    "win-count" => widget.WinCount,
                    _ => null
                };
                if (signal is not { } value) continue;
                // The first value seen is only remembered, so opening the app plays nothing.
                var known = _signals.TryGetValue(widget.Key, out var previous);
                _signals[widget.Key] = value;
                if (!known || previous == value || value == 0) continue;
                if (!IsPresented(widget.Key, limits) || !limits.CanCustomizeOverlay || !widget.SoundEnabled ||
                    !OverlayWidgetStyles.SupportsSound(widget.Key)) continue;
                if (widget.Key.Equals("gacha", StringComparison.OrdinalIgnoreCase))
                {
                    // A burst of spins gives one sound, not a pile of them.
                    if (DateTime.UtcNow - _lastGachaSound < GachaSpacing) continue;
                    _lastGachaSound = DateTime.UtcNow;
                }
                if (AudioAssetCatalog.ResolveOverlay(_runtime, widget) is not { } asset) continue;
                // The same scaling as the published overlay state: widget volume times effects volume.
                sounds.Add((asset.SourcePath, (int)Math.Round(widget.SoundVolume * _runtime.State.Settings.EffectsVolume / 100d)));
            }
        }
        foreach (var (path, volume) in sounds) _ = PlayAsync(path, Math.Clamp(volume, 0, 100));
    }

    /// <summary>The widgets the plan publishes at all, as in the overlay state.</summary>
    private static bool IsPresented(string key, PlanLimits limits) => key.ToLowerInvariant() switch
    {
        "likes" => limits.CanUseLikesGoalOverlay,
        "follow" => limits.CanUseFollowGoalOverlay,
        "gacha" => limits.CanUseGachaOverlay,
        _ => true
    };

    private async Task PlayAsync(string path, int volume)
    {
        try { await _runtime.Audio.PlayAsync(path, volume, _shutdown.Token); }
        catch { }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _runtime.OverlayHub.Changed -= OnChanged;
        _runtime.OverlayHub.StatisticsChanged -= OnChanged;
        _runtime.OverlayHub.ActivityChanged -= OnChanged;
        _shutdown.Cancel();
        _shutdown.Dispose();
    }
}
