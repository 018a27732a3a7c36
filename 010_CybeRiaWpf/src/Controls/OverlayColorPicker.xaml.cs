/*
 * A WPF control that edits one color string, the two-way bindable Value, which holds a hex color,
 * "Transparent", "Default" for the automatic color, or the Value of an OverlayColorMix entry.
 * Refresh reads Value and pushes it into every visible part: swatch, captions, mix slider, HSV
 * state, alpha, and the hex and RGB fields. User input flows back through CommitColor, ChooseMix,
 * ApplyHex or ApplyRgb, each calling SetCurrentValue, whose change callback runs Refresh again.
 * While Refresh runs, the shared _refreshing flag stops the input handlers from writing back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CybeRia.Wpf.ViewModels;
using CybeRia.Core;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace CybeRia.Wpf.Controls;

/// <summary>
/// 配信レイアウト画像の背景色を専用パレットで選ぶコントロール。
/// </summary>
public partial class OverlayColorPicker : UserControl
{
    /// <summary>
    /// Defaults to "#111923" and binds two-way by default; every change re-renders the control
    /// through Refresh.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value),
        typeof(string),
        typeof(OverlayColorPicker),
        new FrameworkPropertyMetadata("#111923", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, Changed));

    /// <summary>
    /// Only decides whether the automatic choice is shown; it does not change Value.
    /// </summary>
    public static readonly DependencyProperty AllowAutomaticProperty = DependencyProperty.Register(
        nameof(AllowAutomatic),
        typeof(bool),
        typeof(OverlayColorPicker),
        new PropertyMetadata(false, Changed));

    /// <summary>
    /// True while controls are being set in code, so their change events do not turn half-updated
    /// state into a new Value.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Kept across refreshes: Refresh recomputes hue only for non-grey colors, so picking white or
    /// black keeps the hue slider where it was.
    /// </summary>
    private double _hue;
    private double _saturation = 1;
    private double _brightness = 1;
    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public bool AllowAutomatic { get => (bool)GetValue(AllowAutomaticProperty); set => SetValue(AllowAutomaticProperty, value); }

    public OverlayColorPicker()
    {
        // Setting slider values while the XAML loads can raise their change events; the flag mutes
        // them.
        _refreshing = true;
        InitializeComponent();
        _refreshing = false;
        // Runs again once loaded, so labels read the DataContext as it then stands and the marker
        // uses the laid-out area size.
        Loaded += (_, _) => Refresh();
        LinearGradientBrush mixBrush = new()
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5),
        };
        // Entry i spans i/count to (i+0.95)/count; with 4 mixes, entry 1 covers 0.25 to 0.4875,
        // leaving a short blend into the next start at 0.5.
        for (int index = 0; index < OverlayColorMix.All.Count; index++)
        {
            OverlayMixedColor mix = OverlayColorMix.All[index];
            mixBrush.GradientStops.Add(new GradientStop((WpfColor)WpfColorConverter.ConvertFromString(mix.Start), index / (double)OverlayColorMix.All.Count));
            mixBrush.GradientStops.Add(new GradientStop((WpfColor)WpfColorConverter.ConvertFromString(mix.End), (index + 0.95d) / OverlayColorMix.All.Count));
        }
        // Each integer slider position is one mix index.
        MixSlider.Maximum = OverlayColorMix.All.Count - 1;
        MixTrack.Background = mixBrush;
    }

    private static void Changed(DependencyObject obj, DependencyPropertyChangedEventArgs args) => ((OverlayColorPicker)obj).Refresh();
    /// <summary>
    /// Falls back to the key text when the DataContext is not a LocalizedViewModel.
    /// </summary>
    private string Label(string key) => DataContext is LocalizedViewModel localized ? localized.Localization[key] : key;
    private void OpenPalette(object sender, RoutedEventArgs args) { Refresh(); Palette.IsOpen = !Palette.IsOpen; }
    /// <summary>
    /// Typed hex text otherwise commits only on Enter or focus loss, so it is applied before
    /// closing.
    /// </summary>
    private void ClosePalette(object sender, RoutedEventArgs args) { ApplyHex(); Palette.IsOpen = false; }

    private void Refresh()
    {
        // Named elements are null until InitializeComponent assigns them, and property callbacks
        // can run before that.
        if (Swatch == null) return;
        _refreshing = true;
        try
        {
            bool automatic = Value.Equals("Default", StringComparison.OrdinalIgnoreCase);
            WpfColor resolved;
            // Any Value the converter rejects resolves to white for the HSV and text fields; mixes
            // are detected separately below.
            try { resolved = (WpfColor)WpfColorConverter.ConvertFromString(automatic ? "#30AFFF" : Value)!; }
            catch { resolved = System.Windows.Media.Colors.White; }
            OverlayMixedColor? mix = OverlayColorMix.Find(Value);
            Swatch.Background = mix != null ? MixBrush(mix) : new SolidColorBrush(resolved);
            // Precedence is automatic, then mix label, then Transparent, otherwise the raw Value.
            Caption.Text = automatic ? Label("OverlayLayoutColor") : mix != null ? Label(mix.LabelKey) : Value.Equals("Transparent", StringComparison.OrdinalIgnoreCase) ? Label("Transparent") : Value;
            MixLabel.Text = Label("PaletteMix");
            MixSlider.ToolTip = Label("PaletteMix");
            MixPosition.Text = mix == null ? $"— / {OverlayColorMix.All.Count}" : $"{OverlayColorMix.All.ToList().IndexOf(mix) + 1} / {OverlayColorMix.All.Count}";
            // Moving the slider here does not write back, because MixChanged checks _refreshing.
            if (mix != null) MixSlider.Value = OverlayColorMix.All.ToList().IndexOf(mix);
            OpacityLabel.Text = Label("OverlayOpacity");
            DoneButton.Content = Label("Done");
            TransparentChoice.Content = Label("Transparent");
            AutomaticChoice.Content = Label("OverlayLayoutColor");
            // Checked for any zero-alpha color that is neither a mix nor automatic, such as
            // "#00112233".
            TransparentChoice.IsChecked = mix == null && !automatic && resolved.A == 0;
            AutomaticChoice.Visibility = AllowAutomatic ? Visibility.Visible : Visibility.Collapsed;
            AutomaticChoice.IsChecked = automatic;
            // RGB to HSV: for #30AFFF, r=0.188, g=0.686, b=1, so blue is max, delta=0.812, and
            // hue=((r-g)/delta+4)*60≈203.2, saturation 0.812, brightness 1.
            double red = resolved.R / 255d, green = resolved.G / 255d, blue = resolved.B / 255d;
            double maxValue = Math.Max(red, Math.Max(green, blue)), minValue = Math.Min(red, Math.Min(green, blue)), delta = maxValue - minValue;
            if (delta > 0)
            {
                // Adding 360 before the modulo keeps red-max results such as -30 inside 0 to 360.
                _hue = ((maxValue == red ? (green - blue) / delta : maxValue == green ? (blue - red) / delta + 2 : (red - green) / delta + 4) * 60 + 360) % 360;
            }
            _saturation = maxValue == 0 ? 0 : delta / maxValue;
            _brightness = maxValue;
            HueSlider.Value = _hue;
            AlphaSlider.Value = resolved.A;
            // For example, alpha 128 shows as 50%.
            OpacityValue.Text = Math.Round(resolved.A / 255d * 100) + "%";
            HexInput.Text = automatic ? "#30AFFF" : resolved.ToString(CultureInfo.InvariantCulture);
            RedInput.Text = resolved.R.ToString();
            GreenInput.Text = resolved.G.ToString();
            BlueInput.Text = resolved.B.ToString();
            // The hue base is drawn at full saturation and brightness.
            HueBase.Fill = new SolidColorBrush(FromHsv(_hue, 1, 1, 255));
            MoveMarker();
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// The gradient is drawn at a 25 degree angle.
    /// </summary>
    private static System.Windows.Media.Brush MixBrush(OverlayMixedColor mix) => new LinearGradientBrush((WpfColor)WpfColorConverter.ConvertFromString(mix.Start), (WpfColor)WpfColorConverter.ConvertFromString(mix.End), 25);
    /// <summary>
    /// Rounds and clamps the slider value to a valid mix index.
    /// </summary>
    private void MixChanged(object sender, RoutedPropertyChangedEventArgs<double> args) { if (!_refreshing) SetCurrentValue(ValueProperty, OverlayColorMix.All[Math.Clamp((int)Math.Round(args.NewValue), 0, OverlayColorMix.All.Count - 1)].Value); }
    private void MixPicked(object sender, MouseButtonEventArgs args) => ChooseMix();
    private void MixKeyUp(object sender, KeyEventArgs args) { if (args.Key is Key.Return or Key.Space or Key.End or Key.Home or Key.Left or Key.Right) ChooseMix(); }
    private void ChooseMix() => SetCurrentValue(ValueProperty, OverlayColorMix.All[Math.Clamp((int)Math.Round(MixSlider.Value), 0, OverlayColorMix.All.Count - 1)].Value);

    /// <summary>
    /// For 203.2°, 0.812 and 1: chroma 0.812, second 0.498, match 0.188; the 180–240 branch gives
    /// (0.188, 0.686, 1), which maps to 48,175,255, i.e. #30AFFF. Any hue of 360 or above uses the
    /// last branch.
    /// </summary>
    internal static WpfColor FromHsv(double hue, double saturation, double brightness, byte alpha)
    {
        double chroma = brightness * saturation;
        double second = chroma * (1 - Math.Abs(hue / 60 % 2 - 1));
        double match = brightness - chroma;
        var rgb = hue < 60 ? (chroma, second, 0d) : hue < 120 ? (second, chroma, 0d) : hue < 180 ? (0d, chroma, second) : hue < 240 ? (0d, second, chroma) : hue < 300 ? (second, 0d, chroma) : (chroma, 0d, second);
        return WpfColor.FromArgb(alpha, (byte)Math.Round((rgb.Item1 + match) * 255), (byte)Math.Round((rgb.Item2 + match) * 255), (byte)Math.Round((rgb.Item3 + match) * 255));
    }

    private void CommitColor()
    {
        if (_refreshing || AlphaSlider == null) return;
        WpfColor color = FromHsv(_hue, _saturation, _brightness, (byte)AlphaSlider.Value);
        // Zero alpha collapses to "Transparent" and drops the RGB; full alpha gives #RRGGBB;
        // anything else gives #AARRGGBB.
        SetCurrentValue(ValueProperty, color.A == 0 ? "Transparent" : color.A == 255 ? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}");
    }

    private void MoveMarker()
    {
        // x is saturation and y is inverted brightness, the same mapping PickPoint reads back.
        Canvas.SetLeft(Marker, _saturation * ColorArea.ActualWidth - 6);
        Canvas.SetTop(Marker, (1 - _brightness) * ColorArea.ActualHeight - 6);
    }

    private void AreaSizeChanged(object sender, SizeChangedEventArgs args) { if (Marker != null) MoveMarker(); }
    /// <summary>
    /// Capturing the mouse keeps a drag tracking outside the area; PickPoint clamps the position.
    /// </summary>
    private void AreaDown(object sender, MouseButtonEventArgs args) { ColorArea.CaptureMouse(); PickPoint(args.GetPosition(ColorArea)); }
    private void AreaMove(object sender, MouseEventArgs args) { if (ColorArea.IsMouseCaptured) PickPoint(args.GetPosition(ColorArea)); }
    private void AreaUp(object sender, MouseButtonEventArgs args) => ColorArea.ReleaseMouseCapture();

    private void PickPoint(Point point)
    {
        // Math.Max(1, …) avoids dividing by a zero size before layout; a click at (50,25) in a
        // 200×100 area gives saturation 0.25 and brightness 0.75.
        _saturation = Math.Clamp(point.X / Math.Max(1, ColorArea.ActualWidth), 0, 1);
        _brightness = 1 - Math.Clamp(point.Y / Math.Max(1, ColorArea.ActualHeight), 0, 1);
        CommitColor();
    }

    /// <summary>
    /// Alpha needs no check here because CommitColor checks _refreshing itself.
    /// </summary>
    private void HueChanged(object sender, RoutedPropertyChangedEventArgs<double> args) { if (_refreshing) return; _hue = args.NewValue; CommitColor(); }
    private void AlphaChanged(object sender, RoutedPropertyChangedEventArgs<double> args) => CommitColor();
    /// <summary>
    /// Unchecking Transparent falls back to opaque white.
    /// </summary>
    private void ChooseTransparent(object sender, RoutedEventArgs args) => SetCurrentValue(ValueProperty, TransparentChoice.IsChecked == true ? "Transparent" : "#FFFFFF");
    /// <summary>
    /// Unchecking Automatic keeps the color it was displayed as.
    /// </summary>
    private void ChooseAutomatic(object sender, RoutedEventArgs args) => SetCurrentValue(ValueProperty, AutomaticChoice.IsChecked == true ? "Default" : "#30AFFF");
    private void HexLostFocus(object sender, KeyboardFocusChangedEventArgs args) => ApplyHex();
    private void HexKeyDown(object sender, KeyEventArgs args) { if (args.Key == Key.Return) { ApplyHex(); args.Handled = true; } }

    private void ApplyHex()
    {
        // Skipped in automatic or mix mode, since the field then shows a derived color;
        // unparseable text makes Refresh restore the field.
        if (_refreshing || AutomaticChoice.IsChecked == true || OverlayColorMix.Find(Value) != null) return;
        try
        {
            WpfColor color = (WpfColor)WpfColorConverter.ConvertFromString(HexInput.Text.Trim())!;
            SetCurrentValue(ValueProperty, color.A == 0 ? "Transparent" : color.ToString(CultureInfo.InvariantCulture));
        }
        catch { Refresh(); }
    }

    private void RgbLostFocus(object sender, KeyboardFocusChangedEventArgs args) => ApplyRgb();
    private void RgbKeyDown(object sender, KeyEventArgs args) { if (args.Key == Key.Return) { ApplyRgb(); args.Handled = true; } }

    private void ApplyRgb()
    {
        if (_refreshing || AutomaticChoice.IsChecked == true || OverlayColorMix.Find(Value) != null) return;
        // byte.TryParse rejects values like 256 or blank text. The current slider alpha is kept,
        // and the result always has 8 digits.
        if (byte.TryParse(RedInput.Text, out byte red) && byte.TryParse(GreenInput.Text, out byte green) && byte.TryParse(BlueInput.Text, out byte blue))
            SetCurrentValue(ValueProperty, $"#{(byte)AlphaSlider.Value:X2}{red:X2}{green:X2}{blue:X2}");
        else
            Refresh();
    }
}
