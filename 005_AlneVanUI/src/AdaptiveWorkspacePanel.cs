/*
 * Lays out three child panes in one of three arrangements chosen by width: three side-by-side
 * columns from 1050, two columns above a full-width third pane from 740, and a single stacked
 * column below that. Measure and arrange share the Widths split and Gap spacing, and arrange
 * reuses the DesiredSize values from the preceding measure pass.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace AlneVan.UI;
public sealed class AdaptiveWorkspacePanel : Panel
{
    public static readonly DependencyProperty ViewportHeightProperty =
        DependencyProperty.Register(nameof(ViewportHeight), typeof(double), typeof(AdaptiveWorkspacePanel),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public double ViewportHeight { get => (double)GetValue(ViewportHeightProperty); set => SetValue(ViewportHeightProperty, value); }
    private const double Gap = 12;
    protected override Size MeasureOverride(Size availableSize)
    {
        double width = double.IsInfinity(availableSize.Width) ? 1200 : Math.Max(1, availableSize.Width);
        var widths = Widths(width);
        // Children get at least 620 of height: a ViewportHeight of 800 gives 798, while the
        // default 0 gives -2 and falls back to 620.
        double childHeight = Math.Max(620, double.IsFinite(ViewportHeight) ? ViewportHeight - 2 : 620);
        for (int i = 0; i < InternalChildren.Count; i++) InternalChildren[i].Measure(new Size(widths[i], childHeight));
        // Fewer than three children report zero height; otherwise stacked rows add Gap between
        // them.
        double desired = InternalChildren.Count < 3 ? 0
            : width >= 1050 ? InternalChildren.Cast<UIElement>().Max(c => c.DesiredSize.Height)
            : width >= 740 ? Math.Max(InternalChildren[0].DesiredSize.Height, InternalChildren[1].DesiredSize.Height) + Gap + InternalChildren[2].DesiredSize.Height
            : InternalChildren.Cast<UIElement>().Sum(c => c.DesiredSize.Height) + 2 * Gap;
        return new Size(width, desired);
    }
    /// <summary>
    /// Wide widths subtract two gaps before the 27/38/35 split, so 1200 gives about 317.5, 446.9
    /// and 411.6 plus 24 of gaps; 900 gives 355.2 and 532.8, with the third pane at the full 900.
    /// </summary>
    private static double[] Widths(double w) => w >= 1050 ? [(w - 24) * .27, (w - 24) * .38, (w - 24) * .35] : w >= 740 ? [(w - Gap) * .40, (w - Gap) * .60, w] : [w, w, w];
    protected override Size ArrangeOverride(Size finalSize)
    {
        double w = finalSize.Width; var widths = Widths(w);
        if (InternalChildren.Count != 3) return finalSize;
        if (w >= 1050)
        {
            double x = 0; for (int i = 0; i < 3; i++) { InternalChildren[i].Arrange(new Rect(x, 0, widths[i], finalSize.Height)); x += widths[i] + Gap; }
        }
        else if (w >= 740)
        {
            double h = Math.Max(InternalChildren[0].DesiredSize.Height, InternalChildren[1].DesiredSize.Height);
            InternalChildren[0].Arrange(new Rect(0, 0, widths[0], h)); InternalChildren[1].Arrange(new Rect(widths[0] + Gap, 0, widths[1], h)); InternalChildren[2].Arrange(new Rect(0, h + Gap, w, InternalChildren[2].DesiredSize.Height));
        }
        else
        {
            double y = 0; for (int i = 0; i < 3; i++) { double h = InternalChildren[i].DesiredSize.Height; InternalChildren[i].Arrange(new Rect(0, y, w, h)); y += h + Gap; }
        }
        return finalSize;
    }
}
