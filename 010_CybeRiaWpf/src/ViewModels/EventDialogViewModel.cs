/*
 * Backs a dialog that edits one preset event's trigger on a private copy of the source, so nothing
 * reaches the caller until a save passes validation. The constructor canonicalises the stored
 * trigger type and fills blank fields. It also builds the option lists and wires an embedded gift
 * picker whose confirmed choice saves at once. Choosing a trigger type resets the trigger's
 * values, applies that type's defaults and raises change notifications for every type-dependent
 * property. Save runs ValidateTrigger, drops gift fields for non-gift triggers, then passes the
 * edited copy to the callback exactly once and closes.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Input;
using CybeRia.Core;

namespace CybeRia.Wpf.ViewModels;

public sealed class EventDialogViewModel : DialogViewModel
{
    private readonly Action<PresetEventState> _saved;
    private readonly PresetEventState _editing;
    private string _status = string.Empty;
    private bool _savedOnce;

    /// <summary>
    /// When source is null a fresh PresetEventState is edited instead. The Id is then carried onto
    /// the copy explicitly so the saved result keeps the source's identity.
    /// </summary>
    public EventDialogViewModel(Services.AppRuntime runtime, PresetEventState? source, Action<PresetEventState> saved)
        : base(runtime.Localization)
    {
        _saved = saved;
        _editing = source?.Clone() ?? new PresetEventState();
        if (source is not null)
            _editing.Id = source.Id;
        // Stored types are normalised first, so that every later string comparison against "Gift",
        // "Chat" and so on sees one spelling.
        Trigger.Type = CanonicalTriggerType(Trigger.Type);
        if (string.IsNullOrWhiteSpace(Trigger.Audience))
            Trigger.Audience = "Anyone";

        Comparisons =
        [
            new LocalizedOption("Equals", "ComparisonEquals", Localization),
            new LocalizedOption("Contains", "ComparisonContains", Localization),
            new LocalizedOption("Starts with", "ComparisonStartsWith", Localization),
            new LocalizedOption("Ends with", "ComparisonEndsWith", Localization),
            new LocalizedOption("Regex", "ComparisonRegex", Localization)
        ];
        AudienceOptions =
        [
            new LocalizedOption("Anyone", "AudienceAnyone", Localization),
            new LocalizedOption("Follower", "AudienceFollower", Localization),
            new LocalizedOption("Super Fan", "AudienceSuperFan", Localization),
            new LocalizedOption("Top donator", "AudienceTopDonator", Localization),
            new LocalizedOption("Specific username", "AudienceSpecificUsername", Localization)
        ];
        ThresholdBehaviors =
        [
            new LocalizedOption("Repeat every threshold", "ThresholdRepeat", Localization),
            new LocalizedOption("Fire once", "ThresholdFireOnce", Localization)
        ];
        BurstOptions =
        [
            new LocalizedOption("Queue up to 20", "BurstQueue", Localization),
            new LocalizedOption("Drop while busy", "BurstDrop", Localization)
        ];
        // GiftCoinRange and Custom have no tile here, so they can only come from stored data
        // through CanonicalTriggerType. The tile command cannot select them.
        TriggerOptions =
        [
            new TriggerOptionViewModel("Gift", "Gift", "gifticon.png", Localization),
            new TriggerOptionViewModel("LikesByPerson", "LikesByPerson", "likeicon.png", Localization),
            new TriggerOptionViewModel("AllLikes", "AllLikes", "alllikeicon.png", Localization),
            new TriggerOptionViewModel("Follow", "Follow", "followicon.png", Localization),
            new TriggerOptionViewModel("ViewerJoin", "ViewerJoin", "viewjoinicon.png", Localization),
            new TriggerOptionViewModel("Chat", "Chat", "chaticon.png", Localization),
            new TriggerOptionViewModel("Share", "Share", "shareicon.png", Localization),
            new TriggerOptionViewModel("SuperFan", "SuperFan", "supperfanicon.png", Localization)
        ];
        GiftCatalogItem? initialGift = string.IsNullOrWhiteSpace(Trigger.GiftName)
            ? null
            : new GiftCatalogItem
            {
                Name = Trigger.GiftName,
                Coins = Trigger.GiftCoins,
                Id = Trigger.GiftId,
                ImageUrl = Trigger.GiftImageUrl
            };
        // A confirmed gift is applied and saved immediately, while a mere selection change only
        // updates the trigger fields. The catalogue loads at open only when the trigger is already
        // a gift.
        GiftPicker = new GiftPickerDialogViewModel(
            runtime,
            source?.Id ?? string.Empty,
            initialGift,
            gift =>
            {
                ApplyGift(gift);
                Save();
            },
            selectionChanged: ApplyGift,
            autoLoad: Trigger.Type == "Gift");
        SelectTriggerCommand = new RelayCommand(value =>
        {
            // Plan-locked tiles ignore clicks, so the type cannot change to a locked trigger.
            if (value is TriggerOptionViewModel option && !option.IsPlanLocked)
                SelectedTriggerType = option.Key;
        });
        SaveCommand = new RelayCommand(_ => Save());
        // Title and description are looked up by type-based keys, so they must be re-read when the
        // language changes.
        ObserveLocalization((_, _) =>
        {
            Raise(nameof(TriggerTitle));
            Raise(nameof(TriggerDescription));
        });

        // With reset false, values stored on the event are kept and only blank fields receive the
        // type's defaults.
        ApplyTriggerDefaults(Trigger.Type, reset: false);
        RefreshTriggerState();
        // Lets the gift picker react to the dialog closing, whether or not anything was saved.
        Closed += (_, _) => GiftPicker.NotifyClosed();
    }

    public ObservableCollection<TriggerOptionViewModel> TriggerOptions { get; }
    public IReadOnlyList<LocalizedOption> Comparisons { get; }
    public IReadOnlyList<LocalizedOption> AudienceOptions { get; }
    public IReadOnlyList<LocalizedOption> ThresholdBehaviors { get; }
    public IReadOnlyList<LocalizedOption> BurstOptions { get; }
    public TriggerConfiguration Trigger => _editing.Trigger;
    public GiftPickerDialogViewModel GiftPicker { get; }
    public string SelectedAudience
    {
        get => Trigger.Audience;
        set
        {
            // A blank choice falls back to "Anyone". Leaving "Specific username" wipes the typed
            // username so a stale one is not saved with another audience.
            var normalized = string.IsNullOrWhiteSpace(value) ? "Anyone" : value;
            if (Trigger.Audience == normalized)
                return;
            Trigger.Audience = normalized;
            if (!RequiresAudienceValue)
                Trigger.AudienceValue = string.Empty;
            Raise(nameof(SelectedAudience));
            Raise(nameof(RequiresAudienceValue));
        }
    }
    public bool RequiresAudienceValue => SelectedAudience.Equals("Specific username", StringComparison.OrdinalIgnoreCase);
    public string SelectedTriggerType
    {
        get => Trigger.Type;
        set
        {
            // Re-selecting the current type returns early, so the user's values are not wiped by a
            // redundant click.
            if (string.IsNullOrWhiteSpace(value) || Trigger.Type == value)
                return;
            Trigger.Type = value;
            // Resetting before applying defaults means a switch, for example from AllLikes (Value
            // "100") to Gift, ends with Value "1" rather than a leftover threshold.
            ApplyTriggerDefaults(value, reset: true);
            if (value == "Gift")
                GiftPicker.EnsureLoaded();
            if (value != "Gift")
            {
                ClearGiftSelection();
                GiftPicker.ClearSelection();
            }
            RefreshTriggerState();
        }
    }
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    public string TriggerTitle => Localization[$"{SelectedTriggerType}TriggerTitle"];
    public string TriggerDescription => Localization[$"{SelectedTriggerType}TriggerDescription"];
    /// <summary>
    /// Types without a tile, such as Custom, fall back to the gift icon.
    /// </summary>
    public string SelectedTriggerIcon => TriggerOptions
        .FirstOrDefault(item => item.Key == SelectedTriggerType)?.IconSource
        ?? "/WELVINEX;component/Assets/SystemIcons/gifticon.png";
    public bool IsGift => SelectedTriggerType == "Gift";
    public bool IsGiftCoinRange => SelectedTriggerType == "GiftCoinRange";
    public bool IsChat => SelectedTriggerType == "Chat";
    public bool IsLikesByPerson => SelectedTriggerType == "LikesByPerson";
    public bool IsAllLikes => SelectedTriggerType == "AllLikes";
    public bool IsFollow => SelectedTriggerType == "Follow";
    public bool IsShare => SelectedTriggerType == "Share";
    public bool IsViewerJoin => SelectedTriggerType == "ViewerJoin";
    public bool IsSuperFan => SelectedTriggerType == "SuperFan";
    public bool IsCustom => SelectedTriggerType == "Custom";

    public ICommand SelectTriggerCommand { get; }
    public ICommand SaveCommand { get; }

    private void ApplyGift(GiftCatalogItem gift)
    {
        // Picker callbacks can arrive after the user has switched away from Gift, and they must
        // not refill gift fields on another trigger type.
        if (!IsGift)
            return;
        Trigger.GiftName = gift.Name;
        Trigger.GiftCoins = gift.Coins;
        Trigger.GiftId = gift.Id;
        Trigger.GiftImageUrl = gift.ImageUrl;
    }

    private void ClearGiftSelection()
    {
        Trigger.GiftName = string.Empty;
        Trigger.GiftCoins = 0;
        Trigger.GiftId = null;
        Trigger.GiftImageUrl = string.Empty;
    }

    private void RefreshTriggerState()
    {
        foreach (var option in TriggerOptions)
            option.IsSelected = option.Key == SelectedTriggerType;
        // Every flag and text derived from the type is raised, because one type change affects all
        // of them at once.
        Raise(nameof(Trigger));
        Raise(nameof(SelectedTriggerType));
        Raise(nameof(TriggerTitle));
        Raise(nameof(TriggerDescription));
        Raise(nameof(SelectedTriggerIcon));
        Raise(nameof(SelectedAudience));
        Raise(nameof(RequiresAudienceValue));
        Raise(nameof(IsGift));
        Raise(nameof(IsGiftCoinRange));
        Raise(nameof(IsChat));
        Raise(nameof(IsLikesByPerson));
        Raise(nameof(IsAllLikes));
        Raise(nameof(IsFollow));
        Raise(nameof(IsShare));
        Raise(nameof(IsViewerJoin));
        Raise(nameof(IsSuperFan));
        Raise(nameof(IsCustom));
    }

    private void Save()
    {
        // Guards against a second save, for example a picker confirmation arriving after
        // SaveCommand has already closed the dialog.
        if (_savedOnce)
            return;
        Status = ValidateTrigger();
        // Status holds the translated message, and an empty string means validation passed.
        if (Status.Length > 0)
            return;
        if (!IsGift)
            ClearGiftSelection();
        _savedOnce = true;
        _saved(_editing);
        Close();
    }

    /// <summary>
    /// The SuperFan default switches both options on, because validation rejects a SuperFan trigger
    /// with neither option enabled.
    /// </summary>
    private void ApplyTriggerDefaults(string type, bool reset)
    {
        if (reset)
        {
            Trigger.Value = string.Empty;
            Trigger.SecondaryValue = string.Empty;
            Trigger.CooldownSeconds = 0;
            Trigger.OptionEnabled = false;
            Trigger.SecondaryOptionEnabled = false;
        }

        if (type is "Gift" && string.IsNullOrWhiteSpace(Trigger.Value))
            Trigger.Value = "1";
        if (type is "Chat" && string.IsNullOrWhiteSpace(Trigger.SecondaryValue))
            Trigger.SecondaryValue = "Contains";
        if (type is "LikesByPerson")
        {
            if (string.IsNullOrWhiteSpace(Trigger.Value))
                Trigger.Value = "20";
            if (string.IsNullOrWhiteSpace(Trigger.SecondaryValue))
                Trigger.SecondaryValue = "Repeat every threshold";
        }
        if (type is "AllLikes")
        {
            if (string.IsNullOrWhiteSpace(Trigger.Value))
                Trigger.Value = "100";
            if (string.IsNullOrWhiteSpace(Trigger.SecondaryValue))
                Trigger.SecondaryValue = "Repeat every threshold";
        }
        if (type is "GiftCoinRange")
        {
            if (string.IsNullOrWhiteSpace(Trigger.Value))
                Trigger.Value = "1";
            if (string.IsNullOrWhiteSpace(Trigger.SecondaryValue))
                Trigger.SecondaryValue = "100";
        }
        if (type is "ViewerJoin" && string.IsNullOrWhiteSpace(Trigger.SecondaryValue))
            Trigger.SecondaryValue = "Queue up to 20";
        if (type is "SuperFan" && !Trigger.OptionEnabled && !Trigger.SecondaryOptionEnabled)
        {
            Trigger.OptionEnabled = true;
            Trigger.SecondaryOptionEnabled = true;
        }
    }

    /// <summary>
    /// Returns the first failing rule's localized message, checked in a fixed order: audience
    /// first, then cooldown, then the per-type rules, or empty when all pass.
    /// </summary>
    private string ValidateTrigger()
    {
        if (RequiresAudienceValue && string.IsNullOrWhiteSpace(Trigger.AudienceValue))
            return Localization["TriggerAudienceRequired"];
        if (Trigger.CooldownSeconds < 0)
            return Localization["TriggerCooldownInvalid"];
        if (IsGift)
        {
            if (string.IsNullOrWhiteSpace(Trigger.GiftName))
                return Localization["SelectGiftFirst"];
            if (!PositiveNumber(Trigger.Value, out _))
                return Localization["TriggerPositiveNumber"];
        }
        if (IsLikesByPerson || IsAllLikes)
        {
            if (!PositiveNumber(Trigger.Value, out _))
                return Localization["TriggerPositiveNumber"];
        }
        if (IsGiftCoinRange)
        {
            // Commas are ignored, so Value "1,000" with SecondaryValue "500" parses to 1000 and
            // 500. The range is then rejected because the maximum is below the minimum, while
            // equal bounds pass.
            if (!NonNegativeNumber(Trigger.Value, out var minimum) || !NonNegativeNumber(Trigger.SecondaryValue, out var maximum) || maximum < minimum)
                return Localization["TriggerCoinRangeInvalid"];
        }
        // The pattern is only checked when the comparison mode is Regex. Other modes treat Value
        // as plain text.
        if (IsChat && Trigger.SecondaryValue.Equals("Regex", StringComparison.OrdinalIgnoreCase) && !ValidRegex(Trigger.Value))
            return Localization["TriggerRegexInvalid"];
        if (IsSuperFan && !Trigger.OptionEnabled && !Trigger.SecondaryOptionEnabled)
            return Localization["TriggerSuperFanRequired"];
        if (IsCustom && string.IsNullOrWhiteSpace(Trigger.Value))
            return Localization["TriggerCustomNameRequired"];
        return string.Empty;
    }

    private static bool PositiveNumber(string? text, out int value)
        => int.TryParse((text ?? "").Replace(",", ""), out value) && value > 0;
    private static bool NonNegativeNumber(string? text, out int value)
        => int.TryParse((text ?? "").Replace(",", ""), out value) && value >= 0;
    private static bool ValidRegex(string pattern)
    {
        // An empty pattern counts as valid here, leaving an empty chat match to the other rules.
        if (string.IsNullOrWhiteSpace(pattern))
            return true;
        try
        {
            // Matching an empty input forces the pattern to be parsed, and the 100 ms timeout
            // bounds any evaluation. A parse error or timeout exception marks the pattern invalid.
            _ = Regex.Match(string.Empty, pattern, RegexOptions.None, TimeSpan.FromMilliseconds(100));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string CanonicalTriggerType(string? value)
    {
        // Letters and digits are kept and lowercased before matching, so "Viewer Join" becomes
        // "viewerjoin" and maps to ViewerJoin. "subscribe" maps to SuperFan, and null or unknown
        // text falls back to Gift.
        return new string((value ?? "")
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray()) switch
        {
            "gift" => "Gift",
            "likesbyperson" => "LikesByPerson",
            "alllikes" => "AllLikes",
            "follow" => "Follow",
            "giftcoinrange" => "GiftCoinRange",
            "join" or "viewerjoin" => "ViewerJoin",
            "chat" => "Chat",
            "share" => "Share",
            "superfan" or "subscribe" => "SuperFan",
            "custom" => "Custom",
            _ => "Gift"
        };
    }
}
