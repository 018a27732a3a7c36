/*
 * Presents one preset as a card: pass-through properties over a PresetState, up to nine event
 * icons, plan-lock state, and commands that call back into delegates supplied by the owner. The
 * owner calls Refresh whenever state may have changed. Refresh raises notifications only for flags
 * that actually changed. It compares a tuple signature of every displayed field and, only when
 * that signature differs, drops the cached icons and re-raises the display properties.
 * PresetEventVisualViewModel turns one event's trigger into an icon source and tooltip.
 */
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class PresetItemViewModel : ObservableObject
{
    public PresetState Model { get; }
    public string Name => Model.Name;
    public string Description => Model.Description;
    /// <summary>
    /// "d" is the current culture's short date pattern.
    /// </summary>
    public string CreatedAt => Model.CreatedAt.ToString("d");
    public int EventCount => Model.Events.Count;
    public string Game => Model.Game;
    public string IconSource => string.IsNullOrWhiteSpace(Model.IconPath) ? "pack://application:,,,/WELVINEX;component/Assets/SystemIcons/dirt-block.png" : Model.IconPath;
    /// <summary>
    /// This is null until the constructor's call to Refresh, so that first call always records a
    /// signature.
    /// </summary>
    private (string Name, string Description, DateTime CreatedAt, string Game, string IconPath, int EventCount, string TriggerSignature)? _presentationSignature;
    private IReadOnlyList<PresetEventVisualViewModel>? _eventVisuals;
    /// <summary>
    /// The list is built lazily and cached. Refresh clears it when the signature changes, so the
    /// next read rebuilds it from the current events.
    /// </summary>
    public IReadOnlyList<PresetEventVisualViewModel> EventVisuals => _eventVisuals ??= Model.Events.Take(9).Select(item => new PresetEventVisualViewModel(item)).ToArray();
    /// <summary>
    /// For example, 12 events show 9 icons and give 3 here; 5 events give 0.
    /// </summary>
    public int RemainingEvents => Math.Max(0, Model.Events.Count - 9);
    public bool HasRemainingEvents => RemainingEvents > 0;
    public bool IsActive { get; private set; }
    public bool IsPlanLocked { get; private set; }
    public string RequiredPlan { get; }
    public string RequiredPlanAccent => PlanPolicy.ForCode(RequiredPlan).Accent;
    public ICommand SelectCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand DeleteCommand { get; }
    public PresetItemViewModel(PresetState model, bool active, bool planLocked, string requiredPlan, Action<PresetState> select, Action<PresetState> rename, Action<PresetState> duplicate, Func<PresetState, Task> export, Action<PresetState> delete)
    {
        Model = model;
        IsActive = active;
        IsPlanLocked = planLocked;
        RequiredPlan = requiredPlan;
        // Select, rename and duplicate are disabled while the preset is plan-locked; export and
        // delete stay available.
        SelectCommand = new RelayCommand(_ => select(model), _ => !IsPlanLocked);
        RenameCommand = new RelayCommand(_ => rename(model), _ => !IsPlanLocked);
        DuplicateCommand = new RelayCommand(_ => duplicate(model), _ => !IsPlanLocked);
        ExportCommand = new AsyncRelayCommand(_ => export(model));
        DeleteCommand = new RelayCommand(_ => delete(model));
        Refresh(active, planLocked);
    }
    public void Refresh(bool active, bool locked)
    {
        if (IsActive != active) { IsActive = active; Raise(nameof(IsActive)); }
        if (IsPlanLocked != locked)
        {
            IsPlanLocked = locked; Raise(nameof(IsPlanLocked));
            // Only these three commands have lock-dependent CanExecute, so only they need
            // re-querying. The casts hold because the constructor created them as RelayCommand.
            foreach (var command in new[] { SelectCommand, RenameCommand, DuplicateCommand }) ((RelayCommand)command).NotifyCanExecuteChanged();
        }
        // The signature holds every displayed scalar, the event count, and the trigger type, image
        // URL and name of the first nine events, joined with a control-character separator.
        // Nullable tuple equality compares element by element, so a change in any of these forces
        // a rebuild.
        var signature = (Model.Name, Model.Description, Model.CreatedAt, Model.Game, Model.IconPath, Model.Events.Count, string.Join('\u001f', Model.Events.Take(9).SelectMany(e => new[] { e.Trigger.Type, e.Trigger.GiftImageUrl, e.Trigger.GiftName })));
        if (_presentationSignature == signature) return;
        _presentationSignature = signature; _eventVisuals = null;
        foreach (var property in new[] { nameof(Name), nameof(Description), nameof(CreatedAt), nameof(Game), nameof(IconSource), nameof(EventCount), nameof(EventVisuals), nameof(RemainingEvents), nameof(HasRemainingEvents) })
            Raise(property);
    }
}
public sealed class PresetEventVisualViewModel
{
    public string IconSource { get; }
    public string ToolTip { get; }
    public PresetEventVisualViewModel(PresetEventState item)
    {
        // A gift image URL takes precedence; otherwise the icon comes from the trigger type. The
        // tooltip likewise prefers the gift name over the type.
        IconSource = string.IsNullOrWhiteSpace(item.Trigger.GiftImageUrl) ? TriggerVisuals.IconSource(item.Trigger.Type) : item.Trigger.GiftImageUrl;
        ToolTip = string.IsNullOrWhiteSpace(item.Trigger.GiftName) ? item.Trigger.Type : item.Trigger.GiftName;
    }
}
