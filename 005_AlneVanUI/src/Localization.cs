/*
 * Translates UI text through UiTextCatalog for the current language. UiText's indexer is refreshed
 * by raising "Item[]" whenever Language changes. TrExtension builds a binding to Text[key] on the
 * current DataContext. Two multi-value converters read the language from the second value and
 * return translated voice fields or enum values.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using AlneVan.Core;

namespace AlneVan.UI;

public sealed class UiText : Observable
{
    /// <summary>
    /// Starts as "vi", but a blank value set later becomes "en".
    /// </summary>
    string _language = "vi";
    public string Language
    {
        get => _language;
        // "Item[]" is raised only when Set reports a change, which makes every indexer binding
        // re-read its text.
        set { if (Set(ref _language, string.IsNullOrWhiteSpace(value) ? "en" : value)) Raise("Item[]"); }
    }
    public string this[string key] => Translate(key);

    public string Translate(string key) => UiTextCatalog.Get(key, Language);
}

[MarkupExtensionReturnType(typeof(object))]
public sealed class TrExtension : MarkupExtension
{
    string Key;
    public TrExtension(string key) => Key = key;
    /// <summary>
    /// The path has no Source, so it resolves against whatever DataContext exposes Text.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding("Text[" + Key + "]").ProvideValue(serviceProvider);
}

public sealed class VoiceTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Fewer than two values, or a first value that is not a VoiceProfile, gives an empty
        // string.
        if (values.Length < 2 || values[0] is not VoiceProfile profile) return "";
        var language = values[1]?.ToString() ?? "vi";
        var field = (parameter?.ToString()) ?? "Name";
        var translatable = field switch
        {
            "Status" => profile.CanUse ? "Ready" : "Model Not Installed",
            "Category" => profile.IsBasic ? "Basic voices" : profile.Category,
            "Description" => profile.Description,
            _ => profile.DisplayName
        };
        // Only built-in basic voices, matched by Id, have their names translated; user-given names
        // are returned as they are. Other fields are always looked up.
        return field == "Name" && !VoiceCatalog.Basic.Any(p => p.Id == profile.Id)
            ? translatable
            : UiTextCatalog.Get(translatable, language);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class EnumTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Two values are needed; a null key is passed to the catalog as "".
        if (values.Length <= 1) return "";
        var key = values[0]?.ToString() ?? "";
        var language = values[1]?.ToString() ?? "vi";
        return UiTextCatalog.Get(key, language);
    }
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
