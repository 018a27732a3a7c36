/*
 * Holds the whole persisted application state, including the overlay widget and gacha settings it
 * contains. AppState owns the settings, presets, audio library and widget list. CopyForPersistence
 * builds a copy whose lists are new and filled from each element's own CopyForPersistence, so the
 * copy stays fixed while the live state keeps changing. EnsureActivePreset and EnsureOverlayWidget
 * repair the live state on demand and add defaults where entries are missing. Gacha events are
 * stored per preset in a dictionary and mirrored into single-preset fields, and GachaRarity turns
 * rarity names into weights for a random pick.
 */
using System.Text.Json.Serialization;

namespace CybeRia.Core;

public sealed class AppState
{
    public int Version { get; set; } = 25;

    public ApplicationSettings Settings { get; set; } = new();

    public List<PresetState> Presets { get; set; } = [];

    public string ActivePresetId { get; set; } = string.Empty;

    public string LastDashboardPresetId { get; set; } = string.Empty;

    public bool LegacyMigrationCompleted { get; set; }
    public int LocalMediaMigrationVersion { get; set; }
    public int GachaSoundDefaultsVersion { get; set; }

    public List<MediaAsset> AudioLibrary { get; set; } = [];

    public List<OverlayWidgetSettings> OverlayWidgets { get; set; } = [];

    /// <summary>
    /// Starts from a shallow MemberwiseClone, which still shares every reference with the live
    /// state, then swaps in new objects for Settings and the three lists. The lists are rebuilt
    /// from per-item copies, so adding or removing entries on the live state afterwards does not
    /// touch the copy; strings and numbers need no copying.
    /// </summary>
    public AppState CopyForPersistence()
    {
        var copy = (AppState)MemberwiseClone();
        copy.Settings = Settings.CopyForPersistence();
        copy.Presets = Presets.Select(preset => preset.CopyForPersistence()).ToList();
        copy.AudioLibrary = AudioLibrary.Select(asset => asset.CopyForPersistence()).ToList();
        copy.OverlayWidgets = OverlayWidgets.Select(widget => widget.CopyForPersistence()).ToList();
        return copy;
    }

    /// <summary>
    /// Never returns null but may change the state. With no presets a default one is added. An
    /// ActivePresetId that matches nothing (compared case-sensitively) falls back to the first
    /// preset and is rewritten to its Id. LastDashboardPresetId is filled only when blank, so an
    /// existing value is kept even if it names a preset that no longer exists.
    /// </summary>
    public PresetState EnsureActivePreset()
    {
        if (Presets.Count == 0)
        {
            Presets.Add(PresetState.CreateDefault());
        }

        var active = Presets.FirstOrDefault(p => p.Id == ActivePresetId) ?? Presets[0];
        ActivePresetId = active.Id;
        if (string.IsNullOrWhiteSpace(LastDashboardPresetId))
        {
            LastDashboardPresetId = active.Id;
        }

        return active;
    }

    public OverlayWidgetSettings EnsureOverlayWidget(string key)
    {
        // Replaces a null list with an empty one so the lookup and the Add below cannot throw.
        OverlayWidgets ??= [];
        // Keys match case-insensitively, so asking for "Likes" returns a stored "likes" widget
        // instead of adding a second one.
        var widget = OverlayWidgets.FirstOrDefault(item =>
            item.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (widget is not null)
        {
            return widget;
        }

        // A missing widget is created with its per-key defaults and kept in the list, so later
        // calls return this same instance.
        widget = OverlayWidgetSettings.CreateDefault(key);
        OverlayWidgets.Add(widget);
        return widget;
    }
}

public sealed class OverlayWidgetSettings
{
    /// <summary>
    /// The eleven widget keys; each one has its own branch in CreateDefault.
    /// </summary>
    public static readonly string[] Keys =
    [
        "likes",
        "follow",
        "top-gift",
        "top-streak",
        "countdown",
        "smart-bar",
        "top-donators",
        "top-likes",
        "gacha",
        "chat-command",
        "win-count"
    ];

    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int Goal { get; set; } = 100;
    public int Limit { get; set; } = 5;
    public int DurationSeconds { get; set; } = 300;
    public int WaitSeconds { get; set; } = 4;
    public string SelectedEventId { get; set; } = string.Empty;
    public List<string> SelectedEventIds { get; set; } = [];
    public List<GachaEventSetting> GachaEvents { get; set; } = [];
    public string GachaPresetId { get; set; } = string.Empty;
    public Dictionary<string, List<GachaEventSetting>> GachaEventsByPreset { get; set; } = [];
    public string Style { get; set; } = "Modern";
    public string FontFamily { get; set; } = "Default";
    public string TextColor { get; set; } = "#FFFFFF";
    public string BackgroundColor { get; set; } = "#202224";
    public string AccentColor { get; set; } = "#30AFFF";
    public string ImagePath { get; set; } = string.Empty;
    public int WinCount { get; set; }
    public bool ShowWinCount { get; set; } = true;
    public bool ShowTotalLikes { get; set; }
    public bool ShowViewerCount { get; set; }
    public bool ShowLiveDuration { get; set; } = true;
    public bool ShowTotalFollows { get; set; } = true;
    public bool ShowTotalCoins { get; set; } = true;
    public bool ShowFunctionName { get; set; } = true;
    public bool ShowCountdown { get; set; }
    public bool SoundEnabled { get; set; }
    public string SoundAssetId { get; set; } = string.Empty;
    public string SoundFileName { get; set; } = string.Empty;
    public int SoundVolume { get; set; } = 80;
    public string IncreaseHotkey { get; set; } = "Ctrl+Up";
    public string DecreaseHotkey { get; set; } = "Ctrl+Down";

