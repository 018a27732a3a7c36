/*
 * Backs a gift-picker dialog. The constructor gathers the keys of gifts that other gift-triggered
 * events in the active preset already use. It then loads the catalog for the configured country
 * code, either from the cache or asynchronously. ApplyCatalog wraps each gift in a card flagged as
 * used or not and restores the initial selection, and RebuildRows filters the cards by search text
 * and the hide-used toggle before splitting them into rows. Picking a card calls the optional
 * change callback and then saves, which calls the required callback and closes the dialog.
 */
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class GiftPickerDialogViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;
    private readonly Action<GiftCatalogItem> _selected;
    private readonly Action<GiftCatalogItem>? _selectionChanged;
    /// <summary>
    /// Holds keys in the forms "id:N" and "name:X", compared without regard to case.
    /// </summary>
    private readonly HashSet<string> _usedKeys;
    private readonly GiftCatalogItem? _initialGift;
    private List<GiftCardViewModel> _all = [];
    private string _searchText = string.Empty;
    private bool _hideUsed;
    private int _columns = 8;
    private GiftCardViewModel? _selectedGift;
    private string _status = string.Empty;
    private IReadOnlyList<GiftRowViewModel> _rows = [];
    /// <summary>
    /// An int rather than a bool so that Interlocked.Exchange can let EnsureLoaded start loading at
    /// most once.
    /// </summary>
    private int _loadStarted;
    /// <summary>
    /// Set by the Closed handler; it makes a late load result and later selections be ignored.
    /// </summary>
    private bool _closed;

    public GiftPickerDialogViewModel(AppRuntime runtime, string editingEventId,
        GiftCatalogItem? initial, Action<GiftCatalogItem> selected,
        Action<GiftCatalogItem>? selectionChanged = null, bool autoLoad = true)
        : base(runtime.Localization)
    {
        _runtime = runtime; _selected = selected; _selectionChanged = selectionChanged;
        _initialGift = initial;
        // The event being edited is left out, so the gift it already uses is not shown as used by
        // another event.
        _usedKeys = runtime.State.EnsureActivePreset().Events
            .Where(item => !string.Equals(item.Id, editingEventId, StringComparison.OrdinalIgnoreCase))
            .Where(item => item.Trigger.Type.Equals("Gift", StringComparison.OrdinalIgnoreCase))
            .SelectMany(item => GiftKeys(item.Trigger.GiftId, item.Trigger.GiftName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        SelectGiftCommand = new RelayCommand(value => Select(value as GiftCardViewModel));
        SaveCommand = new RelayCommand(_ => Save());
        ObserveLocalization((_, _) => Raise(nameof(CatalogSummary)));
        Closed += (_, _) => _closed = true;
        // With autoLoad false, nothing loads until the caller invokes EnsureLoaded.
        if (autoLoad) EnsureLoaded();
    }

    public IReadOnlyList<GiftRowViewModel> Rows { get => _rows; private set => Set(ref _rows, value); }
    public string SearchText { get => _searchText; set { if (Set(ref _searchText, value)) RebuildRows(); } }
    public bool HideUsed { get => _hideUsed; set { if (Set(ref _hideUsed, value)) RebuildRows(); } }
    public int Columns { get => _columns; private set { if (Set(ref _columns, value)) RebuildRows(); } }
    public GiftCardViewModel? SelectedGift { get => _selectedGift; private set => Set(ref _selectedGift, value); }
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    public int TotalCount => _all.Count;
    public int VisibleCount => Rows.Sum(row => row.Items.Count);
    public string CatalogSummary => string.Format(Localization["GiftCatalogSummary"], VisibleCount, Columns);
    public ICommand SelectGiftCommand { get; }
    public ICommand SaveCommand { get; }

    public void EnsureLoaded()
    {
        // The first call swaps 0 for 1 and goes on; every later call sees 1 and returns at once.
        if (Interlocked.Exchange(ref _loadStarted, 1) != 0) return;
        // A cache hit is applied synchronously; a miss starts LoadAsync without awaiting it, and
        // that method catches its own failures.
        if (_runtime.Gifts.TryGetCached(_runtime.State.Settings.GiftCountryCode, out var cached))
            ApplyCatalog(cached, _initialGift);
        else _ = LoadAsync(_initialGift);
    }

    private async Task LoadAsync(GiftCatalogItem? initial)
    {
        Status = Localization["LoadingGifts"];
        // Lets EnsureLoaded, and so the constructor, return before the catalog request begins.
        await Task.Yield();
        // Any failure in loading or applying sets the unavailable status instead of escaping the
        // discarded task.
        try
        {
            var gifts = await _runtime.Gifts.LoadAsync(_runtime.State.Settings.GiftCountryCode);
            if (_closed) return;
            ApplyCatalog(gifts, initial);
            // Must come after ApplyCatalog, which clears Status.
            if (gifts.Count == 0) Status = Localization["GiftCatalogUnavailable"];
        }
        catch { Status = Localization["GiftCatalogUnavailable"]; }
    }

    /// <summary>
    /// The width is ignored, so Columns stays 8 and its setter never triggers a rebuild here.
    /// </summary>
    public void ConfigureColumns(double availableWidth) => Columns = 8;

    private void ApplyCatalog(IReadOnlyList<GiftCatalogItem> gifts, GiftCatalogItem? initial)
    {
        // A gift counts as used if its id key or its name key matches. For example, gift id 5
        // named "Rose" is used when another event stored only the name "rose".
        _all = gifts.Select(item => new GiftCardViewModel(item,
            GiftKeys(item.Id, item.Name).Any(_usedKeys.Contains))).ToList();
        if (initial is not null)
            SelectedGift = _all.FirstOrDefault(item => initial.Id.HasValue && item.Id == initial.Id) ??
                _all.FirstOrDefault(item => item.Name.Equals(initial.Name, StringComparison.OrdinalIgnoreCase));
        if (SelectedGift is not null) SelectedGift.IsSelected = true;
        // Tells the caller about the restored selection as well as about clicked ones.
        if (SelectedGift is not null) _selectionChanged?.Invoke(SelectedGift.Model);
        Status = string.Empty;
        RebuildRows();
        Raise(nameof(TotalCount));
    }

    public void ClearSelection()
    {
        if (SelectedGift is not null) SelectedGift.IsSelected = false;
        SelectedGift = null;
    }

    private void RebuildRows()
    {
        if (_all.Count == 0) { Rows = []; Raise(nameof(VisibleCount)); Raise(nameof(CatalogSummary)); return; }
        IEnumerable<GiftCardViewModel> query = _all;
        var search = SearchText.Trim();
        // Matches a name substring or the coin cost as text, so "10" finds gifts costing 10 or
        // 100.
        if (search.Length > 0)
            query = query.Where(item => item.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Coins.ToString().Contains(search, StringComparison.OrdinalIgnoreCase));
        if (HideUsed) query = query.Where(item => !item.IsUsed);
        var allowed = query.ToList();
        // The last row may be short: 19 matches with 8 columns give rows of 8, 8 and 3.
        Rows = allowed.Chunk(Columns).Select(items => new GiftRowViewModel(items)).ToArray();
        Raise(nameof(VisibleCount));
        Raise(nameof(CatalogSummary));
    }
    private void Select(GiftCardViewModel? item)
    {
        if (item is null || _closed) return;
        if (SelectedGift is not null) SelectedGift.IsSelected = false;
        SelectedGift = item;
        item.IsSelected = true;
        _selectionChanged?.Invoke(item.Model);
        // A click both selects the gift and closes the dialog.
        Save();
    }
    private void Save()
    {
        // Saving with nothing selected shows a prompt and keeps the dialog open.
        if (SelectedGift is null) { Status = Localization["SelectGiftFirst"]; return; }
        _selected(SelectedGift.Model); Close();
    }

    private static System.Collections.Generic.IEnumerable<string> GiftKeys(int? id, string? name)
    {
        // Yields up to two keys; the name is trimmed, and a blank name yields no key.
        if (id.HasValue) yield return "id:" + id.Value;
        if (!string.IsNullOrWhiteSpace(name)) yield return "name:" + name.Trim();
    }
}

public sealed class AudioAssetViewModel : ObservableObject
{
    private bool _isSelected;
    private double? _durationSeconds;
    private readonly LocalizationManager _localization;

    public AudioAssetViewModel(MediaAsset model, bool isUsed, LocalizationManager localization)
    {
        Model = model; IsUsed = isUsed; _localization = localization;
    }

    public MediaAsset Model { get; }
    public string Name => Model.Name;
    public string SourcePath => Model.SourcePath;
    public bool BuiltIn => Model.BuiltIn;
    public bool CanDelete => !BuiltIn;
    public bool IsUsed { get; }
    public double? DurationSeconds { get => _durationSeconds; set { if (Set(ref _durationSeconds, value)) Raise(nameof(DurationLabel)); } }
    /// <summary>
    /// A null duration gives the unknown text; 0.5 gives "0.50 s"; 75 gives "1:15"; 3725 gives
    /// "1:02:05".
    /// </summary>
    public string DurationLabel => DurationSeconds is not { } duration
        ? _localization["SoundDurationUnknown"]
        : duration < 1 ? duration.ToString("0.00") + " s"
        : TimeSpan.FromSeconds(duration).ToString(duration >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    public string SelectLabel => _localization[IsSelected ? "Selected" : "Select"];
    public bool IsSelected
    {
        get => _isSelected;
        set { if (Set(ref _isSelected, value)) Raise(nameof(SelectLabel)); }
    }

    /// <summary>
    /// Re-raises the localized labels so bindings pick up the new language's text.
    /// </summary>
    public void RefreshLocalization() { Raise(nameof(SelectLabel)); Raise(nameof(DurationLabel)); }
}

public sealed class AudioAssetRowViewModel(IReadOnlyList<AudioAssetViewModel> items)
{
    public IReadOnlyList<AudioAssetViewModel> Items { get; } = items;
}
