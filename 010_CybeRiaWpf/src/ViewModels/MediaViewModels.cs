/*
 * View models for alert media pickers: each item derives its display name, media type, duration
 * label and preview from its path and kind, and tracks selection; a row wraps a fixed list of
 * items for grid display.
 */
using System.IO;

namespace CybeRia.Wpf.ViewModels;

public sealed class AlertMediaItemViewModel : ObservableObject
{
    private bool _isSelected;
    private string? _previewPath;

    public AlertMediaItemViewModel(string path, string kind, string? previewPath = null, string? name = null,
        double? seconds = null, bool builtIn = false, string? searchName = null)
    {
        Path = path;
        Kind = kind;
        Name = name ?? System.IO.Path.GetFileNameWithoutExtension(path);
        SearchName = searchName ?? Name;
        BuiltIn = builtIn;
        DurationSeconds = seconds;
        // Videos default to an empty preview, so HasPreview is false until one is assigned; other
        // kinds preview their own file.
        _previewPath = previewPath ?? (kind == "Video" ? string.Empty : path);
    }

    public string Path { get; }
    public string Kind { get; }
    public string Name { get; }
    public string SearchName { get; }
    public bool BuiltIn { get; }
    /// <summary>
    /// Example: "clip.GIF" of kind "Image" reports "GIF"; any other extension reports Kind.
    /// </summary>
    public string MediaType => System.IO.Path.GetExtension(Path).Equals(".gif", StringComparison.OrdinalIgnoreCase) ? "GIF" : Kind;
    public double? DurationSeconds { get; }
    /// <summary>
    /// Example: 3.0 gives "3 s", 2.5 gives "2.5 s", null gives a dash.
    /// </summary>
    public string DurationLabel => DurationSeconds is { } seconds ? $"{seconds:0.#} s" : "—";
    public bool IsVideo => Kind == "Video";
    /// <summary>
    /// Gift images are excluded even when the path ends in .gif.
    /// </summary>
    public bool IsGif => !IsGift && Path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
    public bool IsGift => Kind == "GiftImage";

    public string? PreviewPath
    {
        get => _previewPath;
        set
        {
            // HasPreview depends on PreviewPath, so it is raised only when the value actually
            // changes.
            if (Set(ref _previewPath, value))
                Raise(nameof(HasPreview));
        }
    }

    /// <summary>
    /// Gift previews count without a file on disk; any other kind needs its preview file to exist.
    /// </summary>
    public bool HasPreview => !string.IsNullOrWhiteSpace(PreviewPath) && (File.Exists(PreviewPath) || IsGift);

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

public sealed class AlertMediaRowViewModel
{
    public AlertMediaRowViewModel(IReadOnlyList<AlertMediaItemViewModel> items) => Items = items;

    public IReadOnlyList<AlertMediaItemViewModel> Items { get; }
}