    /// <summary>
    /// Besides the shallow clone, the three collections are rebuilt with cloned GachaEventSetting
    /// items, and the dictionary keeps the source's key comparer, so later edits to the live
    /// widget's gacha lists do not reach the copy.
    /// </summary>
    public OverlayWidgetSettings CopyForPersistence()
    {
        var copy = (OverlayWidgetSettings)MemberwiseClone();
        copy.SelectedEventIds = SelectedEventIds.ToList();
        copy.GachaEvents = GachaEvents.Select(item => item.Clone()).ToList();
        copy.GachaEventsByPreset = GachaEventsByPreset.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Select(item => item.Clone()).ToList(),
            GachaEventsByPreset.Comparer);
        return copy;
    }

    /// <summary>
    /// Returns clones so callers can edit the result without changing the stored settings.
    /// </summary>
    public List<GachaEventSetting> GachaEventsForPreset(string presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            return [];
        }

        // A linear case-insensitive scan finds the entry instead of the dictionary's own comparer.
        // When nothing matches, FirstOrDefault yields a default pair whose Key is null, and the
        // blank check below treats that as not found.
        var presetEntry = GachaEventsByPreset.FirstOrDefault(item =>
            item.Key.Equals(presetId, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(presetEntry.Key))
        {
            return presetEntry.Value.Select(item => item.Clone()).ToList();
        }

        // Fallback for a preset with no dictionary entry: the single GachaEvents list is used only
        // if GachaPresetId names the same preset, and otherwise the result is empty.
        return GachaPresetId.Equals(presetId, StringComparison.OrdinalIgnoreCase)
            ? GachaEvents.Select(item => item.Clone()).ToList()
            : [];
    }

