namespace CybeRia.Wpf.Services;

// The part of LocalizationManager that reads the avatar studio (HybridVTube.App); it builds with
// EmbeddedStudios.cs, its only caller.
public sealed partial class LocalizationManager
{
    /// <summary>
    /// Keeps every source key and substitutes the translation when found, otherwise the original
    /// source string. The result therefore has exactly the keys of SourceStrings.
    /// </summary>
    internal IReadOnlyDictionary<string, string> TranslateVtubeCatalog(string language)
        => HybridVTube.App.Services.Localization.SourceStrings.ToDictionary(pair => pair.Key, pair => FindStudioText(language, pair.Value) ?? pair.Value);
}
