/*
 * Backs the dialog that edits a preset's name, description and icon. Edits live in local fields
 * copied from the preset and are written back only by SaveCommand. SaveCommand ignores a blank
 * name, trims name and description, calls the saved callback and closes. Closing any other way
 * leaves the preset untouched. Browsing imports the chosen image through the runtime's user media
 * service and keeps the path it returns.
 */
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class RenamePresetDialogViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime; private readonly PresetState _preset; private readonly Action _saved;
    public string Name { get => _name; set => Set(ref _name, value); }
    private string _name;
    public string Description { get => _description; set => Set(ref _description, value); }
    private string _description;
    /// <summary>
    /// IconSource derives from IconPath, so its change is raised only when the path actually
    /// changes.
    /// </summary>
    public string IconPath { get => _iconPath; private set { if (Set(ref _iconPath, value)) Raise(nameof(IconSource)); } }
    private string _iconPath;
    /// <summary>
    /// An empty path falls back to a packaged default icon, the same one the preset card uses.
    /// </summary>
    public string IconSource => string.IsNullOrWhiteSpace(IconPath) ? "pack://application:,,,/WELVINEX;component/Assets/SystemIcons/dirt-block.png" : IconPath;
    private string _status = string.Empty;
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    public ICommand BrowseIconCommand { get; }
    public ICommand ClearIconCommand { get; }
    public ICommand SaveCommand { get; }
    public RenamePresetDialogViewModel(AppRuntime runtime, PresetState preset, Action saved) : base(runtime.Localization)
    {
        _runtime = runtime; _preset = preset; _saved = saved;
        _name = preset.Name;
        _description = preset.Description;
        _iconPath = preset.IconPath;
        BrowseIconCommand = new RelayCommand(_ => BrowseIcon());
        ClearIconCommand = new RelayCommand(_ => IconPath = string.Empty);
        SaveCommand = new RelayCommand(_ =>
        {
            if (string.IsNullOrWhiteSpace(Name)) return;
            // The preset is updated before the callback, so the refresh and save it triggers see
            // the new values.
            _preset.Name = Name.Trim(); _preset.Description = Description.Trim(); _preset.IconPath = IconPath; _saved(); Close();
        });
    }
    private void BrowseIcon()
    {
        var path = _runtime.FilePicker.PickFile(Localization["FileTypeImagesAndGif"] + "|*.png;*.jpg;*.jpeg;*.webp;*.gif");
        if (path is null) return;
        // Success clears any earlier error; on failure the previous icon path is kept.
        try { IconPath = _runtime.UserMedia.ImportImage(path); Status = string.Empty; } catch (Exception exception) { Status = exception.Message; }
    }
}