    public void SetGachaEventsForPreset(string presetId, IEnumerable<GachaEventSetting> events)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            return;
        }

        // Removing a key that differs only in case keeps one entry per preset, so storing "abc"
        // after "ABC" replaces it instead of leaving both.
        var existingKey = GachaEventsByPreset.Keys.FirstOrDefault(key =>
            key.Equals(presetId, StringComparison.OrdinalIgnoreCase));
        if (existingKey is not null)
        {
            GachaEventsByPreset.Remove(existingKey);
        }

        // Blank EventIds are dropped and duplicates are merged case-insensitively. Each group
        // keeps the first-seen spelling of the id, in first-seen order, plus the normalized rarity
        // of its last entry. Example: [(a, blue), (A, red), (" ", green)] becomes [(a, Red)].
        var normalized = events
            .Where(item => !string.IsNullOrWhiteSpace(item.EventId))
            .GroupBy(item => item.EventId, StringComparer.OrdinalIgnoreCase)
            .Select(group => new GachaEventSetting
            {
                EventId = group.Key,
                Rarity = GachaRarity.Normalize(group.Last().Rarity)
            })
            .ToList();

        // The dictionary receives clones while GachaEvents keeps the normalized objects, so the
        // per-preset store and the current-preset mirror never share instances. GachaPresetId and
        // SelectedEventIds are updated to match the preset just written.
        GachaEventsByPreset[presetId] = normalized.Select(item => item.Clone()).ToList();
        GachaPresetId = presetId;
        GachaEvents = normalized;
        SelectedEventIds = normalized.Select(item => item.EventId).ToList();
    }

    /// <summary>
    /// The key is lower-cased only to pick the branch, so "Gacha" yields Key "gacha". An unknown
    /// key gets the class defaults and keeps its spelling as given.
    /// </summary>
    public static OverlayWidgetSettings CreateDefault(string key) => key.ToLowerInvariant() switch
    {
        "likes" => new OverlayWidgetSettings { Key = "likes", Title = "Spawn Ghast", Goal = 1000, Style = "Soft Pill" },
        "follow" => new OverlayWidgetSettings { Key = "follow", Title = "New followers", Goal = 10, Style = "Soft Pill", AccentColor = "#21C97A" },
        "top-gift" => new OverlayWidgetSettings { Key = "top-gift", Title = "TOP GIFT", Style = "Style 1", AccentColor = "#55E6A3", BackgroundColor = "Transparent" },
        "top-streak" => new OverlayWidgetSettings { Key = "top-streak", Title = "TOP STREAK", Style = "Style 3", AccentColor = "#55E6A3", BackgroundColor = "Transparent" },
        "countdown" => new OverlayWidgetSettings { Key = "countdown", Title = "COUNTDOWN", DurationSeconds = 300, Style = "Style 1", BackgroundColor = "Transparent" },
        "win-count" => new OverlayWidgetSettings { Key = "win-count", Title = "WIN", Goal = 5, Style = "Style 1", FontFamily = "Default", TextColor = "#FFFFFF", BackgroundColor = "Transparent", AccentColor = "#808080" },
        "smart-bar" => new OverlayWidgetSettings { Key = "smart-bar", Title = "LIVE STATS", Style = "Style 1", AccentColor = "#30AFFF", BackgroundColor = "Transparent" },
        "gacha" => new OverlayWidgetSettings { Key = "gacha", Title = "GACHA", WaitSeconds = 4, Style = "Style 1", BackgroundColor = "Transparent", AccentColor = "#22E6F2", SoundVolume = 72, SoundEnabled = true, SoundAssetId = "built-in:gacha-default.mp3", SoundFileName = "gacha-default.mp3", ShowFunctionName = false },
        "top-donators" => new OverlayWidgetSettings { Key = "top-donators", Title = "TOP COIN", Limit = 10, Style = "Style 1", BackgroundColor = "Transparent", AccentColor = "#F6B817" },
        "top-likes" => new OverlayWidgetSettings { Key = "top-likes", Title = "TOP LIKE", Limit = 10, Style = "Style 1", BackgroundColor = "Transparent", AccentColor = "#F6B817" },
        "chat-command" => new OverlayWidgetSettings { Key = "chat-command", Title = "CHAT COMMAND", Limit = 10, Style = "Carousel" },
        _ => new OverlayWidgetSettings { Key = key }
    };
}

public sealed class GachaEventSetting
{
    public string EventId { get; set; } = string.Empty;
    public string Rarity { get; set; } = GachaRarity.White;

    /// <summary>
    /// A shallow copy is enough because both members are strings.
    /// </summary>
    public GachaEventSetting Clone() => (GachaEventSetting)MemberwiseClone();
}

public static class GachaRarity
{
    public const string White = "White";
    public const string Green = "Green";
    public const string Blue = "Blue";
    public const string Purple = "Purple";
    public const string Yellow = "Yellow";
    public const string Red = "Red";

    public static readonly string[] Keys = [White, Green, Blue, Purple, Yellow, Red];

    /// <summary>
    /// Returns the canonical spelling of a known rarity regardless of case, so "purple" becomes
    /// "Purple"; null, blank or unknown names become White.
    /// </summary>
    public static string Normalize(string rarity) =>
        Keys.FirstOrDefault(item => item.Equals(rarity, StringComparison.OrdinalIgnoreCase)) ?? White;

    /// <summary>
    /// Relative weights. All six together sum to 96.1, so when every rarity appears once, White is
    /// picked about 52% of the time.
    /// </summary>
    public static double Weight(string rarity) => Normalize(rarity) switch
    {
        Green => 25,
        Blue => 15,
        Purple => 5,
        Yellow => 1,
        Red => 0.1,
        _ => 50
    };

    /// <summary>
    /// Maps a roll in [0, 1) onto the rarities in proportion to their weights, and returns -1 for
    /// an empty list.
    /// </summary>
    public static int WeightedIndex(IReadOnlyList<string> rarities, double unitRoll)
    {
        if (rarities.Count == 0)
        {
            return -1;
        }

        var totalWeight = rarities.Sum(Weight);
        // Clamping the roll to just below 1 keeps the scaled value under the total, so a roll of 1
        // or more cannot run past the last slot; rolls below 0 pick index 0.
        var remaining = Math.Clamp(unitRoll, 0, Math.BitDecrement(1)) * totalWeight;
        // Example: [White, Red, Green] totals 75.1. A roll of 0.7 gives 52.57, which drops to 2.57
        // after White, to 2.47 after Red and below zero after Green, so index 2 is returned.
        for (var index = 0; index < rarities.Count; index++)
        {
            remaining -= Weight(rarities[index]);
            if (remaining < 0)
            {
                return index;
            }
        }

        // Reached when floating-point rounding leaves remaining non-negative after every weight;
        // the last index is returned then.
        return rarities.Count - 1;
    }
}
