using AlneVan.Core;

namespace AlneVan.UI;

/// <summary>
/// The settings the studio works on in memory. InitializeAsync loads them from the store once;
/// saving goes through Store with the current value.
/// </summary>
public sealed class SettingsState(ISettingsStore store)
{
    public ISettingsStore Store { get; } = store;
    public AppSettings Current { get; set; } = new();
    public async Task InitializeAsync() => Current = await Store.LoadAsync();
}
