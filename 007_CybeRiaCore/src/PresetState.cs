/*
 * Models presets of stream event rules. A PresetState holds overlay appearance options and a list
 * of PresetEventState entries, and each entry bundles a trigger, function, audio, alert and
 * overlay actions. CopyForPersistence keeps every Id and copies the nested members so they can be
 * saved. Clone builds a duplicate with fresh Ids that can be edited on its own.
 */
namespace CybeRia.Core;

public sealed class PresetState
{
    /// <summary>
    /// Each new instance gets a fresh GUID in N format, which is 32 hex digits with no hyphens, so
    /// an instance built through the constructor never shares an Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New preset";
    public string Description { get; set; } = "Minecraft interaction preset";
    public string Game { get; set; } = "Minecraft";
    public string IconPath { get; set; } = string.Empty;
    /// <summary>
    /// Read at construction, giving that day's date at midnight.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Today;
    public int OverlayLayout { get; set; } = 1;
    public int OverlayColumns { get; set; } = 8;
    public int OverlayEventsPerPage { get; set; } = 5;
    public int OverlayPageSeconds { get; set; } = 3;
    public string? AnalyticsSource { get; set; }
    public string OverlayPageAnimation { get; set; } = "Fade Zoom";
    public string OverlayFilter { get; set; } = "None";
    public string OverlayBackgroundMode { get; set; } = "Color";
    public string OverlayBackgroundImagePath { get; set; } = string.Empty;
    public string OverlayBackgroundColor { get; set; } = "Transparent";
    public string OverlayCardColor { get; set; } = "#111923";
    public string OverlayTextColor { get; set; } = "#008B8B";
    public bool OverlayShowChatValue { get; set; } = true;
    public bool OverlayMultiPageEnabled { get; set; } = false;
    public bool OverlayShowLikesRequired { get; set; } = true;
    public bool OverlayShowAllLikesRequired { get; set; } = true;
    public string OverlayFontFamily { get; set; } = "Default";
    public string OverlayCardBorderColor { get; set; } = "Default";
    public int? OverlayCardMargin { get; set; }
    public bool OverlayShowRepetition { get; set; } = true;
    public string OverlayCardAnimation { get; set; } = "None";
    public int OverlayAnimationRepeatSeconds { get; set; } = 0;
    public bool OverlayShowFunctionName { get; set; } = true;
    public bool OverlayShowFunctionImage { get; set; } = true;
    public List<PresetEventState> Events { get; set; } = [];

    /// <summary>
    /// Id, CreatedAt and AnalyticsSource are kept. Only Events is rebuilt, with each entry copied
    /// through its own CopyForPersistence, so the saved list shares no event objects with the live
    /// one.
    /// </summary>
    public PresetState CopyForPersistence()
    {
        var copy = (PresetState)MemberwiseClone();
        copy.Events = Events.Select(item => item.CopyForPersistence()).ToList();
        return copy;
    }

    public PresetState Clone()
    {
        // Id and CreatedAt come from the initializers, so the duplicate is a new preset dated
        // today. The name gains a suffix, so TNT WORLD becomes TNT WORLD Copy. AnalyticsSource is
        // not listed here, so it stays null.
        var clone = new PresetState
        {
            Name = Name + " Copy",
            Description = Description,
            Game = Game,
            IconPath = IconPath,
            OverlayLayout = OverlayLayout,
            OverlayColumns = OverlayColumns,
            OverlayMultiPageEnabled = OverlayMultiPageEnabled,
            OverlayEventsPerPage = OverlayEventsPerPage,
            OverlayPageSeconds = OverlayPageSeconds,
            OverlayPageAnimation = OverlayPageAnimation,
            OverlayFilter = OverlayFilter,
            OverlayBackgroundMode = OverlayBackgroundMode,
            OverlayBackgroundImagePath = OverlayBackgroundImagePath,
            OverlayBackgroundColor = OverlayBackgroundColor,
            OverlayCardColor = OverlayCardColor,
            OverlayTextColor = OverlayTextColor,
            OverlayShowChatValue = OverlayShowChatValue,
            OverlayShowLikesRequired = OverlayShowLikesRequired,
            OverlayShowAllLikesRequired = OverlayShowAllLikesRequired,
            OverlayFontFamily = OverlayFontFamily,
            OverlayCardBorderColor = OverlayCardBorderColor,
            OverlayCardMargin = OverlayCardMargin,
            OverlayShowRepetition = OverlayShowRepetition,
            OverlayCardAnimation = OverlayCardAnimation,
            OverlayAnimationRepeatSeconds = OverlayAnimationRepeatSeconds,
            OverlayShowFunctionName = OverlayShowFunctionName,
            OverlayShowFunctionImage = OverlayShowFunctionImage
        };
        // Events starts as the empty list from its initializer, so this appends one cloned entry
        // for each source event.
        clone.Events.AddRange(Events.Select(item => item.Clone()));
        return clone;
    }

