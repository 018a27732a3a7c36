/*
 * A view model for an overlay settings dialog that copies a preset's overlay appearance into
 * private fields and lets bound controls edit them. Setters clamp values, and many are gated by
 * the current plan. The constructor fills the fields, builds option lists and commands, and then
 * subscribes to its own PropertyChanged so that edits to preview-relevant properties raise
 * PreviewOverridesJson for a live preview. SaveAsync validates the colors and the layout, writes
 * back only what the current plan permits, normalizes and persists the preset, calls the saved
 * callback and closes. Plan capabilities are read from _runtime.CurrentPlan on every access, not
 * cached.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class OverlaySettingsDialogViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;
    private readonly PresetState _preset;
    private readonly Action<DialogViewModel>? _showDialog;
    /// <summary>
    /// This initial value is always replaced in the constructor by the preset's text color.
    /// </summary>
    private string _textColor = "#008B8B";
    private bool _multiPageEnabled;
    private int _eventsPerPage;
    private int _pageSeconds;
    private string _pageAnimation;
    private string _overlayFilter;
    private string _backgroundMode;
    private string _backgroundImagePath;
    /// <summary>
    /// Holds untranslated text; the Status getter translates it on every read.
    /// </summary>
    private string _status = string.Empty;
    private readonly Action _saved;
    private int _selectedLayout;
    private int _selectedColumns;
    private string _canvasBackground;
    private string _cardBackground;
    private string _fontFamily;
    private string _cardBorderColor;
    private int _cardMargin;
    private bool _showRepetition;
    private string _cardAnimation;
    private int _animationRepeatSeconds;
    private bool _showFunctionName;
    private bool _showFunctionImage;
    private bool _showChatValue;
    private bool _showLikesRequired;
    private bool _showAllLikesRequired;

    public IReadOnlyList<LocalizedOption> PageAnimationOptions { get; }
    public IReadOnlyList<LocalizedOption> FilterOptions { get; }
    public IReadOnlyList<LocalizedOption> BackgroundModeOptions { get; }
    /// <summary>
    /// Card animation is editable only when the plan allows it and multi-page mode is off; the
    /// MultiPageEnabled setter raises this property when either changes.
    /// </summary>
    public bool CanEditCardAnimation => CanUseCardAnimation && !MultiPageEnabled;
    public bool CanUseMultiPage => _runtime.CurrentPlan.CanUseOverlayMultiPage;
    public bool CanUseFilter => _runtime.CurrentPlan.CanUseOverlayFilter;
    public string MultiPageRequiredPlan => PlanPolicy.RequiredForCapability(plan => plan.CanUseOverlayMultiPage);
    public string FilterRequiredPlan => PlanPolicy.RequiredForCapability(plan => plan.CanUseOverlayFilter);

    public bool MultiPageEnabled
    {
        get => _multiPageEnabled;
        set
        {
            // Turning multi-page on without the capability is ignored without raising a change,
            // but turning it off is always accepted, so a stored true can still be cleared.
            if (value && !CanUseMultiPage)
            {
                return;
            }

            // Set returns false when the value is unchanged, so the dependent raises below happen
            // only on a real change.
            if (!Set(ref _multiPageEnabled, value))
            {
                return;
            }

            // The field is already true at this point, so the CardAnimation setter sees
            // MultiPageEnabled and stores "None" whatever it is given.
            if (value)
            {
                CardAnimation = "None";
                AnimationRepeatSeconds = 0;
            }

            Raise(nameof(CanEditCardAnimation));
            Raise(nameof(PageSummary));
        }
    }

    public int EventsPerPage
    {
        get => _eventsPerPage;
        // Clamped to 1..100 (0 becomes 1, 250 becomes 100), and the page count in PageSummary is
        // refreshed.
        set { if (Set(ref _eventsPerPage, Math.Clamp(value, 1, 100))) Raise(nameof(PageSummary)); }
    }

    public int PageSeconds
    {
        get => _pageSeconds;
        // Clamped to 1..300 seconds.
        set => Set(ref _pageSeconds, Math.Clamp(value, 1, 300));
    }

    public string PageAnimation
    {
        get => _pageAnimation;
        // Gated by the card animation capability, not a separate page capability; without it every
        // input is stored as "None".
        set => Set(ref _pageAnimation, CanUseCardAnimation ? OverlayCanvasAppearance.PageAnimation(value) : "None");
    }

    public string OverlayFilter
    {
        get => _overlayFilter;
        // Without the filter capability every input is stored as "None"; otherwise the value is
        // passed through OverlayCanvasAppearance.Filter.
        set => Set(ref _overlayFilter, CanUseFilter ? OverlayCanvasAppearance.Filter(value) : "None");
    }

    public string BackgroundMode
    {
        get => _backgroundMode;
        set
        {
            // Only the exact, case-sensitive string "Image" selects image mode; anything else,
            // including "image" or null, becomes "Color".
            if (Set(ref _backgroundMode, value == "Image" ? "Image" : "Color"))
            {
                Raise(nameof(IsImageBackground));
            }
        }
    }

    public bool IsImageBackground => BackgroundMode == "Image";

    public string BackgroundImagePath
    {
        get => _backgroundImagePath;
        // Private, so only the select, upload and clear commands change the path.
        private set
        {
            if (Set(ref _backgroundImagePath, value))
            {
                Raise(nameof(BackgroundImageName));
            }
        }
    }

    /// <summary>
    /// Shows only the file-name part of the stored path, or a localized placeholder when the path
    /// is empty or whitespace.
    /// </summary>
    public string BackgroundImageName => string.IsNullOrWhiteSpace(BackgroundImagePath)
        ? Localization["OverlayNoBackgroundImage"]
        : Path.GetFileName(BackgroundImagePath);

    public string PageSummary
    {
        get
        {
            // Counts only entries within the first MaxEventsPerPreset events that are enabled and
            // not hidden in the overlay; e.g. with 7 such events and 3 per page, Ceiling(7/3.0)
            // gives 3 pages, and with 0 events Math.Max still reports 1 page.
            var usableEvents = _preset.Events.Take(_runtime.CurrentPlan.MaxEventsPerPreset).Count(item => item.Enabled && !item.Function.HideInOverlay);
            // The constructor loads _eventsPerPage from the preset without clamping, so this keeps
            // the divisor at least 1.
            var perPage = Math.Max(1, EventsPerPage);
            return string.Format(
                Localization["OverlayPageSummary"],
                usableEvents,
                Math.Max(1, (int)Math.Ceiling(usableEvents / (double)perPage)));
        }
    }

    public ICommand SelectBackgroundImageCommand { get; }
    public ICommand UploadBackgroundImageCommand { get; }
    public ICommand ClearBackgroundImageCommand { get; }
    public AppRuntime PreviewRuntime => _runtime;
    public string PreviewUrl => _runtime.LocalAlerts.GetWidgetUri("trigger-actions", true).ToString();
    /// <summary>
    /// Rebuilt on every read. Multi-page and filter are gated by the plan again here, and the image
    /// path goes through PreviewMediaUrl only in image mode; otherwise it is an empty string.
    /// </summary>
    public string PreviewOverridesJson => System.Text.Json.JsonSerializer.Serialize(new
    {
        Overlay = new
        {
            MultiPageEnabled = CanUseMultiPage && MultiPageEnabled,
            EventsPerPage,
            PageSeconds,
            PageAnimation,
            Filter = CanUseFilter ? OverlayFilter : "None",
            BackgroundImagePath = IsImageBackground ? _runtime.PreviewMediaUrl(BackgroundImagePath) : string.Empty,
            SelectedLayout,
            SelectedColumns,
            CanvasBackground,
            CardBackground,
            TextColor,
            ShowChatValue,
            ShowLikesRequired,
            ShowAllLikesRequired,
            FontFamily,
            CardBorderColor,
            CardMargin,
            ShowRepetition,
            CardAnimation,
            AnimationRepeatSeconds,
            ShowFunctionName,
            ShowFunctionImage
        }
    });
    public IReadOnlyList<string> FontOptions => OverlayCardAppearance.Fonts;
    public bool CanAdjustColumns => _runtime.CurrentPlan.CanAdjustOverlayColumns;
    public bool CanChangeFont => _runtime.CurrentPlan.CanChangeOverlayFont;
    public bool CanAdjustCardSpacing => _runtime.CurrentPlan.CanAdjustCardSpacing;
    public bool CanSelectOverlayLayout => _runtime.CurrentPlan.CanSelectOverlayLayout;
    public bool CanUseCardAnimation => _runtime.CurrentPlan.CanUseCardAnimation;
    public bool CanToggleOverlayFlags => _runtime.CurrentPlan.CanToggleOverlayFlags;
    public bool CanChooseOverlayColors => _runtime.CurrentPlan.CanChooseOverlayColors;
    /// <summary>
    /// Each of these strings passes the matching capability predicate to
    /// PlanPolicy.RequiredForCapability, mirroring the Can... flags above.
    /// </summary>
    public string ColumnsRequiredPlan => PlanPolicy.RequiredForCapability(plan => plan.CanAdjustOverlayColumns);
    public string FontRequiredPlan => PlanPolicy.RequiredForCapability(plan => plan.CanChangeOverlayFont);
    public string SpacingRequiredPlan => PlanPolicy.RequiredForCapability(plan => plan.CanAdjustCardSpacing);
    public string LayoutRequiredPlan => PlanPolicy.RequiredForCapability(plan => plan.CanSelectOverlayLayout);
    public string AnimationRequiredPlan => PlanPolicy.RequiredForCapability(plan => plan.CanUseCardAnimation);
    public string FlagsRequiredPlan => PlanPolicy.RequiredForCapability(plan => plan.CanToggleOverlayFlags);
    public string ColorsRequiredPlan => PlanPolicy.RequiredForCapability(plan => plan.CanChooseOverlayColors);
    public IReadOnlyList<LocalizedOption> AnimationOptions { get; }
    public IReadOnlyList<OverlayLayoutChoice> LayoutOptions { get; }
    /// <summary>
    /// Maps the integer layout to its choice object; the getter returns null if no option matches,
    /// and the setter ignores null, which a list control can send when its selection clears.
    /// </summary>
    public OverlayLayoutChoice SelectedLayoutOption
    {
        get => LayoutOptions.FirstOrDefault(item => item.Value == SelectedLayout);
        set { if (value is not null) SelectedLayout = value.Value; }
    }

    public string FontFamily
    {
        get => _fontFamily;
        // The same OverlayCardAppearance.Font pass is applied when the value is loaded in the
        // constructor.
        set => Set(ref _fontFamily, OverlayCardAppearance.Font(value));
    }
    public string TextColor
    {
        get => _textColor;
        set => Set(ref _textColor, value);
    }
    public string CardBorderColor { get => _cardBorderColor; set => Set(ref _cardBorderColor, value); }
    public int CardMargin
    {
        get => _cardMargin;
        // Clamped to 0..40.
        set => Set(ref _cardMargin, Math.Clamp(value, 0, 40));
    }
    public bool ShowRepetition { get => _showRepetition; set => Set(ref _showRepetition, value); }
    public string CardAnimation
    {
        get => _cardAnimation;
        // While multi-page is on, every input is stored as "None".
        set => Set(ref _cardAnimation, MultiPageEnabled ? "None" : OverlayCardAppearance.Animation(value));
    }
    public int AnimationRepeatSeconds
    {
        get => _animationRepeatSeconds;
        // Clamped to 0..300; 0 is a valid value and is what enabling multi-page sets.
        set => Set(ref _animationRepeatSeconds, Math.Clamp(value, 0, 300));
    }
    public bool ShowFunctionName { get => _showFunctionName; set => Set(ref _showFunctionName, value); }
    public bool ShowFunctionImage { get => _showFunctionImage; set => Set(ref _showFunctionImage, value); }
    /// <summary>
    /// Range(4, 12) yields 4 through 15, which matches the SelectedColumns clamp.
    /// </summary>
    public IReadOnlyList<int> ColumnOptions { get; } = Enumerable.Range(4, 12).ToArray();
    public int SelectedLayout
    {
        get => _selectedLayout;
        set
        {
            // Clamped to 1..10 to match the ten LayoutOptions; on a change every IsLayoutN is
            // raised so all bound radio buttons refresh, not only the newly selected one.
            if (!Set(ref _selectedLayout, Math.Clamp(value, 1, 10)))
            {
                return;
            }
            Raise(nameof(SelectedLayoutOption));
            Raise(nameof(IsLayout1));
            Raise(nameof(IsLayout2));
            Raise(nameof(IsLayout3));
            Raise(nameof(IsLayout4));
            Raise(nameof(IsLayout5));
            Raise(nameof(IsLayout6));
            Raise(nameof(IsLayout7));
            Raise(nameof(IsLayout8));
            Raise(nameof(IsLayout9));
            Raise(nameof(IsLayout10));
        }
    }
    public int SelectedColumns { get => _selectedColumns; set => Set(ref _selectedColumns, Math.Clamp(value, 4, 15)); }
    public string CanvasBackground { get => _canvasBackground; set => Set(ref _canvasBackground, value); }
    public string CardBackground
    {
        get => _cardBackground;
        // PreviewTextColor is derived from the card color, so it must be raised here.
        set { if (Set(ref _cardBackground, value)) Raise(nameof(PreviewTextColor)); }
    }

    /// <summary>
    /// Picks dark or white text for the card using weighted brightness with integer division. For
    /// "#FFFF00", (255*299 + 255*587 + 0)/1000 = 225 &gt; 155, giving "#111111". For "#111923",
    /// (5083 + 14675 + 3990)/1000 = 23, giving white. Transparent cards and unparseable or null
    /// values also give white.
    /// </summary>
    public string PreviewTextColor
    {
        get
        {
            try
            {
                if (CardBackground.Equals("Transparent", StringComparison.OrdinalIgnoreCase))
                {
                    return "#FFFFFF";
                }

                var color = (Color)ColorConverter.ConvertFromString(CardBackground);
                return ((color.R * 299) + (color.G * 587) + (color.B * 114)) / 1000 > 155 ? "#111111" : "#FFFFFF";
            }
            catch
            {
                return "#FFFFFF";
            }
        }
    }

    /// <summary>
    /// The stored text is translated on read, so both localized strings and literal messages can be
    /// assigned.
    /// </summary>
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    public bool ShowChatValue { get => _showChatValue; set => Set(ref _showChatValue, value); }
    public bool ShowLikesRequired { get => _showLikesRequired; set => Set(ref _showLikesRequired, value); }
    public bool ShowAllLikesRequired { get => _showAllLikesRequired; set => Set(ref _showAllLikesRequired, value); }
    /// <summary>
    /// Setters act only on true; the false a radio button sends when it unchecks is ignored, so
    /// SelectedLayout stays the single source of truth.
    /// </summary>
    public bool IsLayout1 { get => SelectedLayout == 1; set { if (value) SelectedLayout = 1; } }
    public bool IsLayout2 { get => SelectedLayout == 2; set { if (value) SelectedLayout = 2; } }
    public bool IsLayout3 { get => SelectedLayout == 3; set { if (value) SelectedLayout = 3; } }
    public bool IsLayout4 { get => SelectedLayout == 4; set { if (value) SelectedLayout = 4; } }
    public bool IsLayout5 { get => SelectedLayout == 5; set { if (value) SelectedLayout = 5; } }
    public bool IsLayout6 { get => SelectedLayout == 6; set { if (value) SelectedLayout = 6; } }
    public bool IsLayout7 { get => SelectedLayout == 7; set { if (value) SelectedLayout = 7; } }
    public bool IsLayout8 { get => SelectedLayout == 8; set { if (value) SelectedLayout = 8; } }
    public bool IsLayout9 { get => SelectedLayout == 9; set { if (value) SelectedLayout = 9; } }
    public bool IsLayout10 { get => SelectedLayout == 10; set { if (value) SelectedLayout = 10; } }
    /// <summary>
    /// Layouts 1 and 2 have no gate property; higher layouts depend on MaxOverlayLayouts.
    /// </summary>
    public bool CanUseLayout3 => _runtime.CurrentPlan.MaxOverlayLayouts >= 3;
    public bool CanUseLayout4 => _runtime.CurrentPlan.MaxOverlayLayouts >= 4;
    public bool CanUseLayout5 => _runtime.CurrentPlan.MaxOverlayLayouts >= 5;
    public bool CanUseLayout6 => _runtime.CurrentPlan.MaxOverlayLayouts >= 6;
    public bool CanUseLayout7 => _runtime.CurrentPlan.MaxOverlayLayouts >= 7;
    public bool CanUseLayout8 => _runtime.CurrentPlan.MaxOverlayLayouts >= 8;
    public bool CanUseLayout9 => _runtime.CurrentPlan.MaxOverlayLayouts >= 9;
    public bool CanUseLayout10 => _runtime.CurrentPlan.MaxOverlayLayouts >= 10;
    public ICommand SetCanvasColorCommand { get; }
    public ICommand SetCardColorCommand { get; }
    public ICommand SaveCommand { get; }

    public OverlaySettingsDialogViewModel(AppRuntime runtime, PresetState preset, Action saved, Action<DialogViewModel>? showDialog = null)
        : base(runtime.Localization)
    {
        _runtime = runtime;
        _preset = preset;
        _saved = saved;
        _showDialog = showDialog;
        // The preset is normalized and the plan settings are enforced before any value is read, so
        // the fields start from the adjusted values.
        OverlayCanvasAppearance.Normalize(preset);
        _runtime.EnforceCurrentPlanSettings();
        // These go through their setters, but the preview handler is attached only at the end of
        // the constructor, so they do not raise PreviewOverridesJson.
        ShowChatValue = preset.OverlayShowChatValue;
        ShowLikesRequired = preset.OverlayShowLikesRequired;
        ShowAllLikesRequired = preset.OverlayShowAllLikesRequired;
        // Assigning the field directly skips the IsLayoutN raises; the clamp matches the setter's.
        _selectedLayout = Math.Clamp(preset.OverlayLayout, 1, 10);
        _selectedColumns = Math.Clamp(preset.OverlayColumns, 4, 15);
        _multiPageEnabled = preset.OverlayMultiPageEnabled;
        // These fields are loaded without the setters' clamping or plan gating, so they hold the
        // preset's values until the user edits them.
        _eventsPerPage = preset.OverlayEventsPerPage;
        _pageSeconds = preset.OverlayPageSeconds;
        _pageAnimation = preset.OverlayPageAnimation;
        _overlayFilter = preset.OverlayFilter;
        _backgroundMode = preset.OverlayBackgroundMode;
        _backgroundImagePath = preset.OverlayBackgroundImagePath;
        // Localization keys are built by removing non-alphanumeric characters; e.g. a value
        // "Slide-Up" would use the key "OverlayAnimationSlideUp".
        PageAnimationOptions = OverlayCanvasAppearance.PageAnimations
            .Select(value => new LocalizedOption(value, $"OverlayAnimation{new string(value.Where(char.IsLetterOrDigit).ToArray())}", Localization))
            .ToArray();
        FilterOptions = OverlayCanvasAppearance.Filters
            .Select(value => new LocalizedOption(value, $"OverlayFilter{new string(value.Where(char.IsLetterOrDigit).ToArray())}", Localization))
            .ToArray();
        BackgroundModeOptions = new[] { "Color", "Image" }
            .Select(value => new LocalizedOption(value, $"OverlayBackground{value}", Localization))
            .ToArray();
        // Does nothing unless a showDialog callback was supplied. The image library dialog
        // receives the current path, and on a pick it sets the path and then switches to image
        // mode.
        SelectBackgroundImageCommand = new RelayCommand(_ => _showDialog?.Invoke(new ImageLibraryDialogViewModel(_runtime, BackgroundImagePath, path =>
        {
            BackgroundImagePath = path;
            BackgroundMode = "Image";
        })));
        // A cancelled picker returns null and leaves everything unchanged.
        UploadBackgroundImageCommand = new AsyncRelayCommand(async _ =>
        {
            var source = _runtime.FilePicker.PickFile(Localization["FileTypeImagesAndGif"] + "|*.png;*.jpg;*.jpeg;*.webp;*.gif");
            if (source is null)
            {
                return;
            }

            try
            {
                // The import runs off the UI thread. The continuation then sets the path, the mode
                // and a cleared status, and any exception's message becomes the status instead.
                var relative = await Task.Run(() => _runtime.UserMedia.ImportImageDeduplicated(source));
                BackgroundImagePath = relative;
                BackgroundMode = "Image";
                Status = string.Empty;
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
        });
        // Clearing also returns to color mode, so the preview and the save never keep image mode
        // with an empty path.
        ClearBackgroundImageCommand = new RelayCommand(_ =>
        {
            BackgroundImagePath = string.Empty;
            BackgroundMode = "Color";
        });
        _canvasBackground = preset.OverlayBackgroundColor;
        _cardBackground = preset.OverlayCardColor;
        _fontFamily = OverlayCardAppearance.Font(preset.OverlayFontFamily);
        _cardBorderColor = preset.OverlayCardBorderColor;
        _textColor = preset.OverlayTextColor;
        // A null margin falls back to the default for the preset's layout number, which is read
        // here unclamped.
        _cardMargin = preset.OverlayCardMargin ?? OverlayCardAppearance.DefaultMargin(preset.OverlayLayout);
        _showRepetition = preset.OverlayShowRepetition;
        _cardAnimation = OverlayCardAppearance.Animation(preset.OverlayCardAnimation);
        _animationRepeatSeconds = Math.Clamp(preset.OverlayAnimationRepeatSeconds, 0, 300);
        _showFunctionName = preset.OverlayShowFunctionName;
        _showFunctionImage = preset.OverlayShowFunctionImage;
        // index + 1 gives values 1..10. A choice is enabled only when the plan allows layout
        // selection and its value is within MaxOverlayLayouts; e.g. a maximum of 4 enables choices
        // 1 to 4.
        LayoutOptions = new[]
        {
            "OverlayLayoutVerticalTotem",
            "OverlayLayoutGiftToFunction",
            "OverlayLayoutDarkSplit",
            "OverlayLayoutArcadeFrame",
            "OverlayLayoutPastelDuo",
            "OverlayLayoutCurrencyBadge",
            "OverlayLayoutNamedSplit",
            "OverlayLayoutIconLabel",
            "OverlayLayoutGoldenLabel",
            "OverlayLayoutGiftBadge"
        }.Select((key, index) => new OverlayLayoutChoice(
            index + 1,
            key,
            Localization,
            runtime.CurrentPlan.CanSelectOverlayLayout && index + 1 <= runtime.CurrentPlan.MaxOverlayLayouts))
            .ToArray();
        AnimationOptions = OverlayCardAppearance.Animations
            .Select(value => new LocalizedOption(value, $"OverlayAnimation{new string(value.Where(char.IsLetterOrDigit).ToArray())}", Localization))
            .ToArray();
        // A null command parameter falls back to "Transparent" for the canvas and "#111923" for
        // the card; these values are checked only in SaveAsync.
        SetCanvasColorCommand = new RelayCommand(value => CanvasBackground = value?.ToString() ?? "Transparent");
        SetCardColorCommand = new RelayCommand(value => CardBackground = value?.ToString() ?? "#111923");
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        // Any new property that affects the preview must be added to this list, or the preview
        // will not refresh when it changes.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(SelectedLayout) or nameof(TextColor) or
                nameof(CardBackground) or nameof(CanvasBackground) or nameof(CardBorderColor) or
                nameof(FontFamily) or nameof(CardMargin) or nameof(ShowChatValue) or nameof(ShowLikesRequired) or
                nameof(ShowAllLikesRequired) or nameof(ShowRepetition) or nameof(CardAnimation) or nameof(AnimationRepeatSeconds) or
                nameof(ShowFunctionName) or nameof(ShowFunctionImage) or nameof(SelectedColumns) or
                nameof(MultiPageEnabled) or nameof(EventsPerPage) or nameof(PageSeconds) or nameof(PageAnimation) or nameof(OverlayFilter) or
                nameof(BackgroundMode) or nameof(BackgroundImagePath))
            {
                Raise(nameof(PreviewOverridesJson));
            }
        };
    }

    /// <summary>
    /// Nothing is written to the preset unless all validation below passes.
    /// </summary>
    private async Task SaveAsync()
    {
        // Stays "Default" when the border is "Default" in any letter case, because
        // TryNormalizeColor is then never called for it.
        var borderColor = "Default";
        // The text color is always validated; canvas, card and border colors are validated only
        // with the color capability.
        if (!TryNormalizeColor(TextColor, out var normalizedText) ||
            (CanChooseOverlayColors && (!TryNormalizeColor(CanvasBackground, out _)
            || !TryNormalizeColor(CardBackground, out _)
            || (!CardBorderColor.Equals("Default", StringComparison.OrdinalIgnoreCase)
                && !TryNormalizeColor(CardBorderColor, out borderColor)))))
        {
            Status = Localization["OverlayColorInvalid"];
            return;
        }
        // A layout above the plan's maximum blocks the save; this literal message is passed
        // through Status's translation on read.
        if (CanSelectOverlayLayout && SelectedLayout > _runtime.CurrentPlan.MaxOverlayLayouts)
        {
            Status = "This layout requires a higher plan.";
            return;
        }

        // In each gated group a preset field without the capability keeps its previous value, and
        // the edited value is discarded.
        if (CanToggleOverlayFlags)
        {
            _preset.OverlayShowChatValue = ShowChatValue;
            _preset.OverlayShowLikesRequired = ShowLikesRequired;
            _preset.OverlayShowAllLikesRequired = ShowAllLikesRequired;
            _preset.OverlayShowRepetition = ShowRepetition;
            _preset.OverlayShowFunctionName = ShowFunctionName;
            _preset.OverlayShowFunctionImage = ShowFunctionImage;
        }
        if (CanSelectOverlayLayout)
        {
            _preset.OverlayLayout = SelectedLayout;
        }
        if (CanAdjustColumns)
        {
            _preset.OverlayColumns = SelectedColumns;
        }
        if (CanChooseOverlayColors)
        {
            // Both calls already succeeded during validation, so the results are ignored; they run
            // again only to obtain the normalized strings.
            _ = TryNormalizeColor(CanvasBackground, out var normalizedCanvas);
            _ = TryNormalizeColor(CardBackground, out var normalizedCardColor);
            _preset.OverlayBackgroundColor = normalizedCanvas;
            _preset.OverlayCardColor = normalizedCardColor;
            _preset.OverlayCardBorderColor = borderColor;
        }
        // The text color is written even without the color capability, unlike the other colors.
        _preset.OverlayTextColor = normalizedText;
        if (CanChangeFont)
        {
            _preset.OverlayFontFamily = FontFamily;
        }
        if (CanAdjustCardSpacing)
        {
            _preset.OverlayCardMargin = CardMargin;
        }
        if (CanUseCardAnimation)
        {
            _preset.OverlayCardAnimation = CardAnimation;
            _preset.OverlayAnimationRepeatSeconds = AnimationRepeatSeconds;
        }
        // Multi-page is gated by the plan again; events per page and page seconds are written
        // unconditionally.
        _preset.OverlayMultiPageEnabled = CanUseMultiPage && MultiPageEnabled;
        _preset.OverlayEventsPerPage = EventsPerPage;
        _preset.OverlayPageSeconds = PageSeconds;
        // Page animation follows the card animation capability, the same as its setter.
        _preset.OverlayPageAnimation = CanUseCardAnimation ? PageAnimation : "None";
        _preset.OverlayFilter = CanUseFilter ? OverlayFilter : "None";
        // The background mode and image path are tied to the color capability.
        if (CanChooseOverlayColors)
        {
            _preset.OverlayBackgroundMode = BackgroundMode;
            _preset.OverlayBackgroundImagePath = BackgroundImagePath;
        }
        // Normalizing after all writes and before persisting keeps the saved preset consistent. If
        // runtime saving throws, the callback and Close are skipped and the dialog stays open.
        OverlayCanvasAppearance.Normalize(_preset);
        await _runtime.SaveAsync();
        _saved();
        Close();
    }

    /// <summary>
    /// Tries three forms in order: an OverlayColorMix entry, the word Transparent in any case, then
    /// a WPF color string. Null is treated as an empty string.
    /// </summary>
    private static bool TryNormalizeColor(string value, out string normalized)
    {
        var source = (value ?? string.Empty).Trim();
        // A recognized mix returns its own Value rather than a hex string.
        if (OverlayColorMix.Find(source) is { } mixed)
        {
            normalized = mixed.Value;
            return true;
        }

        if (source.Equals("Transparent", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "Transparent";
            return true;
        }
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(source);
            // Opaque colors are stored as #RRGGBB and others as #AARRGGBB; e.g. "Red" gives
            // "#FF0000", and "#80FF0000" stays "#80FF0000".
            normalized = color.A == 255
                ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
                : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
            return true;
        }
        catch
        {
            // On failure the output is an empty string, which callers must not store.
            normalized = string.Empty;
            return false;
        }
    }
}
