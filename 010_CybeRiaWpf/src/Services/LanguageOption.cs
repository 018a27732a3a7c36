using System.ComponentModel;

namespace CybeRia.Wpf.Services;

/// <summary>Language picker entry; the automatic option refreshes its caption when the interface language changes.</summary>
public sealed class LanguageOption : INotifyPropertyChanged
{
    private readonly string _nativeName;
    private readonly LocalizationManager? _localization;
    public LanguageOption(string code, string displayName, LocalizationManager? localization = null)
    {
        Code = code;
        _nativeName = displayName;
        _localization = localization;
        // The weak event manager keeps the shared localization manager from holding this option
        // alive; "Item[]" is the indexer change name, so any string-table refresh re-raises
        // DisplayName.
        if (localization is not null) PropertyChangedEventManager.AddHandler(localization, Changed, "Item[]");
    }
    public string Code { get; }
    /// <summary>Localized only in the automatic option; native names remain native in their own rows.</summary>
    public string DisplayName => _localization is null ? _nativeName : _localization["AutomaticLanguage"];
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Only DisplayName is announced, since Code and the native caption never change after
    /// construction.
    /// </summary>
    private void Changed(object? sender, PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
    public override string ToString() => DisplayName;
}