    public static PresetState CreateDefault()
    {
        var preset = new PresetState { Name = "TNT WORLD" };
        preset.Events.Add(PresetEventState.Create("Chat", "", "Skeleton", "roblox-death-sound.mp3"));
        preset.Events.Add(PresetEventState.Create("LikesByPerson", "20", "Pillager", "mamboman-bo-shi.mp3"));
        preset.Events.Add(PresetEventState.Create("Follow", "", "Vindicator", "AAAAA Garw gura.mp3"));
        // Create sets only Type and Value on the trigger, so the gift name and coin count are
        // filled in afterwards.
        var gift = PresetEventState.Create("Gift", "", "Fire", "tuco-get-out.mp3");
        gift.Trigger.GiftName = "Rose";
        gift.Trigger.GiftCoins = 1;
        preset.Events.Add(gift);
        return preset;
    }

    /// <summary>
    /// Returns Name, so anything that displays the preset through its default string conversion
    /// shows its name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class PresetEventState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Enabled { get; set; } = true;
    public TriggerConfiguration Trigger { get; set; } = new();
    public FunctionConfiguration Function { get; set; } = new();
    public AudioConfiguration Audio { get; set; } = new();
    public AlertConfiguration Alert { get; set; } = new();
    public List<OverlayEventAction> OverlayActions { get; set; } = [];

    /// <summary>
    /// Keeps Id and Enabled, while the copy gets its own trigger, function, audio, alert and
    /// overlay action objects.
    /// </summary>
    public PresetEventState CopyForPersistence()
    {
        var copy = (PresetEventState)MemberwiseClone();
        copy.Trigger = Trigger.Clone();
        copy.Function = Function.Clone();
        copy.Audio = Audio.Clone();
        copy.Alert = Alert.Clone();
        copy.OverlayActions = OverlayActions.Select(item => item.Clone()).ToList();
        return copy;
    }

    /// <summary>
    /// Id is left to its initializer, so the duplicate gets a new GUID. The nested configurations
    /// and each overlay action are cloned instead of being shared.
    /// </summary>
    public PresetEventState Clone() => new()
    {
        Enabled = Enabled,
        Trigger = Trigger.Clone(),
        Function = Function.Clone(),
        Audio = Audio.Clone(),
        Alert = Alert.Clone(),
        OverlayActions = OverlayActions.Select(item => item.Clone()).ToList()
    };

    /// <summary>
    /// Every call gets the same one-line summon command, with the {playername} placeholder left in
    /// the text. Only the trigger type, value, function name and audio file vary.
    /// </summary>
    public static PresetEventState Create(string trigger, string value, string functionName, string audio) => new()
    {
        Trigger = new TriggerConfiguration { Type = trigger, Value = value },
        Function = new FunctionConfiguration { Name = functionName, Commands = ["execute at {playername} run summon skeleton ~1 ~ ~1"] },
        Audio = new AudioConfiguration { FileName = audio }
    };
}

public sealed class TriggerConfiguration
{
    public string Type { get; set; } = "Gift";
    public string Audience { get; set; } = "Anyone";
    public string AudienceValue { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string SecondaryValue { get; set; } = string.Empty;
    public string GiftName { get; set; } = string.Empty;
    public string GiftImageUrl { get; set; } = string.Empty;
    public int CooldownSeconds { get; set; }
    public bool OptionEnabled { get; set; }
    public bool SecondaryOptionEnabled { get; set; }
    public int GiftCoins { get; set; }
    public int? GiftId { get; set; }

    /// <summary>
    /// A shallow MemberwiseClone is a full copy here, because every member is a string, int, bool
    /// or nullable int, and none of these can be changed through a shared reference.
    /// </summary>
    public TriggerConfiguration Clone() => (TriggerConfiguration)MemberwiseClone();
}
