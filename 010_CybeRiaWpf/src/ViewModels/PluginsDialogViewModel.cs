/*
 * Backs a plugins dialog that lists locally imported plugins next to a filterable official
 * catalog, and imports new plugins from a picked jar and image. The constructor wires the commands
 * and starts LoadAsync without awaiting it. LoadAsync rebuilds the local list, reloads the
 * catalog, synchronizes official plugins, rebuilds the category filters and then filters. Each
 * search or filter setter reruns RefreshOfficialItems only when its value changes; that method
 * rebuilds OfficialItems and pairs them into two-column OfficialRows. The summary texts are raised
 * again after loads, refreshes and language changes.
 */
using CybeRia.Core;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class OverlayLayoutChoice : LocalizedViewModel
{
    private readonly string _key;
    public OverlayLayoutChoice(int value, string key, LocalizationManager localization, bool enabled) : base(localization) { _key = key; Value = value; IsEnabled = enabled; }
    public int Value { get; }
    public bool IsEnabled { get; }
    /// <summary>
    /// Built on every read from the current localization, so Value 2 with a key that translates to
    /// "Grid" yields "2. Grid".
    /// </summary>
    public string Label => Value + ". " + Localization[_key];
}

/// <summary>
/// Holds one two-column row; Second is null in the last row when the item count is odd.
/// </summary>
public sealed record OfficialPluginRowViewModel(OfficialPluginItemViewModel? First, OfficialPluginItemViewModel? Second);

