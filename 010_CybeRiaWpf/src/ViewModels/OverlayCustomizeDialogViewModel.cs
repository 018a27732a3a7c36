/*
 * Edits one overlay widget's appearance in a dialog. The constructor copies every setting from the
 * OverlayWidgetSettings into private fields, and the dialog changes only those copies. Save checks
 * the three colors, writes the values back, calls the saved callback, starts a runtime save and
 * closes. Each appearance setter raises PreviewUrl, a query string built from the current values,
 * and a PropertyChanged handler turns that into a PreviewOverridesJson refresh, so a live preview
 * follows edits before anything is saved. Sound choices are loaded only for widget keys that
 * support sound, and the seven show flags cannot all be turned off.
 */
using System.Security.Cryptography;
using CybeRia.Core;
using CybeRia.Infrastructure;
using CybeRia.Wpf.Services;
using Microsoft.Web.WebView2.Wpf;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CybeRia.Wpf.ViewModels;

public sealed class OverlayCustomizeDialogViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;
    private readonly OverlayWidgetSettings _model;
    private readonly Action _saved;
    private string _style;
    private string _title;
    private string _fontFamily;
    private string _textColor;
    private string _backgroundColor;
    private string _accentColor;
    private string _imagePath;
    private bool _showWinCount;
    private bool _showLiveDuration;
    private bool _showTotalFollows;
    private bool _showTotalCoins;
    private bool _showTotalLikes;
    private bool _showViewerCount;
    private bool _showCountdown;
    private string _status = string.Empty;

    public ObservableCollection<MediaAsset> SoundOptions { get; } = [];

    public OverlayCustomizeDialogViewModel(AppRuntime runtime, OverlayWidgetSettings model, Action saved)
        : base(runtime.Localization)
    {
        _runtime = runtime;
        _model = model;
        _saved = saved;
        _title = model.Title;
        _style = model.Style;
        _fontFamily = OverlayCardAppearance.Font(model.FontFamily);
        _textColor = model.TextColor;
        _backgroundColor = model.BackgroundColor;
        _accentColor = model.AccentColor;
        _imagePath = model.ImagePath;
        _showWinCount = model.ShowWinCount;
        _showLiveDuration = model.ShowLiveDuration;
        _showTotalFollows = model.ShowTotalFollows;
        _showTotalCoins = model.ShowTotalCoins;
        _showTotalLikes = model.ShowTotalLikes;
        _showViewerCount = model.ShowViewerCount;
        _showCountdown = model.ShowCountdown;
        _showFunctionName = model.ShowFunctionName;
        _soundEnabled = model.SoundEnabled;
        _soundVolume = model.SoundVolume;
        // The sound list and current sound are resolved only for keys that support sound;
        // otherwise SoundOptions stays empty and SelectedSound null, and Save then stores
        // SoundEnabled as false.
        if (SupportsSound)
        {
            foreach (var item in AudioAssetCatalog.Load(runtime)) SoundOptions.Add(item);
            _selectedSound = AudioAssetCatalog.ResolveOverlay(runtime, model);
        }
        var styles = OverlayWidgetStyles.For(model.Key);
        _style = OverlayWidgetStyles.Normalize(model.Key, _style);
        // Each option's label key comes from StyleLabelKey, so "Circular Goal" gets the key
        // "StyleCircularGoal"; the style field was already passed through Normalize for this
        // widget key on the line before.
        StyleOptions = styles.Select(value => new LocalizedOption(value, StyleLabelKey(value), Localization)).ToArray();
        // Each palette lists text, background and accent colors in that order, and
        // ApplyPaletteCommand copies all three at once.
        PaletteOptions =
        [
            new OverlayPaletteOption("PaletteCyber", "#FFFFFF", "#07111F", "#30AFFF", Localization),
            new OverlayPaletteOption("PaletteCandy", "#FFFFFF", "#211526", "#F08FC7", Localization),
            new OverlayPaletteOption("PaletteMint", "#D8FFC5", "#0D211A", "#21C97A", Localization),
            new OverlayPaletteOption("PaletteSunset", "#FFF4DF", "#2A1015", "#FF7657", Localization),
            new OverlayPaletteOption("PaletteRoyal", "#FFFFFF", "#17112B", "#9B7BFF", Localization),
            new OverlayPaletteOption("PaletteMono", "#FFFFFF", "#161616", "#BFC9D8", Localization),
            new OverlayPaletteOption("PaletteChampionship", "#FFFFFF", "#080A0D", "#F6B817", Localization),
            new OverlayPaletteOption("PaletteArctic", "#F5FBFF", "#06111D", "#77CFFF", Localization),
            new OverlayPaletteOption("PaletteCrimson", "#FFFFFF", "#17090D", "#FF496A", Localization),
            new OverlayPaletteOption("PaletteEmerald", "#F3FFF8", "#071711", "#27DA89", Localization)
        ];
        // Expects a "target|color" string, so "background|#07111F" sets BackgroundColor; any
        // target other than text or background sets AccentColor, and input that does not split
        // into exactly two parts, such as null or "a|b|c", is ignored.
        SetColorCommand = new RelayCommand(value =>
        {
            var parts = value?.ToString()?.Split('|');
            if (parts is not { Length: 2 }) return;
            if (parts[0] == "text") TextColor = parts[1];
            else if (parts[0] == "background") BackgroundColor = parts[1];
            else AccentColor = parts[1];
        });
        ApplyPaletteCommand = new RelayCommand(value =>
        {
            if (value is not OverlayPaletteOption palette) return;
            TextColor = palette.TextColor;
            BackgroundColor = palette.BackgroundColor;
            AccentColor = palette.AccentColor;
        });
        TestSoundCommand = new AsyncRelayCommand(_ => TestSoundAsync());
        UploadSoundCommand = new AsyncRelayCommand(_ => UploadSoundAsync());
        // Clearing the sound also turns sound off, so a later Save stores SoundEnabled false and
        // empty asset id and file name.
        ClearSoundCommand = new RelayCommand(_ =>
        {
            SelectedSound = null;
            SoundEnabled = false;
        });
        UploadImageCommand = new RelayCommand(_ => UploadImage());
        // Writes the field directly instead of through a setter, so only OverlayImageSource is
        // raised; the handler below then refreshes PreviewOverridesJson, which falls back to the
        // built-in crown image for an empty path.
        ClearImageCommand = new RelayCommand(_ =>
        {
            _imagePath = string.Empty;
            Raise(nameof(OverlayImageSource));
        });
        SaveCommand = new RelayCommand(_ => Save());
        // Every setter that raises PreviewUrl, and every image change that raises
        // OverlayImageSource, reaches this handler, which keeps PreviewOverridesJson in step with
        // the other preview values.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(PreviewUrl) or nameof(OverlayImageSource))
                Raise(nameof(PreviewOverridesJson));
        };
    }

    public AppRuntime PreviewRuntime => _runtime;
    public string PreviewSnapshotKey => "customize-" + _model.Key;
    /// <summary>
    /// Serializes the unsaved dialog values under the same names PreviewUrl uses as query
    /// parameters, with booleans as JSON true or false rather than 1 or 0; a blank image path maps
    /// to a built-in asset, any other path to the runtime's preview media URL for the stored file.
    /// </summary>
    public string PreviewOverridesJson => JsonSerializer.Serialize(new
    {
        title = Title,
        style = Style,
        font = FontFamily,
        text = TextColor,
        background = BackgroundColor,
        color = AccentColor,
        image = string.IsNullOrWhiteSpace(_imagePath) ? "/assets/system/win-crown.png" : _runtime.PreviewMediaUrl(_imagePath),
        showWin = ShowWinCount,
        showTime = ShowLiveDuration,
        showFollows = ShowTotalFollows,
        showCoins = ShowTotalCoins,
        showLikes = ShowTotalLikes,
        showViewers = ShowViewerCount,
        showCountdown = ShowCountdown,
        showFunctionName = ShowFunctionName
    });

    public string OverlayName => Localization[OverlayNameKey(_model.Key)];
    public string Title
    {
        get => _title;
        set { if (Set(ref _title, value)) Raise(nameof(PreviewUrl)); }
    }
    public IReadOnlyList<LocalizedOption> StyleOptions { get; }
    public IReadOnlyList<string> FontOptions => OverlayCardAppearance.Fonts;
    public string Style
    {
        get => _style;
        set { if (Set(ref _style, value)) { Raise(nameof(PreviewUrl)); Raise(nameof(PreviewHeight)); } }
    }
    public string FontFamily
    {
        get => _fontFamily;
        set { if (Set(ref _fontFamily, value)) Raise(nameof(PreviewUrl)); }
    }
    public string TextColor
    {
        get => _textColor;
        set { if (Set(ref _textColor, value)) Raise(nameof(PreviewUrl)); }
    }
    public string BackgroundColor
    {
        get => _backgroundColor;
        set { if (Set(ref _backgroundColor, value)) Raise(nameof(PreviewUrl)); }
    }
    public string AccentColor
    {
        get => _accentColor;
        set { if (Set(ref _accentColor, value)) Raise(nameof(PreviewUrl)); }
    }
    public bool IsWinCount => _model.Key == "win-count";
    public bool IsSmartBar => _model.Key == "smart-bar";
    public bool IsGacha => _model.Key == "gacha";
    public bool SupportsSound => OverlayWidgetStyles.SupportsSound(_model.Key);
    private bool _showFunctionName;
    /// <summary>
    /// Raises PreviewUrl, whose showFunctionName flag it sets; the handler above then refreshes the
    /// overrides JSON.
    /// </summary>
    public bool ShowFunctionName { get => _showFunctionName; set { if (Set(ref _showFunctionName, value)) Raise(nameof(PreviewUrl)); } }

    /// <summary>
    /// Feeds the dialog's own image display; a path that is set but no longer exists on disk falls
    /// back to the packaged crown icon, whereas PreviewOverridesJson checks only for a blank path.
    /// </summary>
    public string OverlayImageSource => !string.IsNullOrWhiteSpace(_imagePath) && File.Exists(_imagePath)
        ? _imagePath
        : "/WELVINEX;component/Assets/SystemIcons/win-crown.png";

    /// <summary>
    /// All seven flags go through SetSmartBarOption, so turning one off is refused when it is the
    /// last one on, whatever the widget key.
    /// </summary>
    public bool ShowWinCount { get => _showWinCount; set => SetSmartBarOption(ref _showWinCount, value, nameof(ShowWinCount)); }
    public bool ShowLiveDuration { get => _showLiveDuration; set => SetSmartBarOption(ref _showLiveDuration, value, nameof(ShowLiveDuration)); }
    public bool ShowTotalFollows { get => _showTotalFollows; set => SetSmartBarOption(ref _showTotalFollows, value, nameof(ShowTotalFollows)); }
    public bool ShowTotalCoins { get => _showTotalCoins; set => SetSmartBarOption(ref _showTotalCoins, value, nameof(ShowTotalCoins)); }
    public bool ShowTotalLikes { get => _showTotalLikes; set => SetSmartBarOption(ref _showTotalLikes, value, nameof(ShowTotalLikes)); }
    public bool ShowViewerCount { get => _showViewerCount; set => SetSmartBarOption(ref _showViewerCount, value, nameof(ShowViewerCount)); }
    public bool ShowCountdown { get => _showCountdown; set => SetSmartBarOption(ref _showCountdown, value, nameof(ShowCountdown)); }
    private bool _soundEnabled;
    public bool SoundEnabled { get => _soundEnabled; set => Set(ref _soundEnabled, value); }
    private MediaAsset? _selectedSound;
    public MediaAsset? SelectedSound { get => _selectedSound; set => Set(ref _selectedSound, value); }
    private int _soundVolume;
    /// <summary>
    /// Out-of-range input is clamped before Set compares it, so 150 is stored as 100 and -5 as 0.
    /// </summary>
    public int SoundVolume { get => _soundVolume; set => Set(ref _soundVolume, Math.Clamp(value, 0, 100)); }
    public IReadOnlyList<OverlayPaletteOption> PaletteOptions { get; }

    public string Status
    {
        // The stored text goes through TranslateText on every read rather than once when it is
        // set.
        get => Localization.TranslateText(_status);
        private set => SetLocalized(ref _status, value);
    }

    public string PreviewUrl
    {
        get
        {
            // The base widget URI is cut by GetLeftPart to everything up to and including its
            // query; the dialog values are appended as extra parameters, strings escaped and
            // booleans as 1 or 0, and the original fragment is put back at the end.
            var uri = _runtime.LocalAlerts.GetWidgetUri(_model.Key, true);
            var original = uri.GetLeftPart(UriPartial.Query);
            return $"{original}&style={Uri.EscapeDataString(Style)}&font={Uri.EscapeDataString(FontFamily)}" +
                   $"&title={Uri.EscapeDataString(Title)}&text={Uri.EscapeDataString(TextColor)}" +
                   $"&background={Uri.EscapeDataString(BackgroundColor)}&color={Uri.EscapeDataString(AccentColor)}" +
                   $"&showWin={Flag(ShowWinCount)}&showTime={Flag(ShowLiveDuration)}" +
                   $"&showFollows={Flag(ShowTotalFollows)}&showCoins={Flag(ShowTotalCoins)}" +
                   $"&showLikes={Flag(ShowTotalLikes)}&showViewers={Flag(ShowViewerCount)}" +
                   $"&showCountdown={Flag(ShowCountdown)}&showFunctionName={Flag(ShowFunctionName)}" +
                   uri.Fragment;
        }
    }

    /// <summary>
    /// The when clause covers both keys in the likes/follow arm, so either key gets 420 only with
    /// the Circular Goal or Arc Goal style and 230 otherwise; gacha gets 480 for Style 2 to Style 5
    /// and 300 for any other style. The Style setter raises this property when it changes.
    /// </summary>
    public double PreviewHeight => _model.Key switch
    {
        "win-count" => 510,
        "top-gift" or "top-streak" => 420,
        "top-likes" or "top-donators" => 460,
        "gacha" when Style is "Style 2" or "Style 3" or "Style 4" or "Style 5" => 480,
        "gacha" => 300,
        "likes" or "follow" when Style is "Circular Goal" or "Arc Goal" => 420,
        "chat-command" => 260,
        _ => 230
    };

    public ICommand SetColorCommand { get; }
    public ICommand ApplyPaletteCommand { get; }
    public ICommand TestSoundCommand { get; }
    public ICommand UploadSoundCommand { get; }
    public ICommand ClearSoundCommand { get; }
    public ICommand UploadImageCommand { get; }
    public ICommand ClearImageCommand { get; }
    public ICommand SaveCommand { get; }

    private void Save()
    {
        // Nothing is written when any of the three colors fails ValidColor; the status message is
        // shown and the dialog stays open.
        if (!ValidColor(TextColor) || !ValidColor(BackgroundColor) || !ValidColor(AccentColor))
        {
            Status = Localization["OverlayColorInvalid"];
            return;
        }

        // Only the title is trimmed before storing; the other strings are copied as they are.
        _model.Title = Title.Trim();
        _model.Style = Style;
        _model.FontFamily = FontFamily;
        _model.TextColor = TextColor;
        _model.BackgroundColor = BackgroundColor;
        _model.AccentColor = AccentColor;
        _model.ImagePath = _imagePath;
        _model.ShowWinCount = ShowWinCount;
        _model.ShowLiveDuration = ShowLiveDuration;
        _model.ShowTotalFollows = ShowTotalFollows;
        _model.ShowTotalCoins = ShowTotalCoins;
        _model.ShowTotalLikes = ShowTotalLikes;
        _model.ShowViewerCount = ShowViewerCount;
        _model.ShowCountdown = ShowCountdown;
        _model.ShowFunctionName = ShowFunctionName;
        // Sound counts as enabled only when the widget supports sound, the toggle is on and a
        // sound is chosen; asset id and file name become empty strings when none is chosen.
        _model.SoundEnabled = SupportsSound && SoundEnabled && SelectedSound is not null;
        _model.SoundAssetId = SelectedSound?.Id ?? string.Empty;
        _model.SoundFileName = SelectedSound?.SourcePath ?? string.Empty;
        _model.SoundVolume = SoundVolume;
        // The caller's callback runs after the model is updated, then the runtime save is started
        // without awaiting it, so Close runs at once and does not wait for the save to finish.
        _saved();
        _ = _runtime.SaveAsync();
        Close();
    }

    private async Task TestSoundAsync()
    {
        var path = SelectedSound?.SourcePath;
        // Sets a status message and plays nothing when no sound is chosen or its file is missing
        // on disk.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            Status = Localization["OverlaySoundMissing"];
            return;
        }
        // Scales the dialog volume by the global effects volume as a percentage, so 80 and 50 give
        // 40, then clamps the result to 0 to 100.
        var volume = Math.Clamp(SoundVolume * _runtime.State.Settings.EffectsVolume / 100, 0, 100);
        await _runtime.Audio.PlayAsync(path, volume);
        Status = Localization["OverlaySoundPlayed"];
    }

    private async Task UploadSoundAsync()
    {
        // A cancelled picker returns null and leaves everything unchanged.
        var path = _runtime.FilePicker.PickFile(Localization["FileTypeAudio"] + "|*.mp3;*.wav;*.ogg;*.m4a;*.wma");
        if (path is null) return;
        try
        {
            // The stored path returned by the import, not the picked path, becomes SourcePath; the
            // asset joins the shared audio library, goes first in SoundOptions, becomes selected
            // with sound on, and the state is saved. Any exception only sets Status to its
            // message, and steps already done are kept.
            var stored = _runtime.UserMedia.ImportAudio(path);
            var asset = new MediaAsset { Name = Path.GetFileName(path), SourcePath = stored, BuiltIn = false };
            _runtime.State.AudioLibrary.Add(asset);
            SoundOptions.Insert(0, asset);
            SelectedSound = asset;
            SoundEnabled = true;
            await _runtime.SaveAsync();
        }
        catch (Exception exception) { Status = exception.Message; }
    }

    private void UploadImage()
    {
        var path = _runtime.FilePicker.PickFile(Localization["FileTypeImagesAndGif"] + "|*.png;*.jpg;*.jpeg;*.webp;*.gif");
        if (path is null) return;
        try
        {
            // The imported copy's path replaces _imagePath here, but reaches the model only on
            // Save.
            _imagePath = _runtime.UserMedia.ImportImage(path);
            Raise(nameof(OverlayImageSource));
            Status = Localization["OverlayImageReady"];
        }
        catch (Exception exception) { Status = exception.Message; }
    }

    private void SetSmartBarOption(ref bool field, bool value, string propertyName)
    {
        // An unchanged value returns early without raising anything or clearing Status.
        if (field == value) return;
        // Refuses to turn off the last enabled item: when only ShowWinCount is on, setting it
        // false is rejected because EnabledSmartBarItems returns 1. The property is still raised
        // so a bound control reads back the unchanged true.
        if (!value && EnabledSmartBarItems() <= 1)
        {
            Status = Localization["SmartBarMinimumOne"];
            Raise(propertyName);
            return;
        }
        field = value;
        Raise(propertyName);
        Raise(nameof(PreviewUrl));
        Status = string.Empty;
    }

    /// <summary>
    /// Counts all seven flags as they stand before the requested change is applied.
    /// </summary>
    private int EnabledSmartBarItems() => new[]
        { ShowWinCount, ShowLiveDuration, ShowTotalFollows, ShowTotalCoins, ShowTotalLikes, ShowViewerCount, ShowCountdown }.Count(value => value);

    private static int Flag(bool value) => value ? 1 : 0;
    private static bool ValidColor(string value)
    {
        // A value accepted by OverlayColorMix.Find passes first; otherwise it must parse with
        // WPF's ColorConverter, and after a parse exception only "Transparent", in any letter
        // case, is accepted.
        if (OverlayColorMix.Find(value) is not null) return true;
        try { ColorConverter.ConvertFromString(value); return true; }
        catch { return value.Equals("Transparent", StringComparison.OrdinalIgnoreCase); }
    }
    private static string StyleLabelKey(string value) => "Style" + new string(value.Where(char.IsLetterOrDigit).ToArray());
    /// <summary>
    /// Any key not listed, including an unknown one, maps to the chat command name key.
    /// </summary>
    private static string OverlayNameKey(string key) => key switch
    {
        "likes" => "OverlayLikes",
        "follow" => "OverlayFollow",
        "top-gift" => "OverlayTopGift",
        "top-streak" => "OverlayTopStreak",
        "countdown" => "OverlayCountdown",
        "win-count" => "OverlayWinCount",
        "smart-bar" => "OverlaySmartBar",
        "gacha" => "OverlayGacha",
        "top-donators" => "OverlayTopDonators",
        "top-likes" => "OverlayTopLikes",
        _ => "OverlayChatCommand"
    };
}

/// <summary>
/// Holds one preset palette; Name is looked up from NameKey on each read rather than stored.
/// </summary>
public sealed class OverlayPaletteOption : LocalizedViewModel
{
    public string NameKey { get; }
    public string Name => Localization[NameKey];
    public string TextColor { get; }
    public string BackgroundColor { get; }
    public string AccentColor { get; }
    public OverlayPaletteOption(string nameKey, string textColor, string backgroundColor, string accentColor, LocalizationManager localization)
        : base(localization)
    {
        NameKey = nameKey;
        TextColor = textColor;
        BackgroundColor = backgroundColor;
        AccentColor = accentColor;
    }
}
