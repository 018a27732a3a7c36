using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlneVan.Core;

namespace AlneVan.UI;

/// <summary>
/// A frame around a toolbar or panel: a plain border with short pixel ticks drawn in its four
/// corners.
/// </summary>
public sealed class PixelFrame : Border
{
    private static readonly Brush Corner = new SolidColorBrush(Color.FromRgb(111, 245, 243));
    static PixelFrame() => Corner.Freeze();

    public PixelFrame() { Padding = new Thickness(8); }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Frames too small for a tick on each side get none.
        double w = ActualWidth, h = ActualHeight, size = Math.Min(12, Math.Min(w, h) / 3);
        if (size < 3) return;
        var pen = new Pen(Corner, 2);
        // Each corner is an L of two strokes pointing inwards.
        foreach (var (x, y, dx, dy) in new[] { (1d, 1d, 1d, 1d), (w - 1, 1d, -1d, 1d), (1d, h - 1, 1d, -1d), (w - 1, h - 1, -1d, -1d) })
        {
            dc.DrawLine(pen, new Point(x, y), new Point(x + dx * size, y));
            dc.DrawLine(pen, new Point(x, y), new Point(x, y + dy * size));
        }
    }
}

/// <summary>A small stroked icon on a 24-unit grid, picked by Kind; an unknown Kind draws nothing.</summary>
public sealed class StudioIcon : FrameworkElement
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(string), typeof(StudioIcon), new FrameworkPropertyMetadata("Check", FrameworkPropertyMetadataOptions.AffectsRender));
    private static readonly Dictionary<string, Geometry> Shapes = new()
    {
        ["Check"] = Geometry.Parse("M4,12 L9,17 L20,6"),
    };
    static StudioIcon() { foreach (var shape in Shapes.Values) shape.Freeze(); }
    /// <summary>Decorative: clicks and focus go to the parent control.</summary>
    public StudioIcon() { Width = 22; Height = 22; IsHitTestVisible = false; Focusable = false; }
    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Dividing by 26 leaves a one-unit margin around the 24-unit grid for the round stroke.
        double s = Math.Min(ActualWidth, ActualHeight) / 26;
        dc.PushTransform(new TranslateTransform((ActualWidth - 24 * s) / 2, (ActualHeight - 24 * s) / 2));
        dc.PushTransform(new ScaleTransform(s, s));
        if (Shapes.TryGetValue(Kind, out var shape)) dc.DrawGeometry(null, new Pen(Brushes.DeepSkyBlue, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, shape);
        dc.Pop(); dc.Pop();
    }
}

/// <summary>
/// A voice's round picture: its thumbnail when the file can be read, otherwise the default picture,
/// a disc with the first letter of the voice's name.
/// </summary>
public sealed class VoiceAvatar : FrameworkElement
{
    public static readonly DependencyProperty ProfileProperty = DependencyProperty.Register(
        nameof(Profile), typeof(VoiceProfile), typeof(VoiceAvatar),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, static (d, _) => ((VoiceAvatar)d)._image = null));
    private static readonly Brush Disc = Freeze(new SolidColorBrush(Color.FromRgb(20, 42, 48)));
    private static readonly Brush Letter = Freeze(new SolidColorBrush(Color.FromRgb(111, 245, 243)));
    private ImageSource? _image;
    public VoiceProfile? Profile { get => (VoiceProfile?)GetValue(ProfileProperty); set => SetValue(ProfileProperty, value); }
    public VoiceAvatar() { Width = 96; Height = 96; }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double d = Math.Min(ActualWidth, ActualHeight);
        if (d <= 0) return;
        var box = new Rect((ActualWidth - d) / 2, (ActualHeight - d) / 2, d, d);
        dc.PushClip(new EllipseGeometry(box));
        if ((_image ??= Load(Profile?.Thumbnail)) is { } image) dc.DrawImage(image, box);
        else
        {
            dc.DrawRectangle(Disc, null, box);
            var name = Profile?.DisplayName.Trim() ?? "";
            var text = new FormattedText(name.Length == 0 ? "?" : name[..1].ToUpperInvariant(), CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), d * .45, Letter, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point(box.X + (d - text.Width) / 2, box.Y + (d - text.Height) / 2));
        }
        dc.Pop();
    }

    /// <summary>
    /// The file is read whole and closed at once, so the picture can be replaced or removed while
    /// it is shown. An unreadable file gives the default picture.
    /// </summary>
    private static ImageSource? Load(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(path); image.DecodePixelWidth = 192; image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception error) when (error is IOException or NotSupportedException or UriFormatException or UnauthorizedAccessException) { return null; }
    }

    private static Brush Freeze(Brush brush) { brush.Freeze(); return brush; }
}
