/*
 * Manages the preset list page. It builds one PresetItemViewModel per preset in runtime state and
 * enforces plan limits on new, import, select and duplicate. Every mutation goes through Finish,
 * which refreshes, notifies the owner and starts a save. With deferPresentation false, Refresh
 * rebuilds and replaces Items at once. With it true, Items are filled in batches on the
 * dispatcher, and only while SetPresentationActiveAsync has marked the page active. A generation
 * counter is bumped on each refresh, activation and deactivation so that superseded loads stop at
 * their next check.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class PresetsViewModel : LocalizedViewModel
{
    private readonly AppRuntime _runtime;
    private readonly Action<DialogViewModel> _showDialog;
    private readonly Action _changed;
    private readonly RelayCommand _newCommand;
    private readonly AsyncRelayCommand _importCommand;
    private readonly bool _deferPresentation;
    private bool _presentationActive;
    private bool _isLoading;
    /// <summary>
    /// LoadAsync captures this value and abandons its work as soon as the current value differs.
    /// </summary>
    private int _generation;
    private Task? _load;
    public bool IsLoading
    {
        get => _isLoading;
        private set => Set(ref _isLoading, value);
    }
    public ICommand NewCommand => _newCommand;
    public ICommand ImportCommand => _importCommand;
    private string _status = string.Empty;
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    /// <summary>
    /// Refresh and activation set this flag, and RebuildSummaries clears it, so a deferred load
    /// rebuilds only when state may have changed.
    /// </summary>
    private bool _summariesDirty = true;
    /// <summary>
    /// Holds the last built list in state order. RebuildSummaries uses it to reuse the item for the
    /// same PresetState instance.
    /// </summary>
    private IReadOnlyList<PresetItemViewModel> _desired = [];
    public ObservableCollection<PresetItemViewModel> Items { get; } = [];
    public string UsageText => string.Format(Localization["UsageFormat"], _runtime.State.Presets.Count, _runtime.CurrentPlan.MaxPresets);
    public bool IsAtLimit => _runtime.State.Presets.Count >= _runtime.CurrentPlan.MaxPresets;
    public string PlanAccent => _runtime.CurrentPlan.Accent;
    /// <summary>
    /// This is the plan needed to hold one more preset than currently exist.
    /// </summary>
    public string RequiredPlan => PlanPolicy.RequiredForPresetCount(_runtime.State.Presets.Count + 1);
    public string RequiredPlanAccent => PlanPolicy.ForCode(RequiredPlan).Accent;
    public PresetsViewModel(AppRuntime runtime, Action<DialogViewModel> showDialog, Action changed, bool deferPresentation = false) : base(runtime.Localization)
    {
        _runtime = runtime;
        _showDialog = showDialog;
        _changed = changed;
        _deferPresentation = deferPresentation;
        _newCommand = new RelayCommand(_ => NewPreset(), _ => !IsAtLimit);
        _importCommand = new AsyncRelayCommand(_ => ImportAsync(), _ => !IsAtLimit);
        Refresh();
    }
    public void Refresh()
    {
        var importStatus = _runtime.TakeImportedPresetNotice();
        if (importStatus.Length > 0)
            Status = importStatus;
        _summariesDirty = true;
        _generation++;
        if (!_deferPresentation)
        {
            RebuildSummaries();
            Items.Clear();
            foreach (var item in _desired)
                Items.Add(item);
        }
        else
        {
            IsLoading = true;
            // When deferred and inactive, only the loading flag is set; the next activation
            // performs the load.
            if (_presentationActive)
                _load = LoadAsync(_generation);
        }
        Raise(nameof(UsageText));
        Raise(nameof(IsAtLimit));
        Raise(nameof(PlanAccent));
        Raise(nameof(RequiredPlan));
        Raise(nameof(RequiredPlanAccent));
        _newCommand.NotifyCanExecuteChanged();
        _importCommand.NotifyCanExecuteChanged();
    }

    private void RebuildSummaries()
    {
        // Keyed by reference, so an item is reused only while its exact PresetState object is
        // still in the list, even if another preset has equal values.
        var previous = new Dictionary<PresetState, PresetItemViewModel>(ReferenceEqualityComparer.Instance);
        foreach (var item in _desired) previous[item.Model] = item;
        var desired = new List<PresetItemViewModel>();
        for (var index = 0; index < _runtime.State.Presets.Count; index++)
        {
            var preset = _runtime.State.Presets[index]; var required = PlanPolicy.RequiredForPresetCount(index + 1);
            // An existing item is reused only if its required plan for this position is unchanged,
            // because RequiredPlan is fixed at construction. Presets at index MaxPresets or beyond
            // are locked; with MaxPresets 3, index 3 is locked and requires the plan for 4
            // presets.
            var item = previous.TryGetValue(preset, out var existing) && existing.RequiredPlan == required ? existing : new(preset, _runtime.State.ActivePresetId == preset.Id, index >= _runtime.CurrentPlan.MaxPresets, PlanPolicy.RequiredForPresetCount(index + 1), Select, Rename, Duplicate, ExportAsync, Delete);
            // Refresh runs on reused and new items alike, so active flags, lock flags and display
            // properties follow current state.
            item.Refresh(_runtime.State.ActivePresetId == preset.Id, index >= _runtime.CurrentPlan.MaxPresets); desired.Add(item);
        }
        _desired = desired; _summariesDirty = false;
    }

    public Task SetPresentationActiveAsync(bool active)
    {
        // Bumping the generation makes any running load stop at its next check.
        if (!active) { _presentationActive = false; _generation++; return Task.CompletedTask; }
        // A repeated activation returns the in-flight or last load instead of starting another
        // one.
        if (_presentationActive) return _load ?? Task.CompletedTask;
        _presentationActive = true;
        _summariesDirty = true;
        // The loading indicator is shown only when the current item count differs from the preset
        // count.
        IsLoading = Items.Count != _runtime.State.Presets.Count;
        return _load = LoadAsync(++_generation);
    }

    private async Task LoadAsync(int generation)
    {
        // Yielding at background priority lets the page render before items are built.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        if (!_presentationActive || generation != _generation) return;
        if (_summariesDirty) RebuildSummaries();
        // The predicate stays true only while this load is still current, so the batching can stop
        // partway through when the page deactivates or refreshes.
        await PresentationBatch.ApplyAsync(Items, _desired, () => _presentationActive && generation == _generation, 2);
        // Only the current load clears IsLoading; a superseded load leaves it for its successor.
        if (_presentationActive && generation == _generation) IsLoading = false;
    }
    public void RefreshPlan()
    {
        // The runtime adjusts the active preset for the plan before the rebuild, so the locks and
        // limits computed next match the new plan.
        _runtime.EnsureActivePresetWithinPlan();
        Refresh();
        _changed();
    }
    private void NewPreset()
    {
        if (IsAtLimit) { Status = string.Format(Localization["PlanLimitReached"], _runtime.CurrentPlan.Code); return; }
        var preset = new PresetState();
        _runtime.State.Presets.Add(preset);
        _runtime.State.ActivePresetId = preset.Id;
        _runtime.TrackPresetActivation();
        _runtime.State.LastDashboardPresetId = preset.Id;
        Finish();
        // A new preset is selected, saved and then opened straight into the rename dialog.
        Rename(preset);
    }
    private void Select(PresetState preset)
    {
        var index = _runtime.State.Presets.IndexOf(preset);
        // Positions at or beyond MaxPresets are locked, so a select there is ignored even if
        // invoked directly. With MaxPresets 2, index 2 is ignored.
        if (index < 0 || index >= _runtime.CurrentPlan.MaxPresets) return;
        _runtime.State.ActivePresetId = preset.Id;
        _runtime.TrackPresetActivation();
        _runtime.State.LastDashboardPresetId = preset.Id;
        Finish();
    }
    private void Rename(PresetState preset) => _showDialog(new RenamePresetDialogViewModel(_runtime, preset, Finish));
    private void Duplicate(PresetState preset)
    {
        if (IsAtLimit) { Status = string.Format(Localization["PlanLimitReached"], _runtime.CurrentPlan.Code); return; }
        var copy = preset.Clone(); _runtime.State.Presets.Add(copy); _runtime.State.ActivePresetId = copy.Id; _runtime.State.LastDashboardPresetId = copy.Id; Finish();
    }
    private void Delete(PresetState preset)
    {
        // The last remaining preset cannot be deleted. After removal the state restores an active
        // preset, since the deleted one may have been active.
        if (_runtime.State.Presets.Count <= 1) return;
        _runtime.State.Presets.Remove(preset); _runtime.State.EnsureActivePreset(); Finish();
    }
    private async Task ImportAsync()
    {
        if (IsAtLimit) { Status = string.Format(Localization["PlanLimitReached"], _runtime.CurrentPlan.Code); return; }
        // The filter uses the file dialog's "label|patterns" format.
        var path = _runtime.FilePicker.PickFile(Localization["FileTypeH2StreamPreset"] + "|*.h2stream-preset;*.cyberia-preset;*.zip");
        if (path is null) return;
        try
        {
            var preset = await _runtime.PresetPackages.ImportAsync(path);
            var replacements = await _runtime.PrepareImportedPresetAsync(preset);
            // The name is de-duplicated before the Add, so it is compared only against existing
            // presets.
            preset.Name = UniqueName(preset.Name);
            _runtime.State.Presets.Add(preset);
            _runtime.State.ActivePresetId = preset.Id;
            _runtime.State.LastDashboardPresetId = preset.Id;
            _runtime.ReportImportedPreset(preset, replacements);
            Finish();
        }
        catch (Exception exception) { Status = exception.Message; }
    }
    private async Task ExportAsync(PresetState preset)
    {
        // Characters invalid in file names become '_' and the result is trimmed, so "A/B " gives
        // "A_B". A name that ends up blank falls back to a fixed default.
        var defaultName = string.Concat(preset.Name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)).Trim();
        if (string.IsNullOrWhiteSpace(defaultName)) defaultName = "H2STREAM-preset";
        var path = _runtime.FilePicker.SaveFile(Localization["FileTypeH2StreamPreset"] + "|*.h2stream-preset", defaultName + ".h2stream-preset");
        if (path is null) return;
        try { await _runtime.PresetPackages.ExportAsync(preset, path); Status = string.Format(Localization["PresetExported"], preset.Name); }
        catch (Exception exception) { Status = exception.Message; }
    }
    private string UniqueName(string name)
    {
        var candidate = name; var suffix = 2;
        while (_runtime.State.Presets.Any(item => item.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase))) candidate = $"{name} ({suffix++})";
        return candidate;
    }
    /// <summary>
    /// The save task is discarded, so Finish returns before saving completes.
    /// </summary>
    private void Finish() { Refresh(); _changed(); _ = _runtime.SaveAsync(); }
}
