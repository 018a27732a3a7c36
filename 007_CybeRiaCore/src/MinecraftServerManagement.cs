/*
 * Holds Minecraft chat relay settings and the tables used to build game-rule commands.
 * MinecraftChatSettings keeps colour names and per-event message templates; Normalize repairs them
 * against the fixed colour list and the default event set, and Clone gives an independent copy.
 * MinecraftGameRules maps each supported game rule to the command name that fits a given server
 * version.
 */
namespace CybeRia.Core;

public sealed class MinecraftChatSettings
{
    public bool Enabled { get; set; } = true;
    public bool ForAllPlayers { get; set; }
    public string AnyoneColor { get; set; } = "blue";
    public string FollowerColor { get; set; } = "dark_green";
    public string FriendColor { get; set; } = "yellow";
    public string MessageColor { get; set; } = "white";
    /// <summary>
    /// Each new instance gets its own freshly built default event list rather than a shared one.
    /// </summary>
    public List<MinecraftChatEvent> Events { get; set; } = Defaults();

    /// <summary>
    /// Builds new event objects as well, so editing the clone's events leaves this instance
    /// untouched.
    /// </summary>
    public MinecraftChatSettings Clone()
    {
        return new()
        {
            Enabled = Enabled,
            ForAllPlayers = ForAllPlayers,
            AnyoneColor = AnyoneColor,
            FollowerColor = FollowerColor,
            FriendColor = FriendColor,
            MessageColor = MessageColor,
            Events = Events.Select(e => new MinecraftChatEvent { Type = e.Type, Enabled = e.Enabled, Template = e.Template }).ToList()
        };
    }

    /// <summary>
    /// The share and reconnect entries start disabled because Enabled is not set on them.
    /// </summary>
    public static List<MinecraftChatEvent> Defaults() =>
    [
        new() { Type = "gift", Enabled = true, Template = "{nickname} sent {giftname} x{repeatcount}" },
        new() { Type = "follow", Enabled = true, Template = "New follower {nickname}" },
        new() { Type = "share", Template = "{nickname} shared the LIVE" },
        new() { Type = "subscribe", Enabled = true, Template = "New subscriber {nickname}!" },
        new() { Type = "reconnect", Template = "Reconnecting to TikTok..." }
    ];

    public void Normalize()
    {
        AnyoneColor = MinecraftChatColors.Normalize(AnyoneColor);
        FollowerColor = MinecraftChatColors.Normalize(FollowerColor);
        FriendColor = MinecraftChatColors.Normalize(FriendColor);
        MessageColor = MinecraftChatColors.Normalize(MessageColor);
        Events ??= [];
        // Rebuilds the list in default order. Each default type takes the first stored event with
        // that exact type, or else the default itself, so the result always holds exactly the five
        // default types. Unknown types and later duplicates are dropped, and null entries are
        // skipped.
        Events = Defaults().Select(d => Events.FirstOrDefault(e => e?.Type == d.Type) ?? d).ToList();
        foreach (var item in Events)
        {
            // Null templates become empty, and longer ones are cut to 512 characters.
            item.Template = (item.Template ?? "").Substring(0, Math.Min(512, (item.Template ?? "").Length));
        }
    }
}

public sealed class MinecraftChatEvent
{
    public bool Enabled { get; set; }
    public string Type { get; set; } = "";
    public string Template { get; set; } = "";
}

public static class MinecraftChatColors
{
    public static readonly string[] All =
    [
        "black", "dark_blue", "dark_green", "dark_aqua", "dark_red", "dark_purple", "gold", "gray",
        "dark_gray", "blue", "green", "aqua", "red", "light_purple", "yellow", "white"
    ];

    /// <summary>
    /// Matching is case-sensitive, so "Blue" or null falls back to "white".
    /// </summary>
    public static string Normalize(string? value) =>
        All.Contains(value, StringComparer.Ordinal) ? value! : "white";
}

public sealed record MinecraftGameRule(string Id, string ModernId, string LabelKey, string HelpKey);

public static class MinecraftGameRules
{
    public static IReadOnlyList<MinecraftGameRule> All { get; } =
    [
        new("keepInventory", "keep_inventory", "RuleKeepInventory", "RuleKeepInventoryHelp"),
        new("doMobSpawning", "spawn_mobs", "RuleMobSpawning", "RuleMobSpawningHelp"),
        new("mobGriefing", "mob_griefing", "RuleMobGriefing", "RuleMobGriefingHelp"),
        new("doMobLoot", "mob_drops", "RuleMobLoot", "RuleMobLootHelp"),
        new("doDaylightCycle", "advance_time", "RuleDaylightCycle", "RuleDaylightCycleHelp"),
        new("doWeatherCycle", "advance_weather", "RuleWeatherCycle", "RuleWeatherCycleHelp"),
        new("sendCommandFeedback", "send_command_feedback", "RuleCommandFeedback", "RuleCommandFeedbackHelp"),
        new("doImmediateRespawn", "immediate_respawn", "RuleImmediateRespawn", "RuleImmediateRespawnHelp")
    ];

    /// <summary>
    /// Looks the rule up by its Id, case-sensitively, and throws ArgumentException for an unknown
    /// one. A version that System.Version cannot parse, such as "1" with a single part, throws
    /// InvalidOperationException.
    /// </summary>
    public static string CommandName(string id, string version)
    {
        var rule = All.FirstOrDefault(item => item.Id == id) ??
            throw new ArgumentException("Unknown game rule.", nameof(id));
        if (!Version.TryParse(version, out var parsed))
        {
            throw new InvalidOperationException("Select a valid Paper version first.");
        }

        // From 1.21.11 on, the namespaced modern id is used, so keepInventory becomes
        // "minecraft:keep_inventory". "1.21" parses with no build part and compares lower, so it
        // keeps the old id.
        return parsed >= new Version(1, 21, 11) ? $"minecraft:{rule.ModernId}" : rule.Id;
    }
}
