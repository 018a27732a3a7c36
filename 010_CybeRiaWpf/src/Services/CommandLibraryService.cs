/*
 * Builds a catalog of Minecraft command presets from the image files under CommandLibrary/Images.
 * Each image's parent folder picks its category, and its cleaned file name picks the id, display
 * name and command text. LoadCore scans the files once, normalizes each name through
 * NormalizeAssetName and ToMinecraftId, drops duplicates within a category, and passes each file
 * to a category builder. A thread-safe Lazy caches the list, so Load and WarmUpAsync share one
 * scan. Brace placeholders such as {playername} stay in the commands as literal text.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace CybeRia.Wpf.Services;

public sealed record CommandLibraryItem(
    string Id, string Name, string Command, string ImagePath, string Category, string SourceId = "minecraft")
{
    /// <summary>
    /// Defaults to a one-element list holding Command, and the title preset overrides it with two
    /// commands.
    /// </summary>
    public IReadOnlyList<string> Commands { get; init; } = [Command];
}

public sealed partial class CommandLibraryService
{
    /// <summary>
    /// A raw string literal, so the JSON quotes and the brace placeholders stay verbatim.
    /// </summary>
    public const string TitleCommand =
        """/title {playername} title ["",{"text":"👑 ","color":"yellow"},{"text":"{nickname}","color":"aqua","bold":true},{"text":" 👑","color":"yellow"}]""";
    public const string SubtitleCommand =
        """/title {playername} subtitle ["",{"text":"{giftname}","color":"light_purple","bold":true},{"text":" x {giftcount} ","color":"green","bold":true}]""";

    private static readonly HashSet<string> ImageExtensions = [".png", ".gif", ".jpg", ".jpeg", ".webp"];
    private static readonly HashSet<string> Effects = [
        "absorption", "fire_resistance", "instant_damage", "instant_health", "invisibility",
        "jump_boost", "mining_fatigue", "poison", "regeneration", "resistance", "slow_falling",
        "slowness", "speed", "strength", "water_breathing", "weakness", "wind_charged", "wither"
    ];
    /// <summary>
    /// Maps ids that describe a variant onto the entity name passed to summon, and ids that are not
    /// listed are used unchanged as the entity name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EntityAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["angry_vex"] = "vex", ["angry_wolf"] = "wolf", ["baby_husk"] = "husk",
            ["baby_zombie"] = "zombie", ["charged_creeper"] = "creeper",
            ["vindicator_attacking"] = "vindicator", ["happy_ghast_white_harness_goggles_up"] = "happy_ghast",
            ["piglin_with_crossbow"] = "piglin", ["piglin_with_golden_spear"] = "piglin",
            ["plains_villager_base"] = "villager", ["plains_zombie_villager_base"] = "zombie_villager",
            ["tamed_wolf_with_red_collar"] = "wolf", ["temperate_pig"] = "pig",
            ["white_horse"] = "horse", ["white_sheep"] = "sheep", ["zombified_piglin_with_golden_spear"] = "zombified_piglin"
        };

    private readonly string _rootDirectory;
    private readonly Lazy<IReadOnlyList<CommandLibraryItem>> _items;

    public CommandLibraryService(string baseDirectory)
    {
        _rootDirectory = Path.Combine(baseDirectory, "CommandLibrary", "Images");
        _items = new Lazy<IReadOnlyList<CommandLibraryItem>>(
            LoadCore, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IReadOnlyList<CommandLibraryItem> Load() => _items.Value;

    /// <summary>
    /// Runs the scan on a thread-pool thread. The token is checked only before the scan starts, and
    /// a later Load reuses the cached result.
    /// </summary>
    public Task WarmUpAsync(System.Threading.CancellationToken cancellationToken = default)
        => Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); _ = _items.Value; }, cancellationToken);

    private IReadOnlyList<CommandLibraryItem> LoadCore()
    {
        if (!Directory.Exists(_rootDirectory)) return [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<CommandLibraryItem>();

        // Sorting by category and then by full path before deduplication means the alphabetically
        // first path wins when two images in one category reduce to the same id.
        foreach (var path in Directory.EnumerateFiles(_rootDirectory, "*", SearchOption.AllDirectories)
            .Where(path => ImageExtensions.Contains(Path.GetExtension(path)))
            .OrderBy(path => CategoryOrder(Path.GetFileName(Path.GetDirectoryName(path))))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            // The category comes only from the immediate parent folder name, however deep the file
            // sits.
            var category = NormalizeCategory(Path.GetFileName(Path.GetDirectoryName(path)));
            var sourceName = NormalizeAssetName(Path.GetFileNameWithoutExtension(path));
            var id = ToMinecraftId(sourceName);
            // Duplicates are tracked per category, so the same id can appear once in Mobs and once
            // in another category.
            if (!seen.Add($"{category}:{id}")) continue;
            if (id == "sulfur_cube" || id == "subtitle") continue;
            items.Add(BuildItem(id, sourceName, path, category));
        }

        // Puts the title preset first, then Mobs, Equipment and the rest, each sorted by display
        // name with case ignored.
        return items
            .OrderBy(item => item.Id == "title" ? 0 : 1)
            .ThenBy(item => CategoryOrder(item.Category))
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static CommandLibraryItem BuildItem(string id, string sourceName, string path, string category)
    {
        if (category == "Mobs") return BuildMobItem(id, sourceName, path);
        if (category == "Equipment") return BuildEquipmentItem(id, sourceName, path);
        return BuildUtilityItem(id, sourceName, path);
    }

    private static CommandLibraryItem BuildMobItem(string id, string sourceName, string path)
    {
        if (id == "chorus_fruit") return GiveItem(id, "Give Chorus Fruit", path, "Items & effects");
        // Some images in the mob folder stand for items or effects, so they are rerouted before
        // the summon path; dolphin_s_grace comes from a name like Dolphin_27s_Grace through
        // ToMinecraftId.
        if (id == "dolphin_s_grace") return EffectItem("dolphins_grace", "Apply Dolphin's Grace", path);
        if (id == "dummy_elytra") return GiveItem("elytra", "Give Elytra", path, "Equipment");

        var entity = EntityAliases.GetValueOrDefault(id, id);
        // Each NBT fragment carries its own leading space. For example, charged_creeper gives
        // /execute at {playername} run summon minecraft:creeper ~ ~ ~ {powered:1b}, while the item
        // Id stays charged_creeper.
        var nbt = id switch
        {
            "baby_husk" or "baby_zombie" => " {IsBaby:1b}",
            "charged_creeper" => " {powered:1b}",
            "tamed_wolf_with_red_collar" => " {Tame:1b,CollarColor:14b}",
            "white_horse" => " {Variant:0}",
            "white_sheep" => " {Color:0b}",
            _ => string.Empty
        };
        var name = FriendlyName(sourceName);
        if (id == "happy_ghast_white_harness_goggles_up") name = "Happy Ghast";
        if (id == "plains_villager_base") name = "Villager";
        if (id == "plains_zombie_villager_base") name = "Zombie Villager";
        return new(id, $"Spawn {name}",
            $"/execute at {{playername}} run summon minecraft:{entity} ~ ~ ~{nbt}", path, "Mobs");
    }

    private static CommandLibraryItem BuildEquipmentItem(string id, string sourceName, string path)
    {
        // Removes held_ wherever it appears in the id, and turns an id ending in _armor into a
        // chestplate, so Iron_Armor gives the id iron_chestplate while the name stays Iron Armor.
        id = id.Replace("held_", string.Empty, StringComparison.OrdinalIgnoreCase);
        var name = FriendlyName(sourceName).Replace("Held ", string.Empty, StringComparison.OrdinalIgnoreCase);
        if (id.EndsWith("_armor", StringComparison.OrdinalIgnoreCase))
            id = id.Replace("_armor", "_chestplate", StringComparison.OrdinalIgnoreCase);
        return GiveItem(id, $"Give {name}", path, "Equipment");
    }

    private static CommandLibraryItem BuildUtilityItem(string id, string sourceName, string path)
    {
        var name = FriendlyName(sourceName);
        // Maps wither_effect to wither so it becomes an effect preset, and its name Wither Effect
        // becomes Apply Wither.
        var effectId = id == "wither_effect" ? "wither" : id;
        if (Effects.Contains(effectId))
            return EffectItem(effectId, $"Apply {name.Replace(" Effect", string.Empty)}", path);

        // Any id not listed falls through to a give command that uses the id itself as the
        // Minecraft item id.
        return id switch
        {
            "fire" => new(id, "Create Fire", "/execute at {playername} run setblock ~ ~ ~ minecraft:fire", path, "Items & effects"),
            "lava" => new(id, "Create Lava", "/execute at {playername} run setblock ~ ~ ~ minecraft:lava", path, "Items & effects"),
            "lighning" => new(id, "Spawn Lightning", "/execute at {playername} run summon minecraft:lightning_bolt ~ ~ ~", path, "Items & effects"),
            "title" => new(id, "Title + Subtitle", TitleCommand, path, "Items & effects")
            {
                Commands = [TitleCommand, SubtitleCommand]
            },
            "subtitle" => new(id, "Show Subtitle", """/title {playername} subtitle {"text":"Hello"}""", path, "Items & effects"),
            "tnt" => new(id, "Spawn TNT", "/execute at {playername} run summon minecraft:tnt ~ ~ ~ {fuse:60}", path, "Items & effects"),
            "minecart_with_tnt" => new(id, "Spawn TNT Minecart", "/execute at {playername} run summon minecraft:tnt_minecart ~ ~ ~", path, "Items & effects"),
            "end_crystal" => new(id, "Spawn End Crystal", "/execute at {playername} run summon minecraft:end_crystal ~ ~ ~", path, "Items & effects"),
            "respawn_anchor_charges_3" => new(id, "Place Charged Respawn Anchor", "/execute at {playername} run setblock ~ ~ ~ minecraft:respawn_anchor[charges=3]", path, "Items & effects"),
            "steak" => GiveItem("cooked_beef", "Give Steak", path, "Items & effects"),
            "bottle_o_27_enchanting" or "bottle_o_enchanting" => GiveItem("experience_bottle", "Give Bottle o' Enchanting", path, "Items & effects"),
            _ => GiveItem(id, $"Give {name}", path, "Items & effects")
        };
    }

    /// <summary>
    /// The doubled braces produce a literal {playername}, and the item id also serves as the preset
    /// Id.
    /// </summary>
    private static CommandLibraryItem GiveItem(string itemId, string name, string path, string category) =>
        new(itemId, name, $"/execute as {{playername}} run give @s minecraft:{itemId} 1", path, category);
    /// <summary>
    /// Uses /effect give with 30 seconds, amplifier 1 and particles hidden.
    /// </summary>
    private static CommandLibraryItem EffectItem(string effectId, string name, string path) =>
        new(effectId, name, $"/effect give {{playername}} minecraft:{effectId} 30 1 true", path, "Items & effects");

    /// <summary>
    /// The cleanups run in this order, so a name like 150px-Iron_Sword_JE2 loses its prefix and
    /// then its edition suffix, and becomes Iron_Sword before the repeat check.
    /// </summary>
    private static string NormalizeAssetName(string value)
    {
        value = ResolutionPrefixRegex().Replace(value, string.Empty);
        value = EncodedParenthesisRegex().Replace(value, string.Empty);
        value = EditionSuffixRegex().Replace(value, string.Empty);
        value = WikiSuffixRegex().Replace(value, string.Empty);
        value = DuplicateSuffixRegex().Replace(value, string.Empty);
        value = value.Trim(' ', '_', '-');
        if (value.Equals("Pufferfish_large_Pufferfish", StringComparison.OrdinalIgnoreCase))
            return "Pufferfish";
        // A name made of two identical halves collapses to one half, so Iron_Sword_Iron_Sword
        // becomes Iron_Sword, while a single group or an odd count is returned as trimmed.
        var groups = value.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (groups.Length > 1 && groups.Length % 2 == 0)
        {
            var half = groups.Length / 2;
            if (groups.Take(half).SequenceEqual(groups.Skip(half), StringComparer.OrdinalIgnoreCase))
                return string.Join('_', groups.Take(half));
        }
        return value;
    }

    private static string ToMinecraftId(string value)
    {
        // _27s_ becomes _s_ before lowercasing, so Dolphin_27s_Grace gives dolphin_s_grace; runs
        // of other characters become single underscores, trimmed at both ends.
        value = value.Replace("_27s_", "_s_", StringComparison.OrdinalIgnoreCase);
        value = NonIdentifierRegex().Replace(value.ToLowerInvariant(), "_");
        return MultiUnderscoreRegex().Replace(value, "_").Trim('_');
    }

    private static string FriendlyName(string value)
    {
        // Words of up to three uppercase letters keep their casing and the rest are title-cased,
        // so TNT stays TNT and IRON_sword gives Iron Sword, while _27s_ becomes an apostrophe s.
        value = value.Replace("_27s_", "'s ", StringComparison.OrdinalIgnoreCase).Replace('_', ' ');
        return string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Length <= 3 && word.All(char.IsUpper)
                ? word : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()));
    }

    /// <summary>
    /// Only the folder names mob and armor&amp;weapon map to their own categories, with case
    /// ignored; any other or missing name falls into Items &amp; effects.
    /// </summary>
    private static string NormalizeCategory(string? value) => value?.ToLowerInvariant() switch
    {
        "mob" => "Mobs",
        "armor&weapon" => "Equipment",
        _ => "Items & effects"
    };

    /// <summary>
    /// Accepts both raw folder names and normalized category names, because it sorts paths during
    /// the scan and finished items afterwards.
    /// </summary>
    private static int CategoryOrder(string? value) => value?.ToLowerInvariant() switch
    {
        "mob" or "mobs" => 0, "armor&weapon" or "equipment" => 1, _ => 2
    };

    /// <summary>
    /// Strips a leading pixel-width prefix such as 150px-.
    /// </summary>
    [GeneratedRegex(@"^\d+px-", RegexOptions.IgnoreCase)] private static partial Regex ResolutionPrefixRegex();
    /// <summary>
    /// Drops everything from the first __28 to the end of the name.
    /// </summary>
    [GeneratedRegex(@"__28.*$", RegexOptions.IgnoreCase)] private static partial Regex EncodedParenthesisRegex();
    /// <summary>
    /// Drops a _JE or _BE marker followed by a digit, and everything after it.
    /// </summary>
    [GeneratedRegex(@"_(?:JE|BE)\d.*$", RegexOptions.IgnoreCase)] private static partial Regex EditionSuffixRegex();
    /// <summary>
    /// Drops two or more underscores followed by Minecraft_Wiki, and the rest of the name.
    /// </summary>
    [GeneratedRegex(@"_{2,}Minecraft_Wiki.*$", RegexOptions.IgnoreCase)] private static partial Regex WikiSuffixRegex();
    /// <summary>
    /// Drops a trailing number in parentheses such as (2), along with any spaces before it.
    /// </summary>
    [GeneratedRegex(@"\s*\(\d+\)$")] private static partial Regex DuplicateSuffixRegex();
    [GeneratedRegex(@"[^a-z0-9]+", RegexOptions.IgnoreCase)] private static partial Regex NonIdentifierRegex();
    [GeneratedRegex(@"_+")] private static partial Regex MultiUnderscoreRegex();
}
