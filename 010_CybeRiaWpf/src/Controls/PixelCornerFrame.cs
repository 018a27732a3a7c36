/*
 * Draws four decorative corner brackets on top of the normal Border rendering when ShowCorners is
 * true. OnRender works out one clamped corner size, then draws the same top-left design four times
 * under mirror transforms to reach every corner. Each bracket is two L-shaped strokes and two
 * small squares, painted with three faded copies of CornerBrush. All three properties are
 * registered with AffectsRender, so changing any of them triggers a redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CybeRia.Wpf.Controls;

/// <summary>
/// A decorative transparent frame with crisp custom-drawn pixel corners.
/// </summary>
public sealed class PixelCornerFrame : Border
{
    public static readonly DependencyProperty ShowCornersProperty = DependencyProperty.Register(
        nameof(ShowCorners),
        typeof(bool),
        typeof(PixelCornerFrame),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CornerBrushProperty = DependencyProperty.Register(
        nameof(CornerBrush),
        typeof(Brush),
        typeof(PixelCornerFrame),
        new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CornerSizeProperty = DependencyProperty.Register(
        nameof(CornerSize),
        typeof(double),
        typeof(PixelCornerFrame),
        new FrameworkPropertyMetadata(24d, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool ShowCorners
    {
        get => (bool)GetValue(ShowCornersProperty);
        set => SetValue(ShowCornersProperty, value);
    }

    public Brush CornerBrush
    {
        get => (Brush)GetValue(CornerBrushProperty);
        set => SetValue(CornerBrushProperty, value);
    }

    public double CornerSize
    {
        get => (double)GetValue(CornerSizeProperty);
        set => SetValue(CornerSizeProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var width = ActualWidth;
        var height = ActualHeight;
        // Nothing is drawn when the frame is smaller than 12 units in either direction or the
        // brush is null.
        if (!ShowCorners || width < 12d || height < 12d || CornerBrush is null)
        {
            return;
        }

        // The size is capped at half the shorter side, then clamped to 6..28. For example,
        // CornerSize 24 on a 40×100 frame gives min(24, 20) = 20; CornerSize 50 on a 200×200 frame
        // gives 50, clamped to 28.
        var size = Math.Clamp(Math.Min(CornerSize, Math.Min(width, height) / 2d), 6d, 28d);

        DrawMirroredCorner(drawingContext, size, Transform.Identity);
        // This matrix maps x to width − x, mirroring the top-left design into the top-right
        // corner. The next matrix maps y to height − y for bottom-left, and the last flips both
        // axes for bottom-right.
        DrawMirroredCorner(drawingContext, size, new MatrixTransform(-1, 0, 0, 1, width, 0));
        DrawMirroredCorner(drawingContext, size, new MatrixTransform(1, 0, 0, -1, 0, height));
        DrawMirroredCorner(drawingContext, size, new MatrixTransform(-1, 0, 0, -1, width, height));
    }

    private void DrawMirroredCorner(DrawingContext drawingContext, double size, Transform transform)
    {
        // Push and Pop bracket the drawing so each transform applies to one corner only; without
        // the Pop, the transforms would stack onto the later corners.
        drawingContext.PushTransform(transform);
        DrawTopLeftCorner(drawingContext, size);
        drawingContext.Pop();
    }

    private void DrawTopLeftCorner(DrawingContext drawingContext, double size)
    {
        // The design sits on a 26-unit grid scaled to the corner size, so a size of 26 gives one
        // unit per grid step.
        var pixel = size / 26d;
        // Opacity is multiplied, so a CornerBrush that is already translucent ends up fainter
        // still.
        var brush = CloneWithOpacity(CornerBrush, 0.58);
        var glowBrush = CloneWithOpacity(CornerBrush, 0.06);
        var accentBrush = CloneWithOpacity(CornerBrush, 0.24);

        var outline = new StreamGeometry();
        using (StreamGeometryContext context = outline.Open())
        {
            // The outer L runs from grid point (1,14) up to (1,1), then right to (14,1), as an
            // open, unfilled line. The inner L repeats the shape from (5,18) through (5,6) to
            // (18,6).
            context.BeginFigure(new Point(1 * pixel, 14 * pixel), isFilled: false, isClosed: false);
            context.PolyLineTo(
            [
                new Point(1 * pixel, 1 * pixel),
                new Point(14 * pixel, 1 * pixel),
            ], true, false);
        }
        outline.Freeze();

        var inner = new StreamGeometry();
        using (StreamGeometryContext context = inner.Open())
        {
            context.BeginFigure(new Point(5 * pixel, 18 * pixel), isFilled: false, isClosed: false);
            context.PolyLineTo(
            [
                new Point(5 * pixel, 6 * pixel),
                new Point(18 * pixel, 6 * pixel),
            ], true, false);
        }
        inner.Freeze();

        // Drawing order sets the layering: a wide faint glow stroke first, then the main stroke
        // over the same outline, then the inner line. Each pen width has a floor so the lines stay
        // visible at small sizes.
        drawingContext.DrawGeometry(
            null,
            new Pen(glowBrush, Math.Max(2d, 3d * pixel)),
            outline);

        drawingContext.DrawGeometry(
            null,
            new Pen(brush, Math.Max(1d, 1.35 * pixel)),
            outline);

        drawingContext.DrawGeometry(
            null,
            new Pen(accentBrush, Math.Max(1d, 1.15 * pixel)),
            inner);

        // Two square dots, of 3 and 2 grid units, at grid points (15,0) and (18,16).
        DrawPixel(drawingContext, brush, 15, 0, 3, pixel);
        DrawPixel(drawingContext, accentBrush, 18, 16, 2, pixel);
    }

    /// <summary>
    /// Position and side length are rounded to whole units, and the side is at least 2. At scale 1,
    /// (15,0,3) becomes a 3×3 square at (15,0). At scale 6/26 ≈ 0.23, it becomes a 2×2 square at
    /// (3,0), because round(0.69) = 1 is raised to 2.
    /// </summary>
    private static void DrawPixel(DrawingContext drawingContext, Brush brush, double x, double y, double size, double scale)
    {
        drawingContext.DrawRectangle(
            brush,
            null,
            new Rect(
                Math.Round(x * scale),
                Math.Round(y * scale),
                Math.Max(2d, Math.Round(size * scale)),
                Math.Max(2d, Math.Round(size * scale))));
    }

    private static Brush CloneWithOpacity(Brush source, double opacity)
    {
        // Working on a clone leaves the caller's CornerBrush untouched. Freezing the clone when
        // possible makes it immutable for rendering.
        var clone = source.CloneCurrentValue();
        clone.Opacity *= opacity;
        if (clone.CanFreeze)
        {
            clone.Freeze();
        }

        return clone;
    }
}
