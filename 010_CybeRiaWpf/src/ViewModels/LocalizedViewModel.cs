using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

/// <summary>Base view model that raises the indexer ("Item[]") property
/// changed notification when the active UI language changes.</summary>
public abstract class LocalizedViewModel : ViewModelBase
{
    /// <summary>
    /// Shared with the runtime; the constructor subscribes to its change event, so this view model
    /// lives as long as that manager unless unsubscribed.
    /// </summary>
    public LocalizationManager Localization { get; }

    protected LocalizedViewModel(LocalizationManager localization)
    {
        Localization = localization;
        localization.PropertyChanged += OnLocalization;
    }

    /// <summary>
    /// Any localization change re-reads every indexer binding, whatever property name the event
    /// carries.
    /// </summary>
    protected void OnLocalization(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Raise("Item[]");
}
