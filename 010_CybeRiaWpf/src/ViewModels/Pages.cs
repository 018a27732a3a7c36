/*
 * Turns one preset event into the strings, images, flags and commands that a list row binds to,
 * and adds small records for overlay action lines, speech languages and gift regions. Each
 * computed property reads the current Model when it is read, so bindings only refresh when a
 * change notification is raised. The owner passes in callbacks for editing, moving, duplicating,
 * deleting and playing, and the row hands them the current Model. The owner must call ReplaceModel
 * after swapping the model instance and RefreshPosition after order or plan changes. Only Enabled
 * writes to the model here, and it then saves.
 */
using CybeRia.Core;
using CybeRia.Infrastructure;
using CybeRia.Infrastructure.Audio;
using CybeRia.Wpf.Services;
using System.Collections.Concurrent;
using System.Media;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Windows.Media.SpeechSynthesis;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// Accent holds a hex colour chosen in OverlayActionRows: purple for gacha and blue for multiply or
/// divide. Otherwise the sign decides, with Subtract flipping the value first, so Subtract 5 gives
/// -5 and red, while Subtract -5 gives 5 and green.
/// </summary>
public sealed record OverlayActionSummary(string Label, string Value, string Accent);

public sealed class EventRowViewModel : LocalizedViewModel
{
    private readonly AppRuntime _runtime;
    private bool _canMoveUp, _canMoveDown;
    private readonly Action _previewChanged;
    /// <summary>
    /// Every display property below is derived from this on each read, so a new instance needs
    /// ReplaceModel's notifications to reach the UI.
    /// </summary>
    public PresetEventState Model { get; private set; }
    public bool IsPlanLocked { get; private set; }
    public string RequiredPlan { get; private set; }
    public string RequiredPlanAccent => PlanPolicy.ForCode(RequiredPlan).Accent;
    public string TriggerName => _runtime.Localization[Model.Trigger.Type];
    public string TriggerTitle => IsGiftTrigger && !string.IsNullOrWhiteSpace(Model.Trigger.GiftName) ? Model.Trigger.GiftName : TriggerName;
    /// <summary>
    /// Negative coin counts show as 0. N0 adds group separators in the current culture, so 1500
    /// becomes "1,500" under en-US.
    /// </summary>
    public string GiftCoinValue => Math.Max(0, Model.Trigger.GiftCoins).ToString("N0");
    /// <summary>
    /// A repetition of 0 or less is shown as x1.
    /// </summary>
    public string FunctionRepetition => $"x{Math.Max(1, Model.Function.Repetition)}";
    /// <summary>
    /// A named gift shows its name, and the two like triggers pass Value through CompactCount. Any
    /// other type shows Value unchanged.
    /// </summary>
    public string TriggerSummary => IsGiftTrigger && !string.IsNullOrWhiteSpace(Model.Trigger.GiftName) ? Model.Trigger.GiftName : Model.Trigger.Type is "LikesByPerson" or "AllLikes" ? CompactCount.Format(Model.Trigger.Value) : Model.Trigger.Value;
    public string FunctionName => Model.Function.Name;
    public string AudioName => string.IsNullOrWhiteSpace(Model.Audio.FileName) ? "—" : Path.GetFileName(Model.Audio.FileName);
    /// <summary>
    /// Both conditions are required: the alert must be enabled after EventAlertPolicy applies the
    /// current plan and trigger type, and it must have a visual (the gift image or a media path).
    /// </summary>
    public bool HasAlert => EventAlertPolicy.Effective(Model.Alert, _runtime.CurrentPlan, Model.Trigger.Type).Enabled && (Model.Alert.UseGiftImage || !string.IsNullOrWhiteSpace(Model.Alert.MediaPath));
    public bool IsVideoAlert => HasAlert && Model.Alert.MediaKind.Equals("Video", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Order of precedence: no alert gives empty, then the gift image URL, then the media path for
    /// non-video media. For video, the thumbnail path is used only if that file exists, so the
    /// preview is never pointed at a missing file.
    /// </summary>
    public string AlertPreviewSource => !HasAlert ? string.Empty
        : Model.Alert.UseGiftImage ? Model.Trigger.GiftImageUrl
        : !IsVideoAlert ? Model.Alert.MediaPath
        : File.Exists(_runtime.UserMedia.GetVideoThumbnailPath(Model.Alert.MediaPath))
            ? _runtime.UserMedia.GetVideoThumbnailPath(Model.Alert.MediaPath)
            : string.Empty;
    public string AlertSummary => HasAlert ? $"{Model.Alert.DurationMs} ms · {Localization[AnimationLabelKey(Model.Alert.Animation)]}" : "—";
    /// <summary>
    /// One line per enabled action. Gacha shows its value as seconds with no sign, and the others
    /// put the operation symbol first. The "g" format drops trailing zeros (10 shows as "10", 2.5
    /// as "2.5"). If no action is enabled, the joined string is empty and the pattern turns it into
    /// "—".
    /// </summary>
    public string OverlayEventSummary => string.Join(Environment.NewLine, Model.OverlayActions.Where(item => item.Enabled).Select(item => item.WidgetKey switch
    {
        "gacha" => $"{Localization["OverlayActionGacha"]} {item.Value:g}s",
        "countdown" => $"{Localization["OverlayActionTimer"]} {OperationSymbol(item.Operation)}{item.Value:g}",
        _ => $"{Localization["OverlayActionWin"]} {OperationSymbol(item.Operation)}{item.Value:g}"
    })) is { Length: > 0 } summary ? summary : "—";
    /// <summary>True when at least one widget action will actually fire. All
    /// actions switching off leaves <see cref="OverlayEventSummary"/> at
    /// "—", so this always agrees with that summary.</summary>
    public bool HasOverlayActions => Model.OverlayActions.Any(action => action.Enabled);

    /// <summary>Structured view of the action summary, for the overlay-event
    /// sub-row: one action per line with its widget label, a signed figure
    /// and an accent colour. Mirrors <see cref="OverlayEventSummary"/>
    /// (same order, same symbols for add/subtract/multiply/divide).</summary>
    public IReadOnlyList<OverlayActionSummary> OverlayActionRows => [.. Model.OverlayActions.Where(action => action.Enabled)
        .Select(action => new OverlayActionSummary(
            Localization[action.WidgetKey switch { "countdown" => "OverlayActionTimer", "gacha" => "OverlayActionGacha", _ => "OverlayActionWin" }],
            action.WidgetKey == "gacha" ? $"{action.Value:g}s" : $"{OperationSymbol(action.Operation)}{action.Value:g}",
            action.WidgetKey == "gacha" ? "#DFA5FF"
                : (action.Operation is "Multiply" or "Divide" ? "#56D8FF" : (action.Operation == "Subtract" ? -action.Value : action.Value) >= 0 ? "#51E39A" : "#FF788A")))];

    public string TriggerIconSource => TriggerVisuals.IconSource(Model.Trigger.Type);
    /// <summary>
    /// Without an image path, a packaged icon from the application's resources is used.
    /// </summary>
    public string FunctionImageSource => !string.IsNullOrWhiteSpace(Model.Function.ImagePath) ? Model.Function.ImagePath : "pack://application:,,,/WELVINEX;component/Assets/SystemIcons/dirt-block.png";
    public string GiftImageSource => IsGiftTrigger && !string.IsNullOrWhiteSpace(Model.Trigger.GiftImageUrl) ? Model.Trigger.GiftImageUrl : TriggerIconSource;
    /// <summary>
    /// Keeps only letters and digits and lowercases them, so "Gift", "GIFT" and " gift" all match,
    /// but "GiftCombo" does not. A null type counts as empty.
    /// </summary>
    public bool IsGiftTrigger => new string((Model.Trigger.Type ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray()) == "gift";
    public bool Enabled
    {
        get => Model.Enabled;
        // A locked row, or a value that hasn't changed, leaves the model untouched. Otherwise it
        // notifies, tells the owner through the preview callback, and starts a save whose task is
        // not awaited.
        set { if (IsPlanLocked || Model.Enabled == value) return; Model.Enabled = value; Raise(nameof(Enabled)); _previewChanged(); _ = _runtime.SaveAsync(); }
    }
    public ICommand TestCommand { get; }
    public ICommand EditTriggerCommand { get; }
    public ICommand EditFunctionCommand { get; }
    public ICommand EditAudioCommand { get; }
    public ICommand EditAlertCommand { get; }
    public ICommand EditOverlayEventCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand DeleteCommand { get; }

    /// <summary>
    /// The command lambdas read the Model property when they run, so after ReplaceModel they act on
    /// the new instance.
    /// </summary>
    public EventRowViewModel(PresetEventState model, AppRuntime runtime, bool planLocked, string requiredPlan, Action previewChanged, Action<PresetEventState> editTrigger, Action<PresetEventState> editFunction, Action<PresetEventState> editAlert, Action<PresetEventState> editOverlayEvent, Action<PresetEventState> editAudio, Action<PresetEventState> delete, Action<PresetEventState> duplicate, Func<PresetEventState, int, Task> move, bool canMoveUp, bool canMoveDown, Func<PresetEventState, Task>? play = null)
        : base(runtime.Localization)
    {
        Model = model;
        _runtime = runtime;
        _previewChanged = previewChanged;
        IsPlanLocked = planLocked;
        RequiredPlan = requiredPlan;
        _canMoveUp = canMoveUp;
        _canMoveDown = canMoveDown;
        // When no play callback was given, the runtime's ManualPlayback plays the event with an
        // argument of 1.
        TestCommand = new RelayCommand(_ => _ = play is null ? runtime.ManualPlayback.PlayAsync(Model, 1) : play(Model), _ => !IsPlanLocked);
        EditTriggerCommand = new RelayCommand(_ => editTrigger(Model), _ => !IsPlanLocked);
        EditFunctionCommand = new RelayCommand(_ => editFunction(Model), _ => !IsPlanLocked);
        EditAlertCommand = new RelayCommand(_ => editAlert(Model), _ => !IsPlanLocked);
        EditOverlayEventCommand = new RelayCommand(_ => editOverlayEvent(Model), _ => !IsPlanLocked);
        EditAudioCommand = new RelayCommand(_ => editAudio(Model), _ => !IsPlanLocked);
        // The owner's move callback gets -1 for up and 1 for down. Both also depend on the
        // position flags that RefreshPosition updates.
        MoveUpCommand = new AsyncRelayCommand(_ => move(Model, -1), _ => _canMoveUp && !IsPlanLocked);
        MoveDownCommand = new AsyncRelayCommand(_ => move(Model, 1), _ => _canMoveDown && !IsPlanLocked);
        DuplicateCommand = new RelayCommand(_ => duplicate(Model), _ => !IsPlanLocked);
        // This command has no can-execute check, so delete stays available on plan-locked rows.
        DeleteCommand = new RelayCommand(_ => delete(Model));
    }

    public void ReplaceModel(PresetEventState model)
    {
        // This compares references only, so changes made in place to the same instance raise
        // nothing here.
        if (ReferenceEquals(Model, model)) return;
        Model = model;
        // This list must name every property derived from Model, or bindings to a missing one keep
        // showing the old model's value.
        foreach (var property in new[] { nameof(Model), nameof(Enabled), nameof(TriggerName), nameof(TriggerTitle), nameof(GiftCoinValue), nameof(FunctionRepetition), nameof(TriggerSummary), nameof(FunctionName), nameof(AudioName), nameof(HasAlert), nameof(IsVideoAlert), nameof(AlertPreviewSource), nameof(AlertSummary), nameof(OverlayEventSummary), nameof(HasOverlayActions), nameof(OverlayActionRows), nameof(TriggerIconSource), nameof(FunctionImageSource), nameof(GiftImageSource), nameof(IsGiftTrigger) }) Raise(property);
    }
    public void RefreshPosition(bool planLocked, string requiredPlan, bool canMoveUp, bool canMoveDown)
    {
        // When nothing has changed, it returns without raising anything, so repeated refreshes of
        // the whole list are cheap.
        if (IsPlanLocked == planLocked && RequiredPlan == requiredPlan && _canMoveUp == canMoveUp && _canMoveDown == canMoveDown) return;
        IsPlanLocked = planLocked;
        RequiredPlan = requiredPlan;
        _canMoveUp = canMoveUp;
        _canMoveDown = canMoveDown;
        Raise(nameof(IsPlanLocked));
        Raise(nameof(RequiredPlan));
        Raise(nameof(RequiredPlanAccent));
        // DeleteCommand is left out because it has no can-execute check that could change.
        foreach (var command in new[] { TestCommand, EditTriggerCommand, EditFunctionCommand, EditAudioCommand, EditAlertCommand, EditOverlayEventCommand, MoveUpCommand, MoveDownCommand, DuplicateCommand })
        {
            (command as RelayCommand)?.NotifyCanExecuteChanged();
            (command as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// Any unrecognised operation, including "Add", shows as "+". Subtract uses the Unicode minus
    /// sign, not a hyphen.
    /// </summary>
    private static string OperationSymbol(string operation) => operation switch { "Subtract" => "−", "Multiply" => "×", "Divide" => "÷", _ => "+" };
    /// <summary>
    /// Any unrecognised animation name maps to the fade-zoom label key.
    /// </summary>
    private static string AnimationLabelKey(string animation) => animation switch { "Slide Up" => "AnimationSlideUp", "Slide Left" => "AnimationSlideLeft", "Pop" => "AnimationPop", "Bounce" => "AnimationBounce", "None" => "AnimationNone", _ => "AnimationFadeZoom" };
}
/// <summary>A speech voice: its voice name plus a display name, language
/// and whether it is available.</summary>
public sealed record SpeechVoiceOption(string Value, string DisplayName, string Culture, bool IsAvailable);
public sealed record SpeechLanguageOption(string Code, string DisplayName);
/// <summary>
/// A Mode of "AUTO" marks the automatic choice, and any other Mode is treated as an explicit
/// region.
/// </summary>
public sealed record GiftRegionOption(string Mode, string CountryCode, string DisplayName)
{ public bool IsAutomatic => Mode == "AUTO"; }
