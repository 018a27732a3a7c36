/*
 * Backs one overlay widget entry in a settings list. It exposes that widget's stored settings,
 * derived display values such as icon, preview height and plan locks, and commands to copy, open,
 * customize, pick events, adjust the win count and run the gacha. Every edit writes into the
 * OverlayWidgetSettings instance passed in and goes through Changed, which notifies the overlay
 * hub and starts a save without awaiting it. Refresh stores the latest hub snapshot and re-raises
 * the properties that depend on the plan and the active preset. The other two classes back the
 * event picker rows, each with an optional gacha rarity drawn from a fixed list of six colored
 * options.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// Setters mutate the model object given to the constructor, and most skip all work when the new
/// value equals the stored one, so no-op edits trigger no save.
/// </summary>
public sealed class OverlayWidgetItemViewModel : LocalizedViewModel
{
    private readonly AppRuntime _runtime;
    private readonly OverlayWidgetSettings _model;
    private readonly Action<DialogViewModel> _showDialog;
    private readonly Action? _hotkeysChanged;
    /// <summary>
    /// Starts as an empty snapshot so GachaQueueText can be read before the first Refresh call.
    /// </summary>
    private OverlayHubSnapshot _snapshot = new();

    public string Key => _model.Key;
    /// <summary>
    /// Any key not listed in NameKey resolves to the chat-command text, and Description follows the
    /// same mapping.
    /// </summary>
    public string Name { get => Localization[NameKey(Key)]; }
    public string Description { get => Localization[DescriptionKey(Key)]; }
    /// <summary>
    /// Keys not listed fall back to the generic overlay icon; top-gift and top-streak share one
    /// image.
    /// </summary>
    public string IconSource => Key switch
    {
        "likes" => "/WELVINEX;component/Assets/SystemIcons/likeicon.png",
        "follow" => "/WELVINEX;component/Assets/SystemIcons/followicon.png",
        "top-gift" => "/WELVINEX;component/Assets/SystemIcons/tiktok-overlay-default.png",
        "gacha" => "/WELVINEX;component/Assets/SystemIcons/gacha.png",
        "top-streak" => "/WELVINEX;component/Assets/SystemIcons/tiktok-overlay-default.png",
        "win-count" => "/WELVINEX;component/Assets/SystemIcons/win-crown.png",
        "top-donators" => "/WELVINEX;component/Assets/SystemIcons/topdonator.png",
        "top-likes" => "/WELVINEX;component/Assets/SystemIcons/likeicon.png",
        "countdown" => "/WELVINEX;component/Assets/SystemIcons/countdown.png",
        "chat-command" => "/WELVINEX;component/Assets/SystemIcons/chaticon.png",
        "smart-bar" => "/WELVINEX;component/Assets/SystemIcons/alllikeicon.png",
        _ => "/WELVINEX;component/Assets/SystemIcons/overlay.png"
    };
    public string Url => _runtime.LocalAlerts.GetWidgetUri(Key).ToString();
    public string PreviewUrl => _runtime.LocalAlerts.GetWidgetUri(Key, preview: true).ToString();
    public AppRuntime PreviewRuntime => _runtime;
    /// <summary>
    /// Arms are tried in order, so style-specific arms must stay above the plain key arm. For
    /// example, win-count with "Style 2" gives 180 and with any other style gives 512, while gacha
    /// with "Style 3" gives 440. RefreshAppearance re-raises this after customization because the
    /// style may change there.
    /// </summary>
    public double PreviewHeight => Key switch
    {
        "top-gift" or "top-streak" => 220,
        "win-count" when _model.Style is "Style 1" or "Style 2" => 180,
        "win-count" => 512,
        "top-likes" or "top-donators" when _model.Style is "Style 6" or "Style 7" => 190,
        "top-likes" or "top-donators" => 270,
        "gacha" when _model.Style == "Style 2" => 370,
        "gacha" when _model.Style == "Style 3" => 440,
        "gacha" => 190,
        "chat-command" => 155,
        "likes" or "follow" when _model.Style is "Circular Goal" or "Arc Goal" => 260,
        "likes" or "follow" => 118,
        "smart-bar" => 78,
        _ => 150
    };
    public string Title { get => _model.Title; set { if (_model.Title == value) return; _model.Title = value; Changed(); } }
    /// <summary>
    /// Clamped to 1..1,000,000,000, so entering 0 stores 1.
    /// </summary>
    public int Goal { get => _model.Goal; set { var safe = Math.Clamp(value, 1, 1000000000); if (_model.Goal == safe) return; _model.Goal = safe; Changed(); } }
    public int Limit
    {
        // The getter clamps too, so an out-of-range stored value is still shown within the
        // widget's allowed range.
        get => OverlayWidgetStyles.ClampEntryLimit(Key, _model.Limit);
        set
        {
            var safe = OverlayWidgetStyles.ClampEntryLimit(Key, value);
            // When the clamped input equals the stored value, Limit is still raised so a bound
            // control showing the rejected raw input snaps back to the valid value.
            if (_model.Limit == safe)
            {
                Raise(nameof(Limit));
                return;
            }

            _model.Limit = safe;
            Raise(nameof(Limit));
            Changed();
            // Re-applies the current snapshot so the dependent state and command availability are
            // raised again after the limit changes.
            Refresh(_snapshot);
        }
    }
    /// <summary>
    /// Seconds are rounded up to whole minutes with a floor of 1, so 90 s reads as 2 and 0 s reads
    /// as 1. The setter clamps to 1..1440 minutes and stores seconds, so 5 becomes 300.
    /// </summary>
    public int DurationMinutes { get => Math.Max(1, (int)Math.Ceiling(_model.DurationSeconds / 60d)); set { var safe = Math.Clamp(value, 1, 1440); if (_model.DurationSeconds == safe * 60) return; _model.DurationSeconds = safe * 60; Changed(); } }
    public int WaitSeconds { get => _model.WaitSeconds; set { var safe = Math.Clamp(value, 1, 60); if (_model.WaitSeconds == safe) return; _model.WaitSeconds = safe; Changed(); } }
    /// <summary>
    /// Range(3, 8) yields 3 through 10. A current WaitSeconds outside that span is appended so the
    /// selection still appears: with 15 the list is 3..10 and 15, and with 1 it is 1 followed by
    /// 3..10.
    /// </summary>
    public IReadOnlyList<int> AnimationDurationOptions => Enumerable.Range(3, 8)
        .Concat(WaitSeconds is < 3 or > 10 ? [WaitSeconds] : Array.Empty<int>())
        .Distinct()
        .Order()
        .ToArray();
    /// <summary>
    /// After saving, the optional callback lets the owner react to the new hotkey binding; the
    /// decrease setter below does the same.
    /// </summary>
    public string IncreaseHotkey { get => _model.IncreaseHotkey; set { if (_model.IncreaseHotkey == value) return; _model.IncreaseHotkey = value; Changed(); _hotkeysChanged?.Invoke(); } }
    public string DecreaseHotkey { get => _model.DecreaseHotkey; set { if (_model.DecreaseHotkey == value) return; _model.DecreaseHotkey = value; Changed(); _hotkeysChanged?.Invoke(); } }
    public IReadOnlyList<string> HotkeyOptions { get; } =
    [
        "Ctrl+Up",
        "Ctrl+Down",
        "Ctrl+PageUp",
        "Ctrl+PageDown",
        "Alt+Up",
        "Alt+Down",
        "Shift+Up",
        "Shift+Down"
    ];
    public bool IsLikes => Key == "likes";
    public bool IsFollow => Key == "follow";
    public bool IsGoal => IsLikes || IsFollow;
    public bool IsTopGift => Key == "top-gift";
    public bool IsTopStreak => Key == "top-streak";
    public bool IsGiftSpotlight => IsTopGift || IsTopStreak;
    public bool IsCountdown => Key == "countdown";
    public bool IsWinCount => Key == "win-count";
    public bool IsSmartBar => Key == "smart-bar";
    public bool IsGacha => Key == "gacha";
    /// <summary>
    /// Fills the localized template with the queue length from the last snapshot. Refresh raises it
    /// whenever a new snapshot arrives.
    /// </summary>
    public string GachaQueueText => string.Format(Localization["GachaQueued"], _snapshot.GachaQueueLength);
    public bool IsLeaderboard => Key is "top-donators" or "top-likes";
    public bool IsChatCommand => Key == "chat-command";
    /// <summary>
    /// Only four keys are gated by the current plan; every other widget is always usable. Several
    /// commands use this as their can-execute check.
    /// </summary>
    public bool CanUseFeature => Key switch
    {
        "likes" => _runtime.CurrentPlan.CanUseLikesGoalOverlay,
        "follow" => _runtime.CurrentPlan.CanUseFollowGoalOverlay,
        "gacha" => _runtime.CurrentPlan.CanUseGachaOverlay,
        "chat-command" => _runtime.CurrentPlan.CanUseChatCommentOverlay,
        _ => true
    };
    public bool IsFeatureLocked => !CanUseFeature;
    /// <summary>
    /// Customizing needs both the plan's customize capability and access to the widget itself.
    /// </summary>
    public bool CanCustomize => _runtime.CurrentPlan.CanCustomizeOverlay && CanUseFeature;
    public bool IsCustomizeLocked => !CanCustomize;
    /// <summary>
    /// Returns the lowest plan code granting the matching capability, and the free plan code for
    /// ungated widgets.
    /// </summary>
    public string FeatureRequiredPlan => IsGacha
        ? PlanPolicy.RequiredForCapability(p => p.CanUseGachaOverlay)
        : IsChatCommand
            ? PlanPolicy.RequiredForCapability(p => p.CanUseChatCommentOverlay)
            : IsLikes
                ? PlanPolicy.RequiredForCapability(p => p.CanUseLikesGoalOverlay)
                : IsFollow
                    ? PlanPolicy.RequiredForCapability(p => p.CanUseFollowGoalOverlay)
                    : PlanPolicy.Free.Code;
    public string FeatureRequiredPlanAccent => PlanPolicy.ForCode(FeatureRequiredPlan).Accent;
    public string CustomizeRequiredPlan => PlanPolicy.RequiredForCapability(p => p.CanCustomizeOverlay);
    public string CustomizeRequiredPlanAccent => PlanPolicy.ForCode(CustomizeRequiredPlan).Accent;
    /// <summary>
    /// Looks the stored id up in the active preset on each read. If the id is not found there, for
    /// instance after switching presets, the localized "select event" prompt is shown instead.
    /// </summary>
    public string SelectedEventName => FindEvent(_model.SelectedEventId)?.Function.Name ?? Localization["SelectEvent"];
    public bool HasSelectedEvent => FindEvent(_model.SelectedEventId) is not null;
    /// <summary>
    /// Falls back to the built-in block image when the event is missing or has no image path.
    /// </summary>
    public string SelectedEventImageSource =>
        string.IsNullOrEmpty(FindEvent(_model.SelectedEventId)?.Function.ImagePath)
            ? "/WELVINEX;component/Assets/SystemIcons/dirt-block.png"
            : FindEvent(_model.SelectedEventId)!.Function.ImagePath;
    public string SelectedEventsSummary
    {
        get
        {
            // Ids of the active preset's events, compared without regard to case.
            var ids = _runtime.State.EnsureActivePreset().Events.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only stored gacha selections that still exist in the active preset are counted. If
            // three are stored and one event was deleted, the summary reads 2, and zero shows the
            // "all preset events" label.
            var count = _model.GachaEventsForPreset(_runtime.State.EnsureActivePreset().Id).Count(item => ids.Contains(item.EventId));
            return count > 0 ? string.Format(Localization["SelectedEventsCount"], count) : Localization["AllPresetEvents"];
        }
    }

    public ICommand CopyCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand CustomizeCommand { get; }
    public ICommand SelectEventCommand { get; }
    public ICommand UnselectEventCommand { get; }
    public ICommand SelectGachaEventsCommand { get; }
    public ICommand IncrementWinCommand { get; }
    public ICommand DecrementWinCommand { get; }
    public ICommand ResetWinCommand { get; }
    public ICommand GachaCommand { get; }

    public OverlayWidgetItemViewModel(
        AppRuntime runtime,
        OverlayWidgetSettings model,
        Action<DialogViewModel> showDialog,
        Action? hotkeysChanged = null)
        : base(runtime.Localization)
    {
        _runtime = runtime;
        _model = model;
        _showDialog = showDialog;
        _hotkeysChanged = hotkeysChanged;

        CopyCommand = new RelayCommand(_ =>
        {
            // Copying only happens when the local alert server reports it could start, since the
            // URL points at that server.
            if (!_runtime.LocalAlerts.TryStart())
                return;

            Clipboard.SetText(Url);
            _runtime.Analytics.Track($"overlay:{Key}");
        }, _ => CanUseFeature);
        OpenCommand = new RelayCommand(_ =>
        {
            // UseShellExecute is needed so the URL is opened by the system's default handler
            // rather than run as an executable.
            if (Url.Length == 0)
                return;

            Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
        }, _ => CanUseFeature);
        CustomizeCommand = new RelayCommand(_ =>
        {
            _runtime.Analytics.Track($"overlay:{Key}");
            // RefreshAppearance is passed as the dialog's callback so title, preview height and
            // saving follow its edits.
            _showDialog(new OverlayCustomizeDialogViewModel(_runtime, _model, RefreshAppearance));
        }, _ => CanCustomize);
        SelectEventCommand = new RelayCommand(_ => _showDialog(new OverlayEventPickerDialogViewModel(
            _runtime,
            false,
            new[] { _model.SelectedEventId },
            selected =>
            {
                // Keeps only the first picked id, and an empty selection clears the stored event.
                _model.SelectedEventId = selected.FirstOrDefault() ?? string.Empty;
                Changed();
                RefreshSelectedEvent();
            })));
        UnselectEventCommand = new RelayCommand(_ =>
        {
            _model.SelectedEventId = string.Empty;
            Changed();
            RefreshSelectedEvent();
        });
        // Gacha selections are stored per preset id, so each preset keeps its own list; the picker
        // starts from the active preset's current list.
        SelectGachaEventsCommand = new RelayCommand(_ => _showDialog(new OverlayEventPickerDialogViewModel(
            _runtime,
            _model.GachaEventsForPreset(_runtime.State.EnsureActivePreset().Id),
            selected =>
            {
                _model.SetGachaEventsForPreset(_runtime.State.EnsureActivePreset().Id, selected);
                Changed();
                Raise(nameof(SelectedEventsSummary));
            })), _ => CanUseFeature);
        // The win commands change the count through the hub and save directly, without Changed, so
        // no configuration-changed notice is sent; they have no can-execute check.
        IncrementWinCommand = new RelayCommand(_ => { _runtime.OverlayHub.ChangeWinCount(1); _ = _runtime.SaveAsync(); });
        DecrementWinCommand = new RelayCommand(_ => { _runtime.OverlayHub.ChangeWinCount(-1); _ = _runtime.SaveAsync(); });
        ResetWinCommand = new RelayCommand(_ => { _runtime.OverlayHub.ResetWinCount(); _ = _runtime.SaveAsync(); });
        // The task is discarded, which is why RunGachaAsync catches its own exceptions.
        GachaCommand = new RelayCommand(_ => _ = RunGachaAsync(), _ => CanUseFeature);
        // On a language change, the texts built from localized strings are raised again.
        ObserveLocalization((_, _) =>
        {
            Raise(nameof(Name));
            Raise(nameof(Description));
            Raise(nameof(SelectedEventName));
            Raise(nameof(SelectedEventsSummary));
        });
    }

    public void Refresh(OverlayHubSnapshot snapshot)
    {
        _snapshot = snapshot;
        Raise(nameof(GachaQueueText));
        // The array is typed as ICommand, and OfType keeps the RelayCommand instances. These five
        // commands have plan-based can-execute checks, so a plan change picked up here enables or
        // disables them.
        foreach (RelayCommand command in new[]
        {
            CopyCommand,
            OpenCommand,
            CustomizeCommand,
            SelectGachaEventsCommand,
            GachaCommand
        }.OfType<RelayCommand>())
        {
            command.NotifyCanExecuteChanged();
        }
        Raise(nameof(CanUseFeature));
        Raise(nameof(IsFeatureLocked));
        Raise(nameof(CanCustomize));
        Raise(nameof(IsCustomizeLocked));
        Raise(nameof(FeatureRequiredPlan));
        Raise(nameof(FeatureRequiredPlanAccent));
        Raise(nameof(SelectedEventsSummary));
        RefreshSelectedEvent();
    }

    /// <summary>
    /// Returns null when no event in the active preset matches, ignoring case.
    /// </summary>
    private PresetEventState? FindEvent(string id) =>
        _runtime.State.EnsureActivePreset().Events.FirstOrDefault(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The hub is notified before the save begins, and the save runs without being awaited.
    /// </summary>
    private void Changed()
    {
        _runtime.OverlayHub.NotifyConfigurationChanged();
        _ = _runtime.SaveAsync();
    }

    /// <summary>
    /// Runs one gacha pull through the hub. Cancellation is ignored silently, and any other failure
    /// is written to the trace with its message only.
    /// </summary>
    private async Task RunGachaAsync()
    {
        try
        {
            await _runtime.OverlayHub.RunGachaAsync(null, default, 1, null);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Trace.WriteLine($"Gacha: {exception.Message}");
        }
    }

    private static string NameKey(string key) => key switch
    {
        "likes" => "OverlayLikes",
        "follow" => "OverlayFollow",
        "top-gift" => "OverlayTopGift",
        "top-streak" => "OverlayTopStreak",
        "countdown" => "OverlayCountdown",
        "win-count" => "OverlayWinCount",
        "smart-bar" => "OverlaySmartBar",
        "gacha" => "OverlayGacha",
        "top-donators" => "OverlayTopDonators",
        "top-likes" => "OverlayTopLikes",
        _ => "OverlayChatCommand"
    };
    /// <summary>
    /// For example, "OverlayLikes" becomes "OverlayLikesDescription".
    /// </summary>
    private static string DescriptionKey(string key) => NameKey(key) + "Description";
    private void RefreshSelectedEvent()
    {
        Raise(nameof(SelectedEventName));
        Raise(nameof(HasSelectedEvent));
        Raise(nameof(SelectedEventImageSource));
    }

    /// <summary>
    /// The customize dialog edits the model directly, so the title and preview height are raised
    /// here before the change is announced and saved.
    /// </summary>
    private void RefreshAppearance()
    {
        Raise(nameof(Title));
        Raise(nameof(PreviewHeight));
        Changed();
    }
}

/// <summary>
/// One selectable row in the event picker, wrapping a preset event together with its checked state
/// and, in gacha mode, a rarity.
/// </summary>
public sealed class OverlayEventChoiceViewModel : ObservableObject
{
    private bool _isSelected;
    private GachaRarityOption _selectedRarity;
    private readonly IReadOnlyList<GachaRarityOption> _rarityOptions;

    public OverlayEventChoiceViewModel(
        PresetEventState model,
        bool selected,
        LocalizationManager localization,
        bool gachaMode = false,
        string? rarity = null)
    {
        Model = model;
        _isSelected = selected;
        IsGachaMode = gachaMode;
        // Each row builds its own option list, and the stored rarity string is matched against it
        // by normalized key.
        _rarityOptions = GachaRarityOption.CreateAll(localization);
        _selectedRarity = GachaRarityOption.Find(_rarityOptions, rarity);
    }

    public PresetEventState Model { get; }
    public string Name => Model.Function.Name;
    /// <summary>
    /// Shows the gift name when the trigger has one, otherwise the trigger type.
    /// </summary>
    public string Trigger => string.IsNullOrWhiteSpace(Model.Trigger.GiftName) ? Model.Trigger.Type : Model.Trigger.GiftName;
    public string ImageSource => string.IsNullOrWhiteSpace(Model.Function.ImagePath)
        ? "pack://application:,,,/WELVINEX;component/Assets/SystemIcons/dirt-block.png"
        : Model.Function.ImagePath;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public bool IsGachaMode { get; }
    public IReadOnlyList<GachaRarityOption> RarityOptions => _rarityOptions;
    public GachaRarityOption SelectedRarity
    {
        get => _selectedRarity;
        set
        {
            // Set returns false when the value is unchanged, so the three color properties are
            // raised only on a real change.
            if (!Set(ref _selectedRarity, value)) return;
            Raise(nameof(RarityBackground));
            Raise(nameof(RarityBorder));
            Raise(nameof(RarityText));
        }
    }
    /// <summary>
    /// Outside gacha mode the row uses fixed neutral colors whatever rarity is selected.
    /// </summary>
    public string RarityBackground => IsGachaMode ? SelectedRarity.Background : "#151D27";
    public string RarityBorder => IsGachaMode ? SelectedRarity.Border : "#293950";
    public string RarityText => IsGachaMode ? SelectedRarity.Text : "#FFFFFF";
}

/// <summary>
/// A fixed rarity choice holding its display colors and a percentage label, with the text label
/// localized.
/// </summary>
public sealed class GachaRarityOption : LocalizedViewModel
{
    private GachaRarityOption(string key, string labelKey, string percentage, string background, string border, string text, LocalizationManager localization)
        : base(localization)
    {
        Key = key;
        LabelKey = labelKey;
        Percentage = percentage;
        Background = background;
        Border = border;
        Text = text;
    }

    public string Key { get; }
    public string LabelKey { get; }
    public string Percentage { get; }
    public string Background { get; }
    public string Border { get; }
    public string Text { get; }
    /// <summary>
    /// Combines the localized name and the percentage, for example "White · 50%" in the current
    /// language.
    /// </summary>
    public string Label => $"{Localization[LabelKey]} · {Percentage}";

    /// <summary>
    /// Six options from most common to rarest. The percentages are display strings only and are not
    /// used in any calculation here.
    /// </summary>
    public static IReadOnlyList<GachaRarityOption> CreateAll(LocalizationManager localization) =>
    [
        new("White", "RarityWhite", "50%", "#FFFFFF", "#AAB8C8", "#10151C", localization),
        new("Green", "RarityGreen", "25%", "#D9FFE8", "#00C968", "#07361D", localization),
        new("Blue", "RarityBlue", "15%", "#D9EDFF", "#168CFF", "#06284F", localization),
        new("Purple", "RarityPurple", "5%", "#EDDDFF", "#9B45F5", "#2D0B52", localization),
        new("Yellow", "RarityYellow", "1%", "#FFF3A6", "#F0B900", "#3D2C00", localization),
        new("Red", "RarityRed", "0.1%", "#FFDDE3", "#FF3655", "#5B0614", localization)
    ];

    /// <summary>
    /// First throws if no option's Key equals the normalized value, so GachaRarity.Normalize must
    /// return one of the six keys, including for null.
    /// </summary>
    public static GachaRarityOption Find(IReadOnlyList<GachaRarityOption> options, string? rarity) =>
        options.First(item => item.Key == GachaRarity.Normalize(rarity));
}
