/*
 * Backs the dialog that picks one event's sound. LoadAsync fills _all from the audio catalog on a
 * worker thread, marking each sound that a preset event or overlay widget still uses. Rebuild then
 * filters and sorts _all into rows of four, and runs again once the durations arrive. Upload and
 * delete change both the runtime's AudioLibrary and _all, then save the state. Save passes the
 * choice to the saved callback, while priority goes to its own callback on every change; closing
 * cancels pending reads and previews and stops all audio.
 */
using System.IO;
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Infrastructure;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// Chooses the sound of one event and how it plays: the library lists uploads and built-in sounds
/// with their lengths, can be filtered, sorted and searched, previews a sound, takes new uploads
/// and deletes unused ones. Save hands the choice back; priority changes are reported at once.
/// </summary>
public sealed class AudioLibraryDialogViewModel : DialogViewModel
{
    /// <summary>
    /// Rebuild cuts the sorted list into rows of this many items, so 10 visible sounds give rows of
    /// 4, 4 and 2.
    /// </summary>
    private const int Columns = 4;
    private readonly AppRuntime _runtime;
    private readonly AudioConfiguration _audio;
    private readonly Action<MediaAsset?, string, int, bool> _saved;
    private readonly Action<int> _priorityChanged;
    /// <summary>
    /// Holds every listed sound, with uploads inserted at the front; Rebuild reads only this list,
    /// so a sound must be here to appear.
    /// </summary>
    private readonly List<AudioAssetViewModel> _all = [];
    /// <summary>
    /// Passed to the duration reads and previews, and cancelled in the Closed handler.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    private IReadOnlyList<AudioAssetRowViewModel> _rows = [];
    private AudioAssetViewModel? _selectedAsset;
    private string _searchText = string.Empty;
    private string _lengthFilter = "All";
    private string _sourceFilter = "All";
    private string _sortOrder = "Name";
    private string _playerType;
    private int _volume;
    private bool _playEveryRepetition;
    private int _priority;
    private string _status = string.Empty;
    private bool _isLoading = true;

    public AudioLibraryDialogViewModel(AppRuntime runtime, AudioConfiguration audio,
        Action<MediaAsset?, string, int, bool> saved, Action<int> priorityChanged) : base(runtime.Localization)
    {
        _runtime = runtime;
        _audio = audio;
        _saved = saved;
        _priorityChanged = priorityChanged;
        // Any player type other than Overlap becomes Queue, the same rule the PlayerType setter
        // applies.
        _playerType = audio.PlayerType == "Overlap" ? "Overlap" : "Queue";
        // Volume and priority are held to 0–100 from the start, matching their setters.
        _volume = Math.Clamp(audio.Volume, 0, 100);
        _playEveryRepetition = audio.PlayEveryRepetition;
        _priority = Math.Clamp(audio.Priority, 0, 100);
        LengthOptions = Options(("All", "SoundLengthAll"), ("Short", "SoundLengthShort"), ("Medium", "SoundLengthMedium"), ("Long", "SoundLengthLong"));
        SourceOptions = Options(("All", "SoundSourceAll"), ("Uploaded", "SoundUploaded"));
        SortOptions = Options(("Name", "SoundSortName"), ("NameDescending", "SoundSortNameDescending"), ("Shortest", "SoundSortShortest"), ("Longest", "SoundSortLongest"));
        PlayerTypeOptions = Options(("Queue", "PlayerQueue"), ("Overlap", "PlayerOverlap"));
        SelectCommand = new RelayCommand(value => { if (value is AudioAssetViewModel item) SelectedAsset = item; });
        ClearSelectionCommand = new RelayCommand(_ => SelectedAsset = null);
        PlayCommand = new AsyncRelayCommand(value => PlayAsync(value as AudioAssetViewModel ?? SelectedAsset));
        StopCommand = new RelayCommand(_ => _runtime.Audio.StopAll());
        UploadCommand = new AsyncRelayCommand(_ => UploadAsync());
        DeleteCommand = new AsyncRelayCommand(value => DeleteAsync(value as AudioAssetViewModel));
        SaveCommand = new RelayCommand(_ => Save());
        // On a language change each item refreshes its labels and the count text is formatted
        // again.
        ObserveLocalization((_, _) =>
        {
            foreach (var item in _all) item.RefreshLocalization();
            Raise(nameof(CountText));
        });
        Closed += (_, _) => { _closing.Cancel(); _runtime.Audio.StopAll(); };
        // Loading is not awaited; its failures end up in Status inside LoadAsync.
        _ = LoadAsync();
    }

