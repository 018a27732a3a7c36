/*
 * Chooses a display name for each preset function from its per-language translations and writes it
 * back onto the preset's events. Resolve picks the translation for a supported language and
 * otherwise falls back to English, then the stored original name, then the current name. Apply
 * first preserves the original name, so later calls in other languages can still fall back to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CybeRia.Core;

/// <summary>
/// Shows preset function names in the user's language while keeping each
/// function's original name.
/// </summary>
public static class PresetFunctionLocalization
{
    public static readonly string[] Languages =
        ["en", "ja", "de", "fr", "uk", "tr", "es", "pt", "pl", "ru",
         "ro", "it", "th", "ko", "id", "vi", "cs", "zh", "nl", "hr",
         "sk", "lt", "bg", "ms", "az", "tl", "sv", "ka", "sr", "bn",
         "sl", "hu", "el", "fi"];

    public static string Resolve(FunctionConfiguration function, string language)
    {
        // A null translation map behaves as empty; keys are matched case-insensitively, and a
        // missing key yields null through the default pair.
        var translations = function.NameTranslations ?? new Dictionary<string, string>();
        string? value(string code) => translations.FirstOrDefault(pair =>
            pair.Key.Equals(code, StringComparison.OrdinalIgnoreCase)).Value;
        var english = value("en");
        var fallback = !string.IsNullOrWhiteSpace(english)
            ? english
            : !string.IsNullOrWhiteSpace(function.OriginalName)
                ? function.OriginalName
                : function.Name;
        // Codes outside Languages skip the lookup and go straight to the fallback, so "xx" gets
        // the fallback even if a translation exists for it; only a selected translation is
        // trimmed.
        var selected = Languages.Contains(language, StringComparer.OrdinalIgnoreCase)
            ? value(language) : null;
        return !string.IsNullOrWhiteSpace(selected) ? selected.Trim() : fallback;
    }

    public static void Apply(PresetState preset, string language)
    {
        foreach (var item in preset.Events)
        {
            var function = item.Function;
            if (string.IsNullOrWhiteSpace(function.OriginalName))
                function.OriginalName = function.Name;
            function.Name = Resolve(function, language);
            function.NameLanguage = language;
        }
    }
}
