/*
 * Loads a list of command cards once when the dialog opens, then filters it and lays it out again
 * whenever the category or the search text changes. The constructor starts LoadAsync without
 * awaiting it. LoadAsync merges the bundled items with game items from the account catalog into
 * _all, builds the category list and calls Rebuild. Rebuild filters _all into rows of Columns
 * items and raises the count properties. Choosing a card awaits the editor's callback before
 * closing. The _closed flag, set by the Closed event, stops a load that finishes late from
 * touching the view.
 */
using System.Windows.Input;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// Picks a ready-made Minecraft action for the function editor: the bundled command cards plus the
/// library commands of the official games the account may use, filtered by category and search,
/// eight cards a row. Choosing a card hands it to the editor and closes the dialog.
/// </summary>
public sealed class CommandLibraryDialogViewModel : DialogViewModel
{
    /// <summary>
    /// Rebuild cuts the filtered list into rows of this many cards; for example, 19 matches give
    /// rows of 8, 8 and 3.
    /// </summary>
    private const int Columns = 8;
    /// <summary>
    /// Sentinel for the All option: Rebuild skips the category filter when Category equals it, and
    /// a null Category is stored as it.
    /// </summary>
    private const string AllCategories = "";
    private readonly AppRuntime _runtime;
    /// <summary>
    /// Callback into the editor that receives the chosen card; SelectAsync awaits it before closing
    /// the dialog.
    /// </summary>
    private readonly Func<CommandLibraryItem, Task> _selected;
    /// <summary>
    /// Bundled items come first, then game items; this stays empty until LoadAsync completes, so
    /// Summary's total reads zero until then.
    /// </summary>
    private IReadOnlyList<CommandLibraryItem> _all = [];
    private IReadOnlyList<CommandLibraryCategoryOption> _categories = [];
    private IReadOnlyList<CommandLibraryRowViewModel> _rows = [];
    private string _searchText = string.Empty;
    private string _category = AllCategories;
    private string _status = string.Empty;
    /// <summary>
    /// Starts true so that Rebuild leaves the loading text in Status until LoadAsync has filled
    /// _all.
    /// </summary>
    private bool _isLoading = true;
    private bool _closed;

    public CommandLibraryDialogViewModel(AppRuntime runtime, Func<CommandLibraryItem, Task> selected) : base(runtime.Localization)
    {
        _runtime = runtime;
        _selected = selected;
        // The command parameter is the card; anything that is not a CommandLibraryItem becomes
        // null, and SelectAsync ignores it.
        SelectCommand = new AsyncRelayCommand(value => SelectAsync(value as CommandLibraryItem));
        Closed += (_, _) => _closed = true;
        // BuildCategories translates the known category names, so a language change rebuilds the
        // options and re-formats Summary.
        ObserveLocalization((_, _) => { Categories = BuildCategories(); Raise(nameof(Summary)); });
        // The constructor returns at once; LoadAsync handles its own exceptions by putting the
        // message into Status.
        _ = LoadAsync();
    }

    public IReadOnlyList<CommandLibraryCategoryOption> Categories { get => _categories; private set => Set(ref _categories, value); }
    public IReadOnlyList<CommandLibraryRowViewModel> Rows { get => _rows; private set => Set(ref _rows, value); }
    /// <summary>
    /// Only a real change triggers Rebuild, and null is stored as empty so that Trim in Rebuild
    /// never sees null.
    /// </summary>
    public string SearchText { get => _searchText; set { if (Set(ref _searchText, value ?? string.Empty)) Rebuild(); } }
    public string Category { get => _category; set { if (Set(ref _category, value ?? AllCategories)) Rebuild(); } }
    public bool IsLoading { get => _isLoading; private set => Set(ref _isLoading, value); }
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    public int VisibleCount => Rows.Sum(row => row.Items.Count);
    public bool HasItems => VisibleCount > 0;
    /// <summary>
    /// Shows the visible count against the loaded count, for example 3 of 40 after a search;
    /// Rebuild raises it after every filter.
    /// </summary>
    public string Summary => string.Format(Localization["CommandLibrarySummary"], VisibleCount, _all.Count);
    public ICommand SelectCommand { get; }