    public IReadOnlyList<LocalizedOption> LengthOptions { get; }
    public IReadOnlyList<LocalizedOption> SourceOptions { get; }
    public IReadOnlyList<LocalizedOption> SortOptions { get; }
    public IReadOnlyList<LocalizedOption> PlayerTypeOptions { get; }
    public IReadOnlyList<AudioAssetRowViewModel> Rows { get => _rows; private set => Set(ref _rows, value); }
    public bool IsLoading { get => _isLoading; private set => Set(ref _isLoading, value); }
    /// <summary>
    /// The text is stored as set and passed through TranslateText on each read.
    /// </summary>
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    /// <summary>
    /// Counts only what the current rows hold, after search and filters.
    /// </summary>
    public int VisibleCount => Rows.Sum(row => row.Items.Count);
    public string CountText => string.Format(Localization["AudioCount"], VisibleCount);
    public string SelectedName => SelectedAsset?.Name ?? Localization["NoAudio"];

    public AudioAssetViewModel? SelectedAsset
    {
        get => _selectedAsset;
        private set
        {
            // Only the old and the new item change their IsSelected flag, so at most one item
            // shows as selected.
            if (ReferenceEquals(_selectedAsset, value)) return;
            if (_selectedAsset is not null) _selectedAsset.IsSelected = false;
            _selectedAsset = value;
            if (value is not null) value.IsSelected = true;
            Raise();
            Raise(nameof(SelectedName));
        }
    }

    /// <summary>
    /// A null value falls back to the default, and Rebuild runs only when Set reports a real
    /// change.
    /// </summary>
    public string SearchText { get => _searchText; set { if (Set(ref _searchText, value ?? string.Empty)) Rebuild(); } }
    public string LengthFilter { get => _lengthFilter; set { if (Set(ref _lengthFilter, value ?? "All")) Rebuild(); } }
    public string SourceFilter { get => _sourceFilter; set { if (Set(ref _sourceFilter, value ?? "All")) Rebuild(); } }
    public string SortOrder { get => _sortOrder; set { if (Set(ref _sortOrder, value ?? "Name")) Rebuild(); } }
    public string PlayerType { get => _playerType; set => Set(ref _playerType, value == "Overlap" ? "Overlap" : "Queue"); }
    public int Volume { get => _volume; set => Set(ref _volume, Math.Clamp(value, 0, 100)); }
    public bool PlayEveryRepetition { get => _playEveryRepetition; set => Set(ref _playEveryRepetition, value); }

    /// <summary>Kept within 0–100; every accepted change goes straight to the editor.</summary>
    public int Priority
    {
        get => _priority;
        // Set reports no change for an equal value, so setting 150 when the priority is already
        // 100 does not call the editor.
        set { if (Set(ref _priority, Math.Clamp(value, 0, 100))) _priorityChanged(_priority); }
    }

    public ICommand SelectCommand { get; }
    public ICommand ClearSelectionCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand UploadCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand SaveCommand { get; }

    private IReadOnlyList<LocalizedOption> Options(params (string Value, string Key)[] options) =>
        options.Select(option => new LocalizedOption(option.Value, option.Key, Localization)).ToArray();

