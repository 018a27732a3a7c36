/*
 * Image assets for a selection grid, each carrying its file path, a preview source, a display name
 * and usage flags, with rows grouping items for layout.
 */
namespace CybeRia.Wpf.ViewModels;

public sealed class ImageAssetViewModel : ObservableObject
{
    private bool _isSelected;
    public ImageAssetViewModel(
        string path,
        bool selected,
        bool isUsed,
        string? name = null,
        bool isDeletable = true,
        string? thumbnail = null,
        string? contentKey = null)
    {
        Path = path;
        // Falls back to the full image path when no thumbnail is supplied, and uses the file name
        // when no display name is given.
        PreviewPath = string.IsNullOrWhiteSpace(thumbnail) ? path : thumbnail;
        ContentKey = contentKey ?? "";
        Name = string.IsNullOrWhiteSpace(name) ? global::System.IO.Path.GetFileName(path) : name;
        _isSelected = selected;
        IsUsed = isUsed;
        IsDeletable = isDeletable;
    }
    public string Path { get; }
    public string PreviewPath { get; }
    public string ContentKey { get; }
    public string Name { get; }
    public bool IsUsed { get; }
    public bool IsDeletable { get; }
    /// <summary>
    /// Only the selection can change after construction, so it alone raises change notifications.
    /// </summary>
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

/// <summary>
/// Holds one row's worth of assets. How items are split into rows is decided by whoever builds the
/// list.
/// </summary>
public sealed class ImageAssetRowViewModel
{
    public ImageAssetRowViewModel(IReadOnlyList<ImageAssetViewModel> items) => Items = items;
    public IReadOnlyList<ImageAssetViewModel> Items { get; }
}
