/*
 * Picks the gift catalog region from either a manual choice or a detected country code, and
 * accepts only codes that are present in the supplied list. Any mode other than MANUAL counts as
 * automatic, and every path falls back to a default region when its candidate is rejected.
 */
namespace CybeRia.Core;

public static class GiftRegionModes
{
    public const string Automatic = "AUTO";
    public const string Manual = "MANUAL";
    public static string Normalize(string? value) => string.Equals(value, Manual, StringComparison.OrdinalIgnoreCase) ? Manual : Automatic;
}

public static class GiftRegionPolicy
{
    public static string Resolve(string mode, string? savedCountry, IReadOnlyList<GiftCountryInfo> countries,
        string? cloudflareCountry, string windowsCountry)
    {
        // The fallback is GLOBAL if listed, else US if it has gifts, else the literal GLOBAL.
        var fallback = Supported("GLOBAL", countries) ?? Supported("US", countries) ?? "GLOBAL";
        if (GiftRegionModes.Normalize(mode) == GiftRegionModes.Manual) return Supported(savedCountry, countries) ?? fallback;
        // A non-blank Cloudflare country decides the result even when unsupported; the Windows
        // country is consulted only when that one is blank.
        if (!String.IsNullOrWhiteSpace(cloudflareCountry)) return Supported(cloudflareCountry, countries) ?? fallback;
        return !String.IsNullOrWhiteSpace(windowsCountry) ? Supported(windowsCountry, countries) ?? fallback : fallback;
    }

    public static bool IsSelectable(string? countryCode, IReadOnlyList<GiftCountryInfo> countries) => Supported(countryCode, countries) is not null;

    private static string? Supported(string? countryCode, IReadOnlyList<GiftCountryInfo> countries)
    {
        var normalized = NormalizeCode(countryCode);
        if (normalized is null) return null;
        var item = countries.FirstOrDefault(item => item.Code.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        // Listed entries without gifts are rejected, except GLOBAL.
        return item is null || (!item.Code.Equals("GLOBAL", StringComparison.OrdinalIgnoreCase) && !item.HasGifts) ? null : item.Code.ToUpperInvariant();
    }

    private static string? NormalizeCode(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant();
        if (normalized is null or "XX" or "T1") return null;
        // Apart from GLOBAL, only exactly two ASCII letters pass.
        if (normalized != "GLOBAL" && (normalized.Length != 2 || !normalized.All(char.IsAsciiLetter))) return null;
        return normalized;
    }
}
