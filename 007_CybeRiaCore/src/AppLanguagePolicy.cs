/*
 * Maps a country code to the language code the app should use, returning "en" when there is no
 * mapping. A case-insensitive lookup table is built once, when the class is first used, from pairs
 * of a language and a space-separated list of country codes.
 */
namespace CybeRia.Core;

public static class AppLanguagePolicy
{
    public const string Automatic = "auto";

    /// <summary>
    /// Null input and unknown codes fall back to "en"; spaces around the code are trimmed and case
    /// is ignored, so " at " resolves to "de".
    /// </summary>
    public static string Resolve(string country) =>
        country is not null && Countries.TryGetValue(country.Trim(), out var language) ? language : "en";

    private static Dictionary<string, string> BuildCountries()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (language, countries) in new[]
        {
            ("vi", "VN"), ("ja", "JP"), ("de", "DE AT CH LI"),
            ("fr", "FR MC LU BF BJ CD CG CI CM DJ GA GN HT KM MG NE SN TD TG VU NC PF RE GP MQ YT"),
            ("uk", "UA"), ("tr", "TR"), ("es", "ES MX AR BO CL CO CR CU DO EC GT HN NI PA PE PR PY SV UY VE"),
            ("pt", "PT BR AO MZ CV GW ST TL"), ("pl", "PL"), ("ru", "RU BY"), ("ro", "RO MD"),
            ("it", "IT SM VA"), ("th", "TH"), ("ko", "KR KP"), ("id", "ID"), ("cs", "CZ"),
            ("zh", "CN TW HK MO"), ("nl", "NL BE SR"), ("hr", "HR"), ("sk", "SK"), ("lt", "LT"),
            ("bg", "BG"), ("ms", "MY BN"), ("az", "AZ"), ("tl", "PH"), ("sv", "SE"),
            ("ka", "GE"), ("sr", "RS"), ("bn", "BD"), ("sl", "SI"), ("hu", "HU"),
            ("el", "GR CY"), ("fi", "FI")
        })
            foreach (var code in countries.Split(' ')) result[code] = language;
        return result;
    }

    private static readonly Dictionary<string, string> Countries = BuildCountries();
}