    private async Task LoadAsync()
    {
        Status = Localization["LoadingCommands"];
        // A failure of the bundled load ends loading and shows the error text; a failure of the
        // game catalog (other than cancellation) never reaches here, because LoadGameCommandsAsync
        // returns no items instead.
        try
        {
            // The folder scan runs once per app and off the UI thread.
            var bundled = await Task.Run(() => _runtime.CommandLibrary.Load());
            var games = await LoadGameCommandsAsync();
            // The dialog may have been closed during either await; the results are then dropped
            // and no property is set.
            if (_closed) return;
            _all = bundled.Concat(games).ToArray();
            Categories = BuildCategories();
            IsLoading = false;
            Rebuild();
        }
        catch (Exception exception) { IsLoading = false; Status = exception.Message; }
    }

    /// <summary>
    /// Commands the official games mark for the library; games the plan locks are left out. Without
    /// the account server the bundled cards are still offered.
    /// </summary>
    private async Task<IReadOnlyList<CommandLibraryItem>> LoadGameCommandsAsync()
    {
        try
        {
            // Any failure except cancellation ends in the catch below with no game items, so the
            // bundled cards still load.
            var plugins = await _runtime.Account.LoadPluginCatalogAsync();
            // The first argument joins the plugin and command ids under a prefix, so two games
            // with the same command id give different values. The second argument falls back to
            // the syntax when no function name is set, and the picture falls back to the plugin's.
            return plugins.Where(plugin => !plugin.IsLocked)
                .SelectMany(plugin => plugin.Commands
                    .Where(command => command.ShowInLibrary && !string.IsNullOrWhiteSpace(command.Syntax))
                    .Select(command => new CommandLibraryItem(
                        $"plugin:{plugin.Id}:{command.Id}",
                        string.IsNullOrWhiteSpace(command.FunctionName) ? command.Syntax : command.FunctionName,
                        command.Syntax,
                        string.IsNullOrWhiteSpace(command.IllustrationUrl) ? plugin.IllustrationUrl : command.IllustrationUrl,
                        plugin.Name,
                        plugin.Id)))
                .ToArray();
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return []; }
    }

    /// <summary>
    /// The All option comes first, then one option per category. Categories are compared ignoring
    /// case, so "mobs" and "Mobs" give a single option under the first spelling met. Three known
    /// names get translated labels; any other name is shown as it is.
    /// </summary>
    private IReadOnlyList<CommandLibraryCategoryOption> BuildCategories() =>
        new[] { new CommandLibraryCategoryOption(AllCategories, Localization["All"]) }
            .Concat(_all.Select(item => item.Category).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(category => new CommandLibraryCategoryOption(category, category switch
                {
                    "Mobs" => Localization["Mobs"],
                    "Equipment" => Localization["Equipment"],
                    "Items & effects" => Localization["ItemsAndEffects"],
                    _ => category
                })))
            .ToArray();

    /// <summary>
    /// An item passes when it is in the chosen category and its name or any of its commands
    /// contains the trimmed search text, ignoring case. A blank search matches everything.
    /// </summary>
    private void Rebuild()
    {
        var search = SearchText.Trim();
        var visible = _all
            .Where(item => Category == AllCategories || item.Category.Equals(Category, StringComparison.OrdinalIgnoreCase))
            .Where(item => search.Length == 0 || item.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Commands.Any(command => command.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // Chunk keeps the order of _all, so bundled cards come before game cards; only the last
        // row can be shorter.
        Rows = visible.Chunk(Columns).Select(items => new CommandLibraryRowViewModel(items)).ToArray();
        // These values are computed from Rows, so they are raised by hand after Rows changes.
        Raise(nameof(VisibleCount));
        Raise(nameof(HasItems));
        Raise(nameof(Summary));
        // While the cards load, the loading text stays.
        if (!IsLoading) Status = visible.Length == 0 ? Localization["NoLibraryCommands"] : string.Empty;
    }

    private async Task SelectAsync(CommandLibraryItem? item)
    {
        // A null parameter, or a click after the dialog has closed, does nothing.
        if (item is null || _closed) return;
        await _selected(item);
        // The dialog closes only after the callback completes; if the callback throws, the dialog
        // stays open.
        Close();
    }
}

public sealed record CommandLibraryCategoryOption(string Value, string Label)
{
    /// <summary>
    /// Returning the label means a control that shows the option as plain text shows the translated
    /// name.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class CommandLibraryRowViewModel(IReadOnlyList<CommandLibraryItem> items)
{
    public IReadOnlyList<CommandLibraryItem> Items { get; } = items;
}
