/*
 * Builds the overlay widget view models, orders them by the plan each requires, and pushes overlay
 * hub snapshots into them. With deferred presentation, the list is filled in batches only while
 * the view is active, and IsLoading reports that it still differs from the desired order; a
 * generation counter stops batches from an earlier activation. Hub change events are coalesced by
 * an interlocked flag and a 150 ms one-shot timer, so a burst causes one snapshot refresh. Key
 * presses are matched against the win-count widget's increase and decrease hotkeys.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class OverlaysViewModel : LocalizedViewModel
{
    private readonly AppRuntime _runtime;
    private readonly Action<DialogViewModel> _showDialog;
    /// <summary>
    /// When false, Refresh fills Items at once; when true, Items is filled only while presentation
    /// is active.
    /// </summary>
    private readonly bool _deferPresentation;
    private bool _presentationActive;
    private bool _isLoading;
    /// <summary>
    /// Incremented on deactivation and on each batched load; a load whose number is no longer
    /// current stops applying.
    /// </summary>
    private int _generation;
    public bool IsLoading
    {
        get => _isLoading;
        private set => Set(ref _isLoading, value);
    }
    /// <summary>
    /// 1 while a dispatcher callback to start the timer is pending, so events from any thread queue
    /// at most one.
    /// </summary>
    private int _snapshotUpdateQueued;
    /// <summary>
    /// Revision and item count of the last applied snapshot; -1 forces the next RefreshSnapshot to
    /// apply.
    /// </summary>
    private long _snapshotRevision = -1;
    private int _snapshotItemCount = -1;
    /// <summary>
    /// Target list, built once and reused so SequenceEqual can compare the same instances against
    /// Items.
    /// </summary>
    private IReadOnlyList<OverlayWidgetItemViewModel> _desired = Array.Empty<OverlayWidgetItemViewModel>();
    private readonly DispatcherTimer _snapshotTimer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };

    public OverlaysViewModel(AppRuntime runtime, Action<DialogViewModel> showDialog, bool deferPresentation = false) : base(runtime.Localization)
    {
        _runtime = runtime;
        _showDialog = showDialog;
        _deferPresentation = deferPresentation;
        _snapshotTimer.Tick += (_, _) =>
        {
            // The timer fires once per start; the next change starts it again.
            _snapshotTimer.Stop();
            if (_presentationActive || !_deferPresentation)
                RefreshSnapshot();
        };
        _runtime.OverlayHub.Changed += (_, _) =>
        {
            // Skipped while a deferred view is inactive or a callback is already queued; && binds
            // tighter than ||.
            if (_deferPresentation && !_presentationActive || Interlocked.Exchange(ref _snapshotUpdateQueued, 1) != 0) return;
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                Interlocked.Exchange(ref _snapshotUpdateQueued, 0);
                if ((_presentationActive || !_deferPresentation) && !_snapshotTimer.IsEnabled)
                    _snapshotTimer.Start();
            });
        };
        Refresh();
    }

    public ObservableCollection<OverlayWidgetItemViewModel> Items { get; } = new();
    public string PresetName => _runtime.State.EnsureActivePreset().Name;
    public event EventHandler? WinHotkeysChanged;

    public void Refresh()
    {
        _snapshotRevision = -1;
        EnsureGachaDefaults();
        // One view model per widget key; only win-count gets a callback that raises
        // WinHotkeysChanged.
        if (_desired.Count == 0)
            _desired = [.. OverlayWidgetSettings.Keys.Select(key => new OverlayWidgetItemViewModel(_runtime, _runtime.State.EnsureOverlayWidget(key), _showDialog,
                key == "win-count" ? () => WinHotkeysChanged?.Invoke(this, EventArgs.Empty) : null))];
        // OrderBy is stable, so widgets needing the same plan keep their key order.
        _desired = [.. _desired.OrderBy(item => PlanPolicy.ForCode(item.FeatureRequiredPlan).Rank)];
        if (!_deferPresentation)
        {
            if (!Items.SequenceEqual(_desired))
            {
                Items.Clear();
                foreach (var item in _desired) Items.Add(item);
            }
            RefreshSnapshot();
        }
        else
        {
            // IsLoading marks a pending difference; the batched load starts only while active.
            IsLoading = !Items.SequenceEqual(_desired);
            if (_presentationActive)
            {
                RefreshSnapshot();
                if (IsLoading)
                    _ = LoadAsync(++_generation);
            }
        }

        Raise(nameof(PresetName));
    }

    public Task SetPresentationActiveAsync(bool active)
    {
        // Deactivation stops pending batches by bumping the generation and halts the timer.
        if (!active) { _presentationActive = false; _generation++; _snapshotTimer.Stop(); return Task.CompletedTask; }
        _presentationActive = false;
        EnsureGachaDefaults();
        _presentationActive = true;
        RefreshSnapshot();
        // A batched load starts only if the list still differs from the target order.
        return IsLoading ? LoadAsync(++_generation) : Task.CompletedTask;
    }

    private async Task LoadAsync(int generation)
    {
        await PresentationBatch.ApplyAsync(Items, _desired, () => _presentationActive && generation == _generation);
        // Only the current generation clears IsLoading and applies the snapshot to the finished
        // list.
        if (_presentationActive && generation == _generation) { IsLoading = false; RefreshSnapshot(); }
    }

    private void EnsureGachaDefaults()
    {
        var preset = _runtime.State.EnsureActivePreset();
        var settings = _runtime.State.EnsureOverlayWidget("gacha");
        // Gacha settings are rebuilt only when they belong to another preset: that preset's events
        // are loaded, all selected, and saved without waiting.
        if (settings.GachaPresetId.Equals(preset.Id, StringComparison.OrdinalIgnoreCase)) return;
        var events = settings.GachaEventsForPreset(preset.Id); settings.GachaPresetId = preset.Id; settings.GachaEvents = events;
        settings.SelectedEventIds = events.Select(item => item.EventId).ToList();
        _ = _runtime.SaveAsync();
    }
    private void RefreshSnapshot()
    {
        var snapshot = _runtime.OverlayHub.Snapshot(true);
        // Skips the per-item refresh when the hub revision and list size both match the last
        // apply.
        if (_snapshotRevision == snapshot.Revision && _snapshotItemCount == Items.Count) return;
        _snapshotRevision = snapshot.Revision;
        _snapshotItemCount = Items.Count;
        foreach (var item in Items) item.Refresh(snapshot);
    }

    public bool HandleHotkey(Key key, ModifierKeys modifiers)
    {
        var pressed = HotkeyName(key, modifiers);
        var settings = _runtime.State.EnsureOverlayWidget("win-count");
        // Matching ignores case; the result is true only when one of the two hotkeys matched.
        if (pressed.Equals(settings.IncreaseHotkey, StringComparison.OrdinalIgnoreCase))
            ChangeWinCount(1);
        else if (pressed.Equals(settings.DecreaseHotkey, StringComparison.OrdinalIgnoreCase))
            ChangeWinCount(-1);
        else return false;
        return true;
    }

    public void ChangeWinCount(int delta)
    {
        _runtime.OverlayHub.ChangeWinCount(delta);
        // The new count is saved without waiting for the save to finish.
        _ = _runtime.SaveAsync();
    }

    internal static string HotkeyName(Key key, ModifierKeys modifiers)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        // Produces names like Ctrl+Shift+PageUp with modifiers in fixed order; PageUp and PageDown
        // share values with Prior and Next, so they are named explicitly.
        parts.Add(key switch { Key.PageUp => "PageUp", Key.PageDown => "PageDown", _ => key.ToString() });
        return string.Join('+', parts);
    }
}
