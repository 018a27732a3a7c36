/*
 * Drives an image-picker dialog that lists the user's media images plus plugin illustration
 * images, lets the user delete unused local images, and passes the chosen path to a callback. The
 * constructor starts loading without awaiting it. Loading gathers local images off the UI thread,
 * appends plugin images whose content key is not already listed, then fills Items and groups them
 * into rows of seven. Choosing an image first imports it: remote URLs are downloaded and existing
 * files are imported deduplicated. Only then is the callback invoked and the dialog closed. The
 * _isClosed flag is set by the Closed event and checked after awaits, so results arriving after
 * close are dropped.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class ImageLibraryDialogViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;
    /// <summary>
    /// Receives the final imported path, invoked once just before Close on a successful save.
    /// </summary>
    private readonly Action<string> _selected;
    private bool _isLoading = true;
    private string _status = string.Empty;
    private ImageAssetViewModel? _selectedImage;
    private bool _isClosed;

    public ImageLibraryDialogViewModel(AppRuntime runtime, string current, Action<string> selected)
        : base(runtime.Localization)
    {
        _runtime = runtime;
        _selected = selected;
        // Every async path checks _isClosed after its awaits, so a dialog closed mid-load or
        // mid-import neither updates its lists nor calls the callback.
        Closed += (_, _) => _isClosed = true;
        // Selecting both sets the selection and saves immediately; arguments that are not an
        // ImageAssetViewModel are ignored.
        SelectCommand = new AsyncRelayCommand(async value =>
        {
            if (value is not ImageAssetViewModel image)
                return;
            SelectedImage = image;
            await SaveAsync();
        });
        DeleteImageCommand = new AsyncRelayCommand(value => DeleteImageAsync(value as ImageAssetViewModel));
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        // Not awaited; LoadImagesAsync catches its own exceptions and reports them through Status,
        // and its finally block clears IsLoading.
        _ = LoadImagesAsync(current);
    }

    public ObservableCollection<ImageAssetViewModel> Items { get; } = [];

    /// <summary>
    /// Items split into chunks of seven by RebuildRows, so it must be rebuilt whenever Items
    /// changes.
    /// </summary>
    public ObservableCollection<ImageAssetRowViewModel> Rows { get; } = [];

    public ImageAssetViewModel? SelectedImage
    {
        get => _selectedImage;
        set
        {
            // This check must come first: otherwise reassigning the current image would clear its
            // IsSelected flag below and then return early from Set, leaving it unhighlighted.
            if (ReferenceEquals(_selectedImage, value))
                return;
            if (_selectedImage is not null)
                _selectedImage.IsSelected = false;
            if (!Set(ref _selectedImage, value))
                return;
            if (value is not null)
                value.IsSelected = true;
        }
    }
    public bool HasImages => Items.Count > 0;

    public bool IsLoading
    {
        get => _isLoading;
        private set => Set(ref _isLoading, value);
    }

    public string Status
    {
        // Stored untranslated and translated on every read.
        get => Localization.TranslateText(_status);
        private set => SetLocalized(ref _status, value);
    }

    public ICommand SelectCommand { get; }

    public ICommand DeleteImageCommand { get; }

    public ICommand SaveCommand { get; }

    private async Task LoadImagesAsync(string current)
    {
        Status = Localization["LoadingImages"];
        try
        {
            // Runs in the background: the path equal to current (ignoring case) is ordered first
            // before DistinctMedia runs, and content keys are computed in the same pass.
            var snapshot = await Task.Run(() => UserMediaStore.DistinctMedia(
                    _runtime.UserMedia.GetImages()
                        .OrderByDescending(path => path.Equals(current, StringComparison.OrdinalIgnoreCase)))
                .Select(path => (path, UserMediaStore.ContentKey(path)))
                .ToArray());
            if (_isClosed)
                return;
            // Each image is flagged selected when it equals current ignoring case, and flagged
            // used when any preset references it.
            var loaded = snapshot.Select(item => new ImageAssetViewModel(
                    item.path,
                    item.path.Equals(current, StringComparison.OrdinalIgnoreCase),
                    IsImageUsed(item.path),
                    contentKey: item.Item2))
                .ToList();
            // Plugin images are appended to the same list before Items is touched, so the bound
            // collection is filled in one go.
            await LoadPluginImagesAsync(current, loaded);
            if (_isClosed)
                return;
            foreach (var item in loaded)
                Items.Add(item);
            RebuildRows();
            // ??= keeps a selection already made by LoadPluginImagesAsync for a duplicate of
            // current; otherwise it picks the first item flagged selected.
            SelectedImage ??= Items.FirstOrDefault(item => item.IsSelected);
            // Clears the loading message only if nothing else, such as a plugin error, replaced it
            // meanwhile.
            if (Status == Localization["LoadingImages"])
                Status = string.Empty;
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadPluginImagesAsync(string current, List<ImageAssetViewModel> loaded)
    {
        try
        {
            // Failures here are caught locally, so local images still show and the error goes to
            // Status.
            var plugins = await _runtime.Account.LoadPluginCatalogAsync();
            if (_isClosed)
                return;
            // Seeded with the local paths; existing.Add in the filter below returns false for any
            // path already seen, dropping candidates that repeat a local path or each other.
            var existing = loaded.Select(item => item.Path).ToHashSet(StringComparer.Ordinal);
            // Maps each content key to the first item carrying it, so plugin images with identical
            // content to an already listed image are skipped.
            var contentItems = loaded
                .Where(item => !string.IsNullOrWhiteSpace(item.ContentKey))
                .GroupBy(item => item.ContentKey!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            // A command's blank illustration URL falls back to its plugin's illustration URL.
            var candidates = plugins.SelectMany(plugin => plugin.Commands.Select(command => (
                    Path: string.IsNullOrWhiteSpace(command.IllustrationUrl) ? plugin.IllustrationUrl : command.IllustrationUrl,
                    Hash: command.IllustrationSha256,
                    Thumbnail: command.ThumbnailUrl,
                    Name: $"{plugin.Name} · {command.LibraryName}")))
                .Where(item => !string.IsNullOrWhiteSpace(item.Path) && existing.Add(item.Path))
                .OrderByDescending(item => item.Path.Equals(current, StringComparison.Ordinal))
                .ToArray();
            // Cached keys are looked up in the background for every candidate but used only where
            // the command declares no SHA-256.
            var cachedKeys = await Task.Run(() => candidates.ToDictionary(
                item => item.Path,
                item => RemoteImageStore.Shared.CachedContentKey(item.Path),
                StringComparer.Ordinal));
            foreach (var candidate in candidates)
            {
                if (_isClosed)
                    return;
                // A declared hash is upper-cased because keys are compared ordinally.
                var contentKey = string.IsNullOrWhiteSpace(candidate.Hash)
                    ? cachedKeys[candidate.Path]
                    : candidate.Hash.ToUpperInvariant();
                // A duplicate is not added; if the candidate is the current path, the already
                // listed equivalent becomes the selection instead.
                if (contentKey is not null && contentItems.TryGetValue(contentKey, out var duplicate))
                {
                    if (candidate.Path.Equals(current, StringComparison.Ordinal))
                        SelectedImage = duplicate;
                    continue;
                }
                var image = new ImageAssetViewModel(
                    candidate.Path,
                    candidate.Path.Equals(current, StringComparison.Ordinal),
                    false,
                    candidate.Name,
                    isDeletable: false,
                    thumbnail: candidate.Thumbnail,
                    contentKey: contentKey);
                loaded.Add(image);
                // Registering the key lets later candidates with the same content be skipped.
                if (contentKey is not null)
                    contentItems[contentKey] = image;
            }
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
    }

    private async Task SaveAsync()
    {
        if (_isClosed || SelectedImage is null)
            return;
        Status = Localization["LoadingImages"];
        try
        {
            var path = SelectedImage.Path;
            // An http or https URL is downloaded into user media, an existing local file is
            // imported deduplicated, and any other path is passed on unchanged.
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
                path = await _runtime.UserMedia.ImportRemoteImageAsync(path);
            else if (File.Exists(path))
                path = _runtime.UserMedia.ImportImageDeduplicated(path);
            if (_isClosed)
                return;
            _selected(path);
            Close();
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
    }

    /// <summary>
    /// An image is in use when any preset's icon, overlay background, event image, event
    /// background, gift image or non-video alert media resolves to the same full path.
    /// </summary>
    private bool IsImageUsed(string path) => _runtime.State.Presets.Any(preset =>
        PathsEqual(preset.IconPath, path) ||
        PathsEqual(preset.OverlayBackgroundImagePath, path) ||
        preset.Events.Any(item =>
            PathsEqual(item.Function.ImagePath, path) ||
            PathsEqual(item.Function.BackgroundPath, path) ||
            PathsEqual(item.Trigger.GiftImageUrl, path) ||
            (!item.Alert.MediaKind.Equals("Video", StringComparison.OrdinalIgnoreCase) && PathsEqual(item.Alert.MediaPath, path))));

    private async Task DeleteImageAsync(ImageAssetViewModel? item)
    {
        if (item is null)
            return;
        // Plugin images are built with isDeletable false, so they are ignored here without a
        // message.
        if (!item.IsDeletable)
            return;
        // IsUsed was computed once at load time.
        if (item.IsUsed)
        {
            Status = Localization["MediaInUseDeleteBlocked"];
            return;
        }
        try
        {
            _runtime.UserMedia.DeleteImage(item.Path);
            // The selection is cleared before removal so it never points at an item no longer
            // listed.
            if (ReferenceEquals(SelectedImage, item))
                SelectedImage = null;
            Items.Remove(item);
            RebuildRows();
            Status = string.Format(Localization["ImageDeleted"], item.Name);
            // Persists runtime state after the deletion.
            await _runtime.SaveAsync();
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
    }

    private void RebuildRows()
    {
        Rows.Clear();
        // Example: 15 items give rows of 7, 7 and 1.
        for (var index = 0; index < Items.Count; index += 7)
            Rows.Add(new ImageAssetRowViewModel(Items.Skip(index).Take(7).ToArray()));
        // HasImages is computed from Items, so its change is raised explicitly here.
        Raise(nameof(HasImages));
    }

    private static bool PathsEqual(string? left, string? right)
    {
        // Blank paths never match, not even each other.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;
        try
        {
            // GetFullPath resolves relative paths before the case-insensitive compare; any path it
            // rejects counts as not equal.
            return Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