    /// <summary>
    /// The list shows at once; lengths come from the duration catalog afterwards and the length
    /// filter and sort apply again when they arrive.
    /// </summary>
    private async Task LoadAsync()
    {
        Status = Localization["LoadingAudio"];
        try
        {
            // The catalog is read on a worker thread; the view models are built after the await.
            var assets = await Task.Run(() => AudioAssetCatalog.Load(_runtime));
            foreach (var asset in assets) _all.Add(new AudioAssetViewModel(asset, IsUsed(asset), Localization));
            // Preselects the first sound that matches the saved choice, or nothing when none does.
            SelectedAsset = _all.FirstOrDefault(item => Matches(item.Model));
            IsLoading = false;
            Status = string.Empty;
            Rebuild();
            // Takes a snapshot so that durations[i] still belongs to listed[i], even if an upload
            // inserts into _all meanwhile.
            var listed = _all.ToArray();
            var durations = await _runtime.AudioDurations.ReadAsync(listed.Select(item => item.SourcePath).ToArray(), _closing.Token);
            // The loop is bounded by the returned count, so a shorter result leaves later items
            // without a duration.
            for (var index = 0; index < durations.Count; index++) listed[index].DurationSeconds = durations[index];
            Rebuild();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { IsLoading = false; Status = exception.Message; }
    }

    /// <summary>The saved choice: by library id first, then by stored path or built-in file name.</summary>
    private bool Matches(MediaAsset asset)
    {
        // An id match wins. Without one, the stored file name is compared with the path and, for
        // built-in sounds, its canonical alias with the name.
        if (!string.IsNullOrWhiteSpace(_audio.SelectedAudioId) && asset.Id.Equals(_audio.SelectedAudioId, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.IsNullOrWhiteSpace(_audio.FileName)) return false;
        return asset.SourcePath.Equals(_audio.FileName, StringComparison.OrdinalIgnoreCase) ||
            (asset.BuiltIn && asset.Name.Equals(BundledAudioAliases.CanonicalName(_audio.FileName), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A sound some preset event or overlay widget still refers to cannot be deleted.</summary>
    private bool IsUsed(MediaAsset asset) =>
        _runtime.State.Presets.SelectMany(preset => preset.Events).Any(item =>
            item.Audio.SelectedAudioId.Equals(asset.Id, StringComparison.OrdinalIgnoreCase) ||
            item.Audio.FileName.Equals(asset.SourcePath, StringComparison.OrdinalIgnoreCase)) ||
        _runtime.State.OverlayWidgets.Any(widget =>
            widget.SoundAssetId.Equals(asset.Id, StringComparison.OrdinalIgnoreCase) ||
            widget.SoundFileName.Equals(asset.SourcePath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uploads come before built-in sounds, and the chosen order applies within each group; sounds of
    /// unknown length sort last. Length groups: up to 5 s, over 5 to 15 s, over 15 s.
    /// </summary>
    private void Rebuild()
    {
        // The search is trimmed, so a search of spaces alone shows everything.
        var search = SearchText.Trim();
        IEnumerable<AudioAssetViewModel> query = _all;
        if (search.Length > 0) query = query.Where(item => item.Name.Contains(search, StringComparison.OrdinalIgnoreCase));
        if (SourceFilter == "Uploaded") query = query.Where(item => !item.BuiltIn);
        // Sounds with no length yet fall into none of the groups and stay hidden under a length
        // filter until their duration arrives; exactly 5 s counts as Short and exactly 15 s as
        // Medium.
        query = LengthFilter switch
        {
            "Short" => query.Where(item => item.DurationSeconds is <= 5),
            "Medium" => query.Where(item => item.DurationSeconds is > 5 and <= 15),
            "Long" => query.Where(item => item.DurationSeconds is > 15),
            _ => query
        };
        // Since false sorts before true, uploads come first, and the chosen order applies only
        // within each group.
        var grouped = query.OrderBy(item => item.BuiltIn);
        var ordered = SortOrder switch
        {
            "NameDescending" => grouped.ThenByDescending(item => item.Name, StringComparer.CurrentCultureIgnoreCase),
            "Shortest" => grouped.ThenBy(item => item.DurationSeconds is null).ThenBy(item => item.DurationSeconds),
            "Longest" => grouped.ThenBy(item => item.DurationSeconds is null).ThenByDescending(item => item.DurationSeconds),
            _ => grouped.ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
        };
        // The rows are replaced as a whole, so the view gets a single property change.
        Rows = ordered.Chunk(Columns).Select(items => new AudioAssetRowViewModel(items)).ToArray();
        Raise(nameof(VisibleCount));
        Raise(nameof(CountText));
    }

    /// <summary>The preview plays at the event volume scaled by the effects volume, e.g. 80 × 50 / 100 = 40.</summary>
    private async Task PlayAsync(AudioAssetViewModel? item)
    {
        if (item is null) return;
        // A missing file is reported instead of being passed to the player.
        if (!File.Exists(item.SourcePath)) { Status = Localization["OverlaySoundMissing"]; return; }
        Status = string.Format(Localization["PlayingAudio"], item.Name);
        try
        {
            // Any running sound is stopped first so previews do not overlap.
            _runtime.Audio.StopAll();
            await _runtime.Audio.PlayAsync(item.SourcePath, Math.Clamp(Volume * _runtime.State.Settings.EffectsVolume / 100, 0, 100), _closing.Token);
            // Clears the status only if it still names this sound, so a message set meanwhile
            // stays.
            if (Status == string.Format(Localization["PlayingAudio"], item.Name)) Status = string.Empty;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Status = exception.Message; }
    }

    private async Task UploadAsync()
    {
        // Null means the picker was cancelled, and nothing changes.
        var path = _runtime.FilePicker.PickFile(Localization["FileTypeAudio"] + "|*.mp3;*.wav;*.ogg;*.m4a;*.wma");
        if (path is null) return;
        try
        {
            var stored = _runtime.UserMedia.ImportAudio(path);
            // Importing a file already in the store hands back the stored copy; it is listed once.
            var asset = _runtime.State.AudioLibrary.FirstOrDefault(item => item.SourcePath.Equals(stored, StringComparison.OrdinalIgnoreCase));
            // A new library entry is saved at once, named after the picked file and not after the
            // stored copy.
            if (asset is null)
            {
                asset = new MediaAsset { Name = Path.GetFileName(path), SourcePath = stored, BuiltIn = false };
                _runtime.State.AudioLibrary.Add(asset);
                await _runtime.SaveAsync();
            }
            // If the dialog already lists this asset, it is only selected and not added twice.
            var item = _all.FirstOrDefault(existing => ReferenceEquals(existing.Model, asset));
            if (item is null)
            {
                item = new AudioAssetViewModel(asset, false, Localization);
                _all.Insert(0, item);
                // The new upload missed the first duration pass, so its length is read here on its
                // own.
                item.DurationSeconds = (await _runtime.AudioDurations.ReadAsync([stored], _closing.Token))[0];
            }
            SelectedAsset = item;
            Rebuild();
            Status = string.Empty;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Status = exception.Message; }
    }

    private async Task DeleteAsync(AudioAssetViewModel? item)
    {
        // Items whose CanDelete is false are ignored without a message.
        if (item is null || !item.CanDelete) return;
        // The flag set at load is checked along with a fresh scan, so a sound taken into use since
        // then is also blocked.
        if (item.IsUsed || IsUsed(item.Model)) { Status = Localization["MediaInUseDeleteBlocked"]; return; }
        try
        {
            // The file is removed first, so if this throws, the library and the list stay
            // unchanged.
            _runtime.UserMedia.DeleteAudio(item.SourcePath);
            _runtime.State.AudioLibrary.Remove(item.Model);
            _all.Remove(item);
            if (ReferenceEquals(SelectedAsset, item)) SelectedAsset = null;
            Rebuild();
            Status = string.Format(Localization["AudioDeleted"], item.Name);
            // The state is saved last; if the save fails, the error shows in Status while the
            // sound is already gone from the list.
            await _runtime.SaveAsync();
        }
        catch (Exception exception) { Status = exception.Message; }
    }

    private void Save()
    {
        // Hands back the model, or null when nothing is selected, with the play settings; priority
        // is left out because every change was already reported.
        _saved(SelectedAsset?.Model, PlayerType, Volume, PlayEveryRepetition);
        Close();
    }
}