public sealed class PluginsDialogViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;
    public ObservableCollection<PluginItemViewModel> Items { get; } = [];
    public ObservableCollection<OfficialPluginItemViewModel> OfficialItems { get; } = [];
    public ObservableCollection<OfficialPluginRowViewModel> OfficialRows { get; } = [];
    private readonly List<OfficialPluginCatalogItem> _officialCatalog = [];
    /// <summary>
    /// A choice other than "ALL" is compared case-insensitively against the item's plan code as
    /// normalized by PlanPolicy.ForCode.
    /// </summary>
    public IReadOnlyList<string> PlanFilters { get; } = ["ALL", "FREE", "PRO", "PREMIUM"];
    public ObservableCollection<string> CategoryFilters { get; } = ["ALL"];
    private string _name = string.Empty;
    public string Name { get => _name; set => Set(ref _name, value); }
    private string _description = string.Empty;
    public string Description { get => _description; set => Set(ref _description, value); }
    private string _jarPath = string.Empty;
    public string JarPath { get => _jarPath; set => Set(ref _jarPath, value); }
    private string _imagePath = string.Empty;
    public string ImagePath { get => _imagePath; set => Set(ref _imagePath, value); }
    private string _status = string.Empty;
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    private string _searchText = string.Empty;
    public string SearchText { get => _searchText; set { if (Set(ref _searchText, value)) RefreshOfficialItems(); } }
    private string _selectedPlan = "ALL";
    /// <summary>
    /// A null or blank value is stored as "ALL", so this setter never leaves the filter empty.
    /// </summary>
    public string SelectedPlan { get => _selectedPlan; set { if (Set(ref _selectedPlan, string.IsNullOrWhiteSpace(value) ? "ALL" : value)) RefreshOfficialItems(); } }
    private string _selectedCategory = "ALL";
    public string SelectedCategory { get => _selectedCategory; set { if (Set(ref _selectedCategory, string.IsNullOrWhiteSpace(value) ? "ALL" : value)) RefreshOfficialItems(); } }
    private bool _installedOnly;
    public bool InstalledOnly { get => _installedOnly; set { if (Set(ref _installedOnly, value)) RefreshOfficialItems(); } }
    /// <summary>
    /// Fills three slots: items currently shown, total catalog size, and how many of the shown
    /// items are installed.
    /// </summary>
    public string Summary => string.Format(Localization["OfficialPluginSummary"], OfficialItems.Count, _officialCatalog.Count, OfficialItems.Count(item => item.IsInstalled));
    public string CustomSummary => string.Format(Localization["PluginSummary"], Items.Count, Items.Count(item => item.IsInstalled));
    public ICommand BrowseJarCommand { get; }
    public ICommand BrowseImageCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand OpenLibraryCommand { get; }

    public PluginsDialogViewModel(AppRuntime runtime) : base(runtime.Localization)
    {
        _runtime = runtime;
        // The picker returns null on cancel, which keeps the current path.
        BrowseJarCommand = new RelayCommand(_ => JarPath = runtime.FilePicker.PickFile(Localization["FileTypeMinecraftPlugin"] + " (*.jar)|*.jar") ?? JarPath);
        BrowseImageCommand = new RelayCommand(_ => ImagePath = runtime.FilePicker.PickFile(Localization["FileTypeImagesAndGif"] + "|*.png;*.jpg;*.jpeg;*.webp;*.gif") ?? ImagePath);
        ImportCommand = new AsyncRelayCommand(_ => ImportAsync());
        OpenLibraryCommand = new RelayCommand(_ =>
        {
            // The folder is created first so the shell has something to open; an existing folder
            // is left as is.
            Directory.CreateDirectory(runtime.Plugins.RootDirectory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(runtime.Plugins.RootDirectory) { UseShellExecute = true });
        });
        ObserveLocalization((_, _) => { Raise(nameof(Summary)); Raise(nameof(CustomSummary)); });
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        Items.Clear();
        // Each local item receives LoadAsync as its callback, so its actions can trigger a full
        // reload of both lists.
        foreach (PluginLibraryItem item in await _runtime.Plugins.LoadAsync()) Items.Add(new PluginItemViewModel(item, _runtime, LoadAsync));
        // Only the catalog part is guarded: on failure the message becomes Status and the official
        // lists are emptied, while the local items stay.
        try
        {
            _officialCatalog.Clear();
            _officialCatalog.AddRange(await _runtime.Account.LoadPluginCatalogAsync(default, false));
            await _runtime.SynchronizeOfficialPluginsAsync();
            CategoryFilters.Clear();
            CategoryFilters.Add("ALL");
            // Blank categories are skipped, duplicates that differ only in case collapse to one
            // entry, and the rest are sorted.
            foreach (string category in _officialCatalog.Select(item => item.Category).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value)) CategoryFilters.Add(category);
            // The field is blanked first so the setter sees a change and raises a notification for
            // "ALL", even if "ALL" was already selected before CategoryFilters was rebuilt.
            _selectedCategory = string.Empty;
            SelectedCategory = "ALL";
            SelectedPlan = "ALL";
            RefreshOfficialItems();
            Status = string.Empty;
        }
        catch (Exception exception)
        {
            Status = exception.Message;
            OfficialItems.Clear();
            OfficialRows.Clear();
        }
        Raise(nameof(Summary));
        Raise(nameof(CustomSummary));
    }

    private void RefreshOfficialItems()
    {
        // An empty or whitespace query passes every item; otherwise a case-insensitive substring
        // match on name, file name or description is enough.
        string query = SearchText.Trim();
        var filtered = _officialCatalog.Where(item =>
            (query.Length == 0 || item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || item.FileName.Contains(query, StringComparison.OrdinalIgnoreCase) || item.Description.Contains(query, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(SelectedPlan) || SelectedPlan == "ALL" || PlanPolicy.ForCode(item.RequiredPlan).Code.Equals(SelectedPlan, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(SelectedCategory) || SelectedCategory == "ALL" || item.Category.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase)));
        OfficialItems.Clear();
        foreach (OfficialPluginCatalogItem item in filtered)
        {
            var view = new OfficialPluginItemViewModel(item, _runtime, RefreshAfterOfficialActionAsync);
            // InstalledOnly is applied after the view model is built, because IsInstalled is read
            // from the view model.
            if (!InstalledOnly || view.IsInstalled) OfficialItems.Add(view);
        }
        OfficialRows.Clear();
        // Items are paired in steps of two: five items give rows (0,1), (2,3) and (4,null).
        for (int index = 0; index < OfficialItems.Count; index += 2) OfficialRows.Add(new OfficialPluginRowViewModel(OfficialItems[index], index + 1 < OfficialItems.Count ? OfficialItems[index + 1] : null));
        Raise(nameof(Summary));
    }

    /// <summary>
    /// Official item actions only refilter the current catalog; they do not reload it from the
    /// account service.
    /// </summary>
    private Task RefreshAfterOfficialActionAsync()
    {
        RefreshOfficialItems();
        return Task.CompletedTask;
    }

    private async Task ImportAsync()
    {
        try
        {
            await _runtime.Plugins.ImportAsync(Name, Description, JarPath, ImagePath);
            // Inputs are cleared only after a successful import; if the import throws, they remain
            // for a retry and Status shows the error.
            Name = Description = JarPath = ImagePath = string.Empty;
            await LoadAsync();
        }
        catch (Exception exception) { Status = exception.Message; }
    }
}
