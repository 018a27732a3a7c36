/*
 * Backs the dialog that chooses the media and display settings for one event alert. The
 * constructor takes the effective configuration from EventAlertPolicy.Effective as the baseline
 * and starts LoadMediaAsync. That method fills MediaItems, selects the saved item and then fetches
 * video thumbnails in the background. Filter properties and selection changes rebuild MediaRows,
 * and settings edits go through NotifySettingsChanged, which refreshes ShowApply, ApplyLabel and
 * every command's CanExecute. SaveAsync sends a new configuration, passed through the policy
 * again, to the saved callback and closes the dialog, while Unselect sends a disabled one. A
 * single cancellation source stops loading, thumbnail and import work once the dialog is closing.
 */
using System.Windows.Input;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using CybeRia.Core;
using CybeRia.Infrastructure;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class AlertDialogViewModel : DialogViewModel
{
    /// <summary>
    /// Allowed animation names; these must match the keys in AnimationOptions, because both the
    /// constructor and the Animation setter turn any other name into "None".
    /// </summary>
    private static readonly IReadOnlyList<string> AnimationValues =
        ["Fade Zoom", "Slide Up", "Slide Left", "Pop", "Bounce", "None"];
    private readonly AppRuntime _runtime;
    private readonly Action<AlertConfiguration> _saved;
    /// <summary>
    /// The effective configuration at open time. It is never reassigned, so it stays the baseline
    /// for HasChanges and EditingSavedMedia for the whole dialog.
    /// </summary>
    private readonly AlertConfiguration _original;
    private readonly string _giftImage, _giftName;
    private readonly string _triggerType;
    private string _animation = "None";
    private string _status = string.Empty;
    /// <summary>
    /// Shared by loading, thumbnail generation, video validation and import, and cancelled by both
    /// RequestClose and Closed so that none of that work touches the view model after the dialog
    /// goes away.
    /// </summary>
    private readonly CancellationTokenSource _mediaCancellation = new();
    /// <summary>
    /// When true, and the selected media supports it, DurationChoice reports 0, the sentinel
    /// meaning "use the media's own length".
    /// </summary>
    private bool _useMediaDuration;
    private int _durationMs;
    private bool _showUsername;
    private bool _showEventName;
    /// <summary>
    /// Starts true so that CanEditMedia and the media commands stay disabled until LoadMediaAsync
    /// finishes.
    /// </summary>
    private bool _isLoadingMedia = true;
    private AlertMediaItemViewModel? _selectedMedia;
    private int _priority;
    private bool _isPreparing;
    private bool _hasPreparation;
    private bool _progressIndeterminate;
    private int _mediaProgress;
    private string _mediaStage = string.Empty;
    private Uri? _videoPreviewSource;
    private int _videoVolume = 100;
    private string _searchText = "";
    private string _mediaType = "All";
    private string _durationFilter = "All";
    private string _sourceFilter = "All";
    public ObservableCollection<AlertMediaItemViewModel> MediaItems { get; } = [];
    public ObservableCollection<AlertMediaRowViewModel> MediaRows { get; } = [];
    public bool CanUseAlert => EventAlertPolicy.CanUseTrigger(_triggerType, _runtime.CurrentPlan);
    public Uri? VideoPreviewSource { get => _videoPreviewSource; private set { if (Set(ref _videoPreviewSource, value)) Raise(nameof(HasVideoPreview)); } }
    public bool HasVideoPreview => VideoPreviewSource is not null;
    /// <summary>
    /// Clamped to 0–100, so for example 150 is stored as 100 and PreviewVolume becomes 1.0.
    /// </summary>
    public int VideoVolume { get => _videoVolume; set { if (Set(ref _videoVolume, Math.Clamp(value, 0, 100))) { Raise(nameof(PreviewVolume)); NotifySettingsChanged(); } } }
    public double PreviewVolume => VideoVolume / 100d;
    public string AlertAccessHint => Localization["AlertTriggerPlanHint"];
    public string SearchText { get => _searchText; set { if (Set(ref _searchText, value)) RebuildMediaRows(); } }
    public string MediaTypeFilter { get => _mediaType; set { if (Set(ref _mediaType, value)) RebuildMediaRows(); } }
    public string DurationFilter { get => _durationFilter; set { if (Set(ref _durationFilter, value)) RebuildMediaRows(); } }
    public string SourceFilter { get => _sourceFilter; set { if (Set(ref _sourceFilter, value)) RebuildMediaRows(); } }
    public IReadOnlyList<LocalizedOption> MediaTypeOptions { get; }
    public IReadOnlyList<LocalizedOption> MediaDurationOptions { get; }
    public IReadOnlyList<LocalizedOption> MediaSourceOptions { get; }
    /// <summary>
    /// Re-runs the whole filter on every read; MediaCount and HasFilteredMedia depend on it.
    /// </summary>
    public int VisibleMediaCount => FilteredMedia().Count();
    public string MediaCount => $"{VisibleMediaCount} / {MediaItems.Count}";
    public bool HasFilteredMedia => VisibleMediaCount > 0;
    /// <summary>
    /// All four filters must pass. Duration bands are Short up to 3 s, Medium over 3 up to 6, Long
    /// over 6 up to 10, and Extended over 10; for example 6.0 s is Medium and 6.5 s is Long. Items
    /// without a duration pass only "All" and "Unknown". Any source filter other than "All" or
    /// "BuiltIn" matches items whose BuiltIn is false. The selected item is sorted to the front.
    /// </summary>
    private IEnumerable<AlertMediaItemViewModel> FilteredMedia() =>
        MediaItems.Where(item =>
            (MediaTypeFilter == "All" || item.MediaType == MediaTypeFilter) &&
            (SourceFilter == "All" || (SourceFilter == "BuiltIn") == item.BuiltIn) &&
            (string.IsNullOrWhiteSpace(SearchText) || item.SearchName.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase)) &&
            (DurationFilter == "All" ||
             (DurationFilter == "Unknown" && !item.DurationSeconds.HasValue) ||
             (item.DurationSeconds is { } seconds &&
              ((DurationFilter == "Short" && seconds <= 3) ||
               (DurationFilter == "Medium" && seconds > 3 && seconds <= 6) ||
               (DurationFilter == "Long" && seconds > 6 && seconds <= 10) ||
               (DurationFilter == "Extended" && seconds > 10)))))
            .OrderByDescending(item => item.IsSelected);
    /// <summary>
    /// The current DurationMs is merged into the presets, then deduplicated and sorted, so a saved
    /// 4200 shows between 3000 and 5000. The 0 "media duration" entry is prepended and then dropped
    /// unless the selection has its own length.
    /// </summary>
    public IReadOnlyList<AlertDurationOption> DurationOptions =>
        new[] { 1000, 1500, 2300, 3000, 5000, 8000, 10000, 15000, 20000 }
            .Append(DurationMs).Distinct().Order()
            .Select(value => new AlertDurationOption(value, $"{value} ms"))
            .Prepend(new AlertDurationOption(0, Localization["AlertMediaDuration"]))
            .Where(option => option.Value != 0 || SupportsMediaDuration)
            .ToArray();
    private bool SupportsMediaDuration => SelectedMedia is { IsVideo: true } or { IsGif: true } or { IsGift: true };
    public int DurationChoice
    {
        // Reports 0 only when media duration is requested and still possible, so switching to a
        // still image falls back to the stored milliseconds.
        get => _useMediaDuration && SupportsMediaDuration ? 0 : DurationMs;
        set
        {
            // Ignored when the plan forbids customising, and 0 is refused for media without its
            // own length.
            if (!CanCustomizeAlert || (value == 0 && !SupportsMediaDuration)) return;
            _useMediaDuration = value == 0;
            // Choosing 0 leaves _durationMs untouched, so the last millisecond value is kept as a
            // fallback. Other values are clamped, for example 100 becomes 250 and 90000 becomes
            // 60000.
            if (value != 0) _durationMs = Math.Clamp(value, 250, 60000);
            // Both are raised because the DurationMs setter also routes through here.
            Raise(nameof(DurationMs)); Raise(nameof(DurationChoice));
            NotifySettingsChanged();
        }
    }
    public IReadOnlyList<LocalizedOption> AnimationOptions { get; }
    public bool CanCustomizeAlert => _runtime.CurrentPlan.CanCustomizeEventAlert;
    public bool CanUploadVideo => _runtime.CurrentPlan.CanUploadAlertVideo;
    /// <summary>
    /// Unlike the other settings, Priority is not gated by CanCustomizeAlert.
    /// </summary>
    public int Priority { get => _priority; set { if (Set(ref _priority, Math.Clamp(value, 0, 100))) NotifySettingsChanged(); } }
    /// <summary>
    /// Assigning 0 through this setter means "use media duration", not zero milliseconds.
    /// </summary>
    public int DurationMs { get => _durationMs; set => DurationChoice = value; }
    public bool ShowUsername { get => _showUsername; set { if (CanCustomizeAlert && Set(ref _showUsername, value)) NotifySettingsChanged(); } }
    public bool ShowEventName { get => _showEventName; set { if (CanCustomizeAlert && Set(ref _showEventName, value)) NotifySettingsChanged(); } }
    public bool ShowBrand => OverlayBrandingPolicy.ShowAlertLogo(_runtime.CurrentPlan);
    /// <summary>
    /// An unknown name is stored as "None" instead of being rejected; a plan without customisation
    /// leaves the value unchanged.
    /// </summary>
    public string Animation { get => _animation; set { if (CanCustomizeAlert && Set(ref _animation, AnimationValues.Contains(value) ? value : "None")) NotifySettingsChanged(); } }
    public bool IsPreparing
    {
        get => _isPreparing;
        // Changes CanEditMedia, so every command's CanExecute is refreshed as well.
        private set { if (Set(ref _isPreparing, value)) { Raise(nameof(CanEditMedia)); RefreshMediaCommands(); } }
    }
    public bool IsLoadingMedia
    {
        get => _isLoadingMedia;
        private set { if (Set(ref _isLoadingMedia, value)) { Raise(nameof(CanEditMedia)); RefreshMediaCommands(); } }
    }
    public bool CanEditMedia => CanUseAlert && !IsPreparing && !IsLoadingMedia;
    public bool HasPreparation { get => _hasPreparation; private set => Set(ref _hasPreparation, value); }
    public bool ProgressIndeterminate { get => _progressIndeterminate; private set => Set(ref _progressIndeterminate, value); }
    public int MediaProgress { get => _mediaProgress; private set => Set(ref _mediaProgress, value); }
    public string MediaStage { get => _mediaStage; private set => Set(ref _mediaStage, value); }
    public AlertMediaItemViewModel? SelectedMedia
    {
        get => _selectedMedia;
        set
        {
            // Same-item reassignment returns early, so the previous item is never deselected by
            // mistake.
            if (ReferenceEquals(_selectedMedia, value)) return;
            // The old item's IsSelected is cleared before the field changes; IsSelected drives the
            // ordering in FilteredMedia, which is why the rows are rebuilt below.
            if (_selectedMedia is not null) _selectedMedia.IsSelected = false;
            if (!Set(ref _selectedMedia, value)) return;
            if (value is not null) value.IsSelected = true;
            // The duration list and choice depend on whether the new media has its own length.
            Raise(nameof(DurationOptions));
            Raise(nameof(DurationChoice));
            RebuildMediaRows();
            NotifySettingsChanged();
        }
    }
    /// <summary>
    /// The raw text or key is stored and translated on every read, so the status follows a language
    /// change.
    /// </summary>
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    public bool HasMedia => MediaItems.Count > 0;
    public ICommand SelectMediaCommand { get; }
    public ICommand UploadImageCommand { get; }
    public ICommand UploadVideoCommand { get; }
    public ICommand UnselectCommand { get; }
    public ICommand SaveCommand { get; }

    /// <summary>
    /// True when the dialog reopened an enabled alert and the selection is that same media: the
    /// gift item if the gift image was used, otherwise the item with the saved path, compared
    /// case-insensitively.
    /// </summary>
    private bool EditingSavedMedia =>
        _original.Enabled && SelectedMedia is { } selected &&
        (selected.IsGift
            ? _original.UseGiftImage
            : !_original.UseGiftImage && selected.Path.Equals(_original.MediaPath, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// For the saved media the apply button appears only after a change. For a new selection it
    /// appears only for video, GIF or gift, because plain images are saved as soon as they are
    /// picked.
    /// </summary>
    public bool ShowApply => SelectedMedia is not null && (EditingSavedMedia ? HasChanges : SelectedMedia.IsVideo || SelectedMedia.IsGif || SelectedMedia.IsGift);
    public string ApplyLabel => Localization[EditingSavedMedia ? "SaveAlert" : "SelectImage"];
    /// <summary>
    /// Volume counts only for a video selection. The duration comparison uses 0 when the original
    /// used media duration, matching how DurationChoice reports it.
    /// </summary>
    private bool HasChanges =>
        DurationChoice != (_original.UseMediaDuration ? 0 : _original.DurationMs) || Priority != _original.Priority ||
        ShowUsername != _original.ShowUsername || ShowEventName != _original.ShowEventName ||
        Animation != _original.Animation ||
        (SelectedMedia?.IsVideo == true && VideoVolume != _original.Volume);
    private void NotifySettingsChanged()
    {
        Raise(nameof(ShowApply));
        Raise(nameof(ApplyLabel));
        RefreshMediaCommands();
    }

    /// <summary>
    /// Priority and volume come from the raw preset alert, clamped; the other settings come from
    /// the policy-adjusted configuration.
    /// </summary>
    public AlertDialogViewModel(AppRuntime runtime, PresetEventState presetEvent, Action<AlertConfiguration> saved)
        : base(runtime.Localization)
    {
        _runtime = runtime;
        _triggerType = presetEvent.Trigger.Type;
        MediaTypeOptions =
        [
            new("All", "AllTypes", Localization),
            new("Video", "FileTypeVideos", Localization),
            new("Image", "FileTypeImages", Localization),
            new("GIF", "GIF", Localization)
        ];
        MediaDurationOptions =
        [
            new("All", "AnyDuration", Localization),
            new("Short", "DurationUnder3", Localization),
            new("Medium", "Duration3to6", Localization),
            new("Long", "Duration6to10", Localization),
            new("Extended", "DurationOver10", Localization),
            new("Unknown", "DurationNotApplicable", Localization)
        ];
        MediaSourceOptions =
        [
            new("All", "AllSources", Localization),
            new("BuiltIn", "BuiltIn", Localization),
            new("Uploaded", "Uploaded", Localization)
        ];
        _saved = saved;
        _giftImage = presetEvent.Trigger.GiftImageUrl;
        _giftName = presetEvent.Trigger.GiftName;
        _priority = Math.Clamp(presetEvent.Alert.Priority, 0, 100);
        var effective = EventAlertPolicy.Effective(presetEvent.Alert, runtime.CurrentPlan, _triggerType);
        _original = effective;
        _useMediaDuration = effective.UseMediaDuration;
        _durationMs = Math.Clamp(effective.DurationMs, 250, 60000);
        _videoVolume = Math.Clamp(presetEvent.Alert.Volume, 0, 100);
        _showUsername = effective.ShowUsername;
        _showEventName = effective.ShowEventName;
        AnimationOptions =
        [
            new("Fade Zoom", "AnimationFadeZoom", Localization),
            new("Slide Up", "AnimationSlideUp", Localization),
            new("Slide Left", "AnimationSlideLeft", Localization),
            new("Pop", "AnimationPop", Localization),
            new("Bounce", "AnimationBounce", Localization),
            new("None", "AnimationNone", Localization)
        ];
        _animation = AnimationValues.Contains(effective.Animation) ? effective.Animation : "None";
        // Videos open a preview and other media clear it. A plain image that is not the saved
        // media is saved straight away, which closes the dialog.
        SelectMediaCommand = new AsyncRelayCommand(async value =>
        {
            if (value is not AlertMediaItemViewModel item) return;
            SelectMedia(item);
            if (item.IsVideo) PreviewVideo(item);
            else
            {
                VideoPreviewSource = null;
                if (!item.IsGif && !item.IsGift && !EditingSavedMedia) await SaveAsync();
            }
        }, value => CanEditMedia && value is AlertMediaItemViewModel item && (!item.IsVideo || CanUploadVideo));
        UploadImageCommand = new RelayCommand(_ => ImportImage(), _ => CanEditMedia);
        UploadVideoCommand = new AsyncRelayCommand(_ => ImportVideoAsync(), _ => CanEditMedia && CanUploadVideo);
        // Unselect is deliberately not gated by CanUseAlert, so an alert can be disabled even when
        // the plan no longer covers the trigger.
        UnselectCommand = new RelayCommand(_ => Unselect(), _ => !IsPreparing && !IsLoadingMedia);
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync(), _ => CanEditMedia && ShowApply && (SelectedMedia?.IsVideo != true || CanUploadVideo));
        RequestClose += (_, _) => _mediaCancellation.Cancel();
        Closed += (_, _) => _mediaCancellation.Cancel();
        // Passes the saved path only for an enabled, non-gift alert. The task is not awaited, and
        // LoadMediaAsync handles its own exceptions.
        LoadMediaAsync(presetEvent.Alert.Enabled && !presetEvent.Alert.UseGiftImage ? presetEvent.Alert.MediaPath : string.Empty);
    }
    /// <summary>
    /// When a different item is picked that is not the saved media, video and GIF default to media
    /// duration while other media go back to milliseconds. Gift items also get false here even
    /// though they support media duration.
    /// </summary>
    private void SelectMedia(AlertMediaItemViewModel item)
    {
        var changed = !ReferenceEquals(SelectedMedia, item);
        SelectedMedia = item;
        if (!changed || EditingSavedMedia) return;
        _useMediaDuration = item.IsVideo || item.IsGif;
        Raise(nameof(DurationChoice));
        NotifySettingsChanged();
    }
    private void PreviewVideo(AlertMediaItemViewModel item)
    {
        Status = string.Empty;
        HasPreparation = false;
        // Clearing the preview first makes the next assignment a change even when the path matches
        // the current preview.
        VideoPreviewSource = null;
        VideoPreviewSource = new Uri(Path.GetFullPath(item.Path));
        RefreshMediaCommands();
    }
    /// <summary>
    /// A null exception produces an empty message in the formatted text.
    /// </summary>
    public void ReportPreviewFailure(Exception error) => Status = string.Format(Localization["AlertVideoFailed"], error?.Message ?? string.Empty);
    private async Task LoadMediaAsync(string selectedPath)
    {
        Status = Localization["LoadingImages"];
        try
        {
            // Yields so the constructor returns before any loading starts.
            await Task.Yield();
            // Images, user videos (with thumbnail path, display name and duration read for each
            // file) and the bundled catalog are gathered off the UI thread. The token only
            // prevents the work from starting after cancellation.
            var loaded = await Task.Run(() => (_runtime.UserMedia.GetImages(), _runtime.UserMedia.GetVideos().Select(path => (path, _runtime.UserMedia.GetVideoThumbnailPath(path), _runtime.UserMedia.DisplayName(path), AudioDurationReader.ReadSeconds(path))).ToArray(), BundledAlertCatalog.Items), _mediaCancellation.Token);
            // Stops if the dialog closed while the background read was running, before any
            // collection is touched.
            _mediaCancellation.Token.ThrowIfCancellationRequested();
            // The gift's image is offered only for gift triggers and only when its URL passes the
            // public-image check.
            if (string.Equals(_triggerType, "gift", StringComparison.OrdinalIgnoreCase) && MediaSecurityPolicy.IsPublicImageUrl(_giftImage))
                MediaItems.Add(new AlertMediaItemViewModel(_giftImage, "GiftImage", null,
                    string.IsNullOrWhiteSpace(_giftName) ? Localization["UseGiftImage"] : _giftName, null, true));
            // Resulting order: gift image, user images, bundled videos, then user videos. A user
            // video's thumbnail is kept only if the file already exists.
            foreach (var path in loaded.Item1) MediaItems.Add(new AlertMediaItemViewModel(path, "Image", null, _runtime.UserMedia.DisplayName(path)));
            foreach (var bundled in loaded.Item3) MediaItems.Add(new AlertMediaItemViewModel(bundled.Path, "Video", bundled.Thumbnail, bundled.Name, bundled.Seconds, true, string.Join(" ", bundled.Aliases)));
            foreach (var (path, thumbnail, name, seconds) in loaded.Item2) MediaItems.Add(new AlertMediaItemViewModel(
                path, "Video", File.Exists(thumbnail) ? thumbnail : string.Empty, name, seconds));
            RebuildMediaRows();
            Raise(nameof(HasMedia));
            // A saved gift alert selects the gift item; otherwise the item matching the saved path
            // is selected, and an empty path leaves nothing selected.
            SelectedMedia = MediaItems.FirstOrDefault(item => _original.Enabled && _original.UseGiftImage
                ? item.IsGift
                : item.Path.Equals(selectedPath, StringComparison.OrdinalIgnoreCase));
            Status = string.Empty;
            // Set before thumbnail loading so the dialog is usable meanwhile. RebuildMediaRows
            // skipped thumbnails while this flag was true, so they are started here instead.
            IsLoadingMedia = false;
            await LoadVideoThumbnailsAsync();
        }
        catch (OperationCanceledException) when (_mediaCancellation.IsCancellationRequested) { }
        catch (Exception error) { Status = error.Message; }
        finally { IsLoadingMedia = false; }
    }
    /// <summary>
    /// Splits the visible items into rows of six; for example 14 items become rows of 6, 6 and 2.
    /// </summary>
    private void RebuildMediaRows()
    {
        MediaRows.Clear();
        var visible = FilteredMedia().ToArray();
        for (var index = 0; index < visible.Length; index += 6)
            MediaRows.Add(new AlertMediaRowViewModel(visible.Skip(index).Take(6).ToArray()));
        Raise(nameof(MediaCount));
        Raise(nameof(HasFilteredMedia));
        if (!IsLoadingMedia) _ = LoadVideoThumbnailsAsync();
    }
    /// <summary>
    /// Generation counter; each thumbnail pass takes a new number, and an older pass stops at its
    /// next item once it no longer holds the latest number.
    /// </summary>
    private int _thumbnailRequest;
    private async Task LoadVideoThumbnailsAsync()
    {
        var request = ++_thumbnailRequest;
        try
        {
            // The visible list is captured once, so later filter changes start a new pass instead
            // of altering this one.
            foreach (var item in FilteredMedia().Where(item => item.IsVideo && !item.HasPreview).ToArray())
            {
                if (_mediaCancellation.IsCancellationRequested || request != _thumbnailRequest) return;
                // WaitAsync lets cancellation abandon the wait; the thumbnail task itself is not
                // given the token.
                var thumbnail = await _runtime.UserMedia.EnsureVideoThumbnailAsync(item.Path).WaitAsync(_mediaCancellation.Token);
                if (_mediaCancellation.IsCancellationRequested) return;
                if (!string.IsNullOrWhiteSpace(thumbnail)) item.PreviewPath = thumbnail;
            }
        }
        catch (OperationCanceledException) when (_mediaCancellation.IsCancellationRequested) { }
        catch (Exception error) { Status = error.Message; }
    }
    /// <summary>
    /// The imported item is put first and selected but, unlike the select command, is not saved
    /// automatically.
    /// </summary>
    private void ImportImage()
    {
        var file = _runtime.FilePicker.PickFile(Localization["FileTypeImages"] + "|*.png;*.jpg;*.jpeg;*.webp;*.gif");
        if (string.IsNullOrWhiteSpace(file)) return;
        AlertMediaItemViewModel item;
        try { item = new AlertMediaItemViewModel(_runtime.UserMedia.ImportImage(file), "Image", null, Path.GetFileNameWithoutExtension(file)); }
        catch (Exception error) { Status = error.Message; return; }
        MediaItems.Insert(0, item); RebuildMediaRows(); SelectMedia(item);
        VideoPreviewSource = null;
        RefreshMediaCommands();
        Raise(nameof(HasMedia));
    }
    private async Task ImportVideoAsync()
    {
        // Repeats the plan check from the command's CanExecute.
        if (!CanUploadVideo) return;
        var file = _runtime.FilePicker.PickFile(Localization["FileTypeVideos"] + "|*.mp4;*.webm;*.mov;*.m4v;*.avi");
        if (string.IsNullOrWhiteSpace(file)) return;
        IsPreparing = true; Status = string.Empty;
        try
        {
            SetMediaStage("AlertVideoChecking");
            await _runtime.UserMedia.ValidateVideoAsync(file, _mediaCancellation.Token);
            SetMediaStage("AlertVideoPreparing");
            var imported = await Task.Run(() => _runtime.UserMedia.ImportVideo(file), _mediaCancellation.Token);
            // If the imported path is already listed, the existing item is reused instead of
            // adding a duplicate.
            var item = MediaItems.FirstOrDefault(existing => existing.Path.Equals(imported, StringComparison.OrdinalIgnoreCase))
                ?? new AlertMediaItemViewModel(imported, "Video", null, Path.GetFileNameWithoutExtension(file), AudioDurationReader.ReadSeconds(imported));
            if (!MediaItems.Contains(item)) { MediaItems.Insert(0, item); RebuildMediaRows(); Raise(nameof(HasMedia)); }
            SelectMedia(item);
            _ = LoadVideoThumbnailsAsync();
            PreviewVideo(item);
        }
        catch (OperationCanceledException) when (_mediaCancellation.IsCancellationRequested) { }
        catch (Exception error)
        {
            Status = string.Format(Localization["AlertVideoFailed"], error.Message);
            // The stage line switches to the retry text while HasPreparation stays true, so the
            // failure remains visible.
            MediaStage = Localization["AlertVideoRetry"];
            ProgressIndeterminate = false;
        }
        finally { IsPreparing = false; }
    }
    private async Task SaveAsync()
    {
        // Checks run in order: plan access, then a selection, then video rights; each failure sets
        // Status and returns.
        if (!CanUseAlert) { Status = AlertAccessHint; return; }
        if (SelectedMedia is null) { Status = Localization["SelectAlertMedia"]; return; }
        if (SelectedMedia.IsVideo && !CanUploadVideo) { Status = string.Format(Localization["PlanLimitReached"], "PREMIUM"); return; }
        // A video is validated again at save time, even if it was checked on import.
        if (SelectedMedia.IsVideo)
        {
            IsPreparing = true;
            Status = string.Empty;
            try
            {
                SetMediaStage("AlertVideoChecking");
                await _runtime.UserMedia.ValidateVideoAsync(SelectedMedia.Path, _mediaCancellation.Token);
                ProgressIndeterminate = false;
                MediaProgress = 100;
            }
            catch (OperationCanceledException) when (_mediaCancellation.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                Status = string.Format(Localization["AlertVideoFailed"], error.Message);
                MediaStage = Localization["AlertVideoRetry"];
                ProgressIndeterminate = false;
                return;
            }
            finally { IsPreparing = false; }
        }
        // Stops if the dialog was closed while validation was awaited.
        if (_mediaCancellation.IsCancellationRequested) return;
        // The result passes through the policy again so plan limits apply. Gift alerts store no
        // path, non-video media always get volume 100, and a GIF set to media duration stores its
        // loop length in milliseconds.
        _saved(EventAlertPolicy.Effective(new AlertConfiguration
        {
            Enabled = true,
            UseGiftImage = SelectedMedia.IsGift,
            MediaPath = SelectedMedia.IsGift ? string.Empty : SelectedMedia.Path,
            MediaKind = SelectedMedia.IsGif ? "Gif" : SelectedMedia.Kind,
            Volume = SelectedMedia.IsVideo ? VideoVolume : 100,
            DurationMs = SelectedMedia.IsGif && DurationChoice == 0
                ? GifLoopDuration.ReadMilliseconds(SelectedMedia.Path)
                : DurationMs,
            UseMediaDuration = DurationChoice == 0,
            ShowUsername = ShowUsername,
            ShowEventName = ShowEventName,
            ShowBrand = ShowBrand,
            Animation = Animation,
            Priority = Priority
        }, _runtime.CurrentPlan, _triggerType));
        Close();
    }
    /// <summary>
    /// Each stage starts as an indeterminate bar at 0 until a step reports completion.
    /// </summary>
    private void SetMediaStage(string key)
    {
        HasPreparation = true;
        MediaStage = Localization[key];
        ProgressIndeterminate = true;
        MediaProgress = 0;
    }
    /// <summary>
    /// Commands are raised by concrete type because ICommand exposes no way to signal a CanExecute
    /// change.
    /// </summary>
    private void RefreshMediaCommands()
    {
        foreach (var command in new ICommand[] { SelectMediaCommand, UploadImageCommand, UploadVideoCommand, UnselectCommand, SaveCommand })
        {
            if (command is AsyncRelayCommand asyncCommand) asyncCommand.NotifyCanExecuteChanged();
            else if (command is RelayCommand syncCommand) syncCommand.NotifyCanExecuteChanged();
        }
    }
    private void Unselect()
    {
        SelectedMedia = null;
        // Saves a disabled alert but keeps duration, animation and priority, so turning it back on
        // later keeps those settings.
        _saved(new AlertConfiguration { Enabled = false, DurationMs = DurationMs, Animation = Animation, Priority = Priority });
        Close();
    }
}
