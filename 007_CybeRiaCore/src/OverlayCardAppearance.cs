/*
 * Maps loosely typed appearance settings for overlay widgets onto fixed lists of allowed values,
 * returning each list's canonical spelling and falling back to a default when the input is empty
 * or unknown. Fonts, animations, color mixes and per-widget styles each have their own list and
 * lookup, and widget keys also decide sound support and entry-count bounds. Two small mutable
 * classes hold a publish token with its user and expiry, and a cloud identity with its stored
 * publisher token.
 */
namespace CybeRia.Core;

public static class OverlayCardAppearance
{
    public static IReadOnlyList<string> Fonts { get; } = new[]
    {
        "Default", "Noto Sans", "Noto Serif", "Roboto", "Roboto Condensed",
        "Oswald", "Exo 2", "Comfortaa", "Nunito", "Play", "Unifont"
    };
    public static IReadOnlyList<string> Animations { get; } = new[]
    {
        "None", "Falling Text", "Typewriter", "Fade Zoom", "Slide In",
        "Float", "Bounce In", "Flip In", "Rotate In", "Wipe Up", "Pulse"
    };
    /// <summary>
    /// Input is trimmed and compared without case, so " roboto " returns "Roboto"; null, blank or
    /// unlisted names all give "Default". Animation below works the same way but falls back to
    /// "None".
    /// </summary>
    public static string Font(string? value) => Fonts.FirstOrDefault(item => item.Equals((value ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Default";
    public static string Animation(string? value) => Animations.FirstOrDefault(item => item.Equals((value ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "None";
    /// <summary>
    /// Layouts 2 and 3 give 7, layout 4 gives 3, layout 5 gives 4, layouts 7 and 8 give 5, layouts
    /// 9 and 10 give 8, and anything else, including 1 and 6, gives 10.
    /// </summary>
    public static int DefaultMargin(int layout) => layout is 2 or 3 ? 7 : layout is 4 ? 3 : layout is 5 ? 4 : layout is 7 or 8 ? 5 : layout is 9 or 10 ? 8 : 10;
}

public sealed record OverlayMixedColor(string Value, string LabelKey, string Start, string End);
public static class OverlayColorMix
{
    /// <summary>
    /// Each entry pairs a "Mix:"-prefixed value with a label key and two hex colors, Start and End.
    /// </summary>
    public static IReadOnlyList<OverlayMixedColor> All { get; } = new[] { new OverlayMixedColor("Mix:Pastel","PaletteCandy","#FFF6AD","#FFC5ED"), new OverlayMixedColor("Mix:Arctic","PaletteArctic","#C7F5FF","#D9D4FF"), new OverlayMixedColor("Mix:Mint","PaletteMint","#C2FFE0","#C4EDFF"), new OverlayMixedColor("Mix:Sunset","PaletteSunset","#FFD39F","#F5A1D6"), new OverlayMixedColor("Mix:Royal","PaletteRoyal","#8565D9","#E09EE9"), new OverlayMixedColor("Mix:Cyber","PaletteCyber","#14365E","#195958"), new OverlayMixedColor("Mix:Ocean","PaletteOcean","#53D8FB","#6B7DFF"), new OverlayMixedColor("Mix:Lagoon","PaletteLagoon","#89F7D7","#34B9D1"), new OverlayMixedColor("Mix:Peach","PalettePeach","#FFE5BC","#FFB3A7"), new OverlayMixedColor("Mix:Lavender","PaletteLavender","#D7C7FF","#F4CEE7"), new OverlayMixedColor("Mix:Aurora","PaletteAurora","#70EDCC","#B497F5"), new OverlayMixedColor("Mix:Coral","PaletteCoral","#FFAB96","#EF79A8"), new OverlayMixedColor("Mix:Emerald","PaletteEmerald","#163F43","#327B68"), new OverlayMixedColor("Mix:Midnight","PaletteMidnight","#19264E","#54316E"), new OverlayMixedColor("Mix:Rose","PaletteRose","#F9D3E1","#DBA4DE"), new OverlayMixedColor("Mix:Gold","PaletteGold","#FFF1AB","#E9B86E"), new OverlayMixedColor("Mix:Flame","PaletteFlame","#FF512F","#F0A800"), new OverlayMixedColor("Mix:Glacier","PaletteGlacier","#D7FFFE","#469FE8"), new OverlayMixedColor("Mix:Orchid","PaletteOrchid","#B24DDB","#FF83B5"), new OverlayMixedColor("Mix:Forest","PaletteForest","#0E6156","#9AD767") };
    /// <summary>
    /// Unlike Font, the input is not trimmed; a null, padded or unknown value matches nothing and
    /// yields null, so callers must handle a missing mix.
    /// </summary>
    public static OverlayMixedColor? Find(string? value) => All.FirstOrDefault(item => item.Value.Equals(value, StringComparison.OrdinalIgnoreCase));
}

public sealed class OverlayPublishGrant { public string Token { get; set; } = ""; public string UserId { get; set; } = ""; public DateTimeOffset ExpiresAtUtc { get; set; } }
public sealed class CloudOverlayIdentity { public string Id { get; set; } = ""; public string ProtectedPublisherToken { get; set; } = ""; }

public static class OverlayWidgetStyles
{
    /// <summary>
    /// A fresh array is built on each call, and its first element serves as the default in
    /// Normalize. Ranges are (start, count), so "top-streak" gives "Style 3" through "Style 8".
    /// Unknown keys get only "Modern".
    /// </summary>
    public static IReadOnlyList<string> For(string key) => key switch
    {
        "likes" or "follow" => new[] { "Soft Pill", "Flat Minimal", "Outline", "Clean Card", "Cyber", "Segmented", "Pixel Minecraft", "Tech HUD", "Badge", "Circular Goal", "Arc Goal" },
        "top-gift" => Enumerable.Range(1, 8).Select(i => $"Style {i}").ToArray(),
        "top-streak" => Enumerable.Range(3, 6).Select(i => $"Style {i}").ToArray(),
        "countdown" => Enumerable.Range(1, 10).Select(i => $"Style {i}").ToArray(),
        "win-count" => Enumerable.Range(1, 6).Select(i => $"Style {i}").ToArray(),
        "smart-bar" => new[] { "Style 1", "Style 2", "Style 3", "Style 4" },
        "gacha" => new[] { "Style 1", "Style 2", "Style 3", "Style 4", "Style 5" },
        "top-likes" or "top-donators" => Enumerable.Range(1, 7).Select(i => $"Style {i}").ToArray(),
        "chat-command" => new[] { "Carousel", "Ribbon", "Cards", "Candy", "Minimal", "Neon" },
        _ => new[] { "Modern" }
    };
    public static bool SupportsSound(string key) => key is not ("smart-bar" or "top-donators" or "top-likes");
    /// <summary>
    /// Keys "top-donators" and "top-likes" allow 1 to 12 entries, and all others 1 to 50: a limit
    /// of 0 becomes 1, and 30 for "top-likes" becomes 12.
    /// </summary>
    public static int ClampEntryLimit(string key, int limit) => Math.Clamp(limit, 1, key is "top-donators" or "top-likes" ? 12 : 50);
    public static string Normalize(string key, string? style)
    {
        // Matching ignores case but not surrounding spaces, and returns the list's own spelling.
        var match = For(key).FirstOrDefault(value => value.Equals(style, StringComparison.OrdinalIgnoreCase));
        if (match != null) return match;
        // For the two ranking keys, "Arena Wide" is kept as "Style 6"; a null or unmatched style
        // falls back to the key's first style.
        return key is "top-donators" or "top-likes" && (style?.Equals("Arena Wide", StringComparison.OrdinalIgnoreCase) ?? false) ? "Style 6" : For(key)[0];
    }
}
