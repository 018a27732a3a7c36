/*
 * Draws small line icons and a grid backdrop as lightweight WPF elements. StudioIcon looks up its
 * Kind in a fixed table of path geometries drawn on a 24-unit grid. It freezes them once in the
 * static constructor and strokes the match with its Stroke brush, scaled and centered to fit the
 * element. StudioBackdrop fills its area with a dark brush and draws grid lines every 32 pixels.
 */
using System.Windows; using System.Windows.Media;
namespace HybridVTube.App.Controls
{
public sealed class StudioIcon : FrameworkElement
{
    /// <summary>
    /// Both properties use AffectsRender, so changing Kind or Stroke redraws the icon. Kind
    /// defaults to "Layers".
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(string), typeof(StudioIcon), new FrameworkPropertyMetadata("Layers", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(StudioIcon), new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Path data lies in a 24×24 space that OnRender scales. Kind must match a key exactly, since
    /// the dictionary uses the default ordinal comparer.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Shapes = new()
    {
        ["Monitor"] = Geometry.Parse("M3,4 H21 V17 H3 Z M8,21 H16 M12,17 V21"),
        ["Camera"] = Geometry.Parse("M3,7 H7 L9,4 H15 L17,7 H21 V20 H3 Z M16,13 A4,4 0 1 1 8,13 A4,4 0 1 1 16,13"),
        ["Mic"] = Geometry.Parse("M9,5 A3,3 0 0 1 15,5 V12 A3,3 0 0 1 9,12 Z M5,10 V12 A7,7 0 0 0 19,12 V10 M12,19 V23 M8,23 H16"),
        ["Folder"] = Geometry.Parse("M3,8 V4 H10 L13,7 H21 V10 M3,9 H23 L19,21 H1 Z"),
        ["Settings"] = Geometry.Parse("M9,2 H15 L16,6 L20,5 L23,10 L20,13 L22,17 L17,21 L14,19 L10,22 L5,20 L6,16 L2,14 V9 L6,8 Z M16,12 A4,4 0 1 1 8,12 A4,4 0 1 1 16,12"),
        ["Help"] = Geometry.Parse("M22,12 A10,10 0 1 1 2,12 A10,10 0 1 1 22,12 M9,8 C9,4 17,5 15,9 L12,12 V14 M12,17 V18"),
        ["Layers"] = Geometry.Parse("M2,7 L12,2 L22,7 L12,12 Z M2,12 L12,17 L22,12 M2,17 L12,22 L22,17"),
        ["Motion"] = Geometry.Parse("M13,5 A2,2 0 1 1 17,5 A2,2 0 1 1 13,5 M3,11 L8,8 L14,10 L17,8 M10,9 L8,15 L12,18 L11,23 M8,15 L4,21 H1 M13,11 L17,15 L22,13"),
        ["Smile"] = Geometry.Parse("M22,12 A10,10 0 1 1 2,12 A10,10 0 1 1 22,12 M7,9 V10 M17,9 V10 M7,15 Q12,21 17,15"),
        ["Eye"] = Geometry.Parse("M1,12 Q12,-2 23,12 Q12,26 1,12 Z M16,12 A4,4 0 1 1 8,12 A4,4 0 1 1 16,12"),
        ["Wave"] = Geometry.Parse("M1,13 H6 L9,3 L13,21 L16,10 L18,13 H23"),
        ["Output"] = Geometry.Parse("M9,9 A4,4 0 1 0 15,9 M6,5 A9,9 0 0 0 6,20 M18,5 A9,9 0 0 1 18,20 M12,13 V23 M9,23 H15"),
        ["Play"] = Geometry.Parse("M7,3 L21,12 L7,21 Z"),
        ["Plus"] = Geometry.Parse("M12,3 V21 M3,12 H21"),
        ["Close"] = Geometry.Parse("M5,5 L19,19 M19,5 L5,19"),
        ["Minimize"] = Geometry.Parse("M4,16 H20"),
        ["Maximize"] = Geometry.Parse("M4,4 H20 V20 H4 Z"),
        ["Edit"] = Geometry.Parse("M3,16 L16,3 L21,8 L8,21 H3 Z M13,6 L18,11 M2,23 H22"),
        ["Trash"] = Geometry.Parse("M3,5 H21 M8,5 V2 H16 V5 M5,5 L6,22 H18 L19,5 M10,9 V18 M14,9 V18"),
        ["Save"] = Geometry.Parse("M12,2 V16 M6,10 L12,16 L18,10 M3,16 V22 H21 V16"),
                ["Link"] = Geometry.Parse("M10,7 L13,4 A5,5 0 0 1 20,11 L16,15 M14,17 L11,20 A5,5 0 0 1 4,13 L8,9 M8,16 L16,8"),
                ["Fit"] = Geometry.Parse("M3,9 V3 H9 M15,3 H21 V9 M21,15 V21 H15 M9,21 H3 V15"),
        ["Search"] = Geometry.Parse("M16,10 A6,6 0 1 1 4,10 A6,6 0 1 1 16,10 M15,15 L22,22"),
        ["Check"] = Geometry.Parse("M4,12 L9,17 L20,6"),
        ["Pause"] = Geometry.Parse("M7,4 V20 M17,4 V20"),
    };
    /// <summary>
    /// Frozen geometries are read-only and can be shared by every icon instance.
    /// </summary>
    static StudioIcon() { foreach (var shape in Shapes.Values) shape.Freeze(); }
    /// <summary>
    /// Defaults to 22×22. The icon is neither hit-testable nor focusable, so clicks go to the
    /// element underneath.
    /// </summary>
    public StudioIcon() { Width = 22; Height = 22; IsHitTestVisible = false; Focusable = false; }
    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Dividing by 26 rather than 24 leaves about one unit of margin on each side for the
        // stroke. A 22×22 element gives s ≈ 0.846, a 20.3-pixel drawing and an offset of about
        // 0.85.
        double s = Math.Min(ActualWidth, ActualHeight) / 26;
        // Centers the scaled 24-unit box inside the element.
        dc.PushTransform(new TranslateTransform((ActualWidth - 24 * s) / 2, (ActualHeight - 24 * s) / 2));
        dc.PushTransform(new ScaleTransform(s, s));
        // An unknown Kind draws nothing. The pen width is given in icon units, so it scales with
        // the shape.
        if (Shapes.TryGetValue(Kind, out Geometry? shape)) dc.DrawGeometry(null, new Pen(Stroke, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, shape);
        // Pops the scale and then the translation.
        dc.Pop(); dc.Pop();
    }
}
public sealed class StudioBackdrop : FrameworkElement
{
    /// <summary>
    /// Static field initializers run before the static constructor body, so both brushes exist by
    /// the time they are frozen.
    /// </summary>
    static StudioBackdrop() { Surface.Freeze(); GridLine.Freeze(); }
    private static readonly Brush Surface = new SolidColorBrush(Color.FromRgb(9, 13, 15));
    private static readonly Pen GridLine = new(new SolidColorBrush(Color.FromRgb(20, 30, 35)), 1);
    /// <summary>
    /// Lines start at 32 and stop before the far edges, so none is drawn on the border itself.
    /// </summary>
    protected override void OnRender(DrawingContext dc) { base.OnRender(dc); dc.DrawRectangle(Surface, null, new Rect(RenderSize)); for (double x = 32; x < ActualWidth; x += 32) dc.DrawLine(GridLine, new Point(x, 0), new Point(x, ActualHeight)); for (double y = 32; y < ActualHeight; y += 32) dc.DrawLine(GridLine, new Point(0, y), new Point(ActualWidth, y)); }
}
}
