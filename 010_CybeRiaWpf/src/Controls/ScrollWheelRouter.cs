/*
 * Turns mouse-wheel or browser wheel input into an immediate vertical offset change on the nearest
 * ScrollViewer that can move. Two inheritable attached properties let a subtree set a speed
 * multiplier and ask for pixel-based movement. Both entry points compute deltas and hand them to
 * Scroll. Scroll walks up from the source element and moves the first viewer that still has room
 * in that direction. It returns true only when it set an offset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace CybeRia.Wpf.Controls;

/// <summary>
/// Converts wheel input into a direct, non-inertial ScrollViewer movement.
/// </summary>
public static class ScrollWheelRouter
{
    /// <summary>
    /// Inherits, so setting it on an ancestor applies to every descendant that does not set its own
    /// value.
    /// </summary>
    public static readonly DependencyProperty WheelMultiplierProperty =
        DependencyProperty.RegisterAttached(
            "WheelMultiplier",
            typeof(double),
            typeof(ScrollWheelRouter),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty UsePixelWheelProperty =
        DependencyProperty.RegisterAttached(
            "UsePixelWheel",
            typeof(bool),
            typeof(ScrollWheelRouter),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetWheelMultiplier(DependencyObject element, double value) =>
        element.SetValue(WheelMultiplierProperty, value);

    /// <summary>
    /// The clamp applies only on read; a stored 20 is used as 12, and a stored 0.1 as 0.25.
    /// </summary>
    public static double GetWheelMultiplier(DependencyObject element) =>
        Math.Clamp((double)element.GetValue(WheelMultiplierProperty), 0.25d, 12d);

    public static void SetUsePixelWheel(DependencyObject element, bool value) =>
        element.SetValue(UsePixelWheelProperty, value);

    public static bool GetUsePixelWheel(DependencyObject element) =>
        (bool)element.GetValue(UsePixelWheelProperty);

    public static bool ScrollFromMouseWheel(DependencyObject source, int wheelDelta)
    {
        var multiplier = GetWheelMultiplier(source);
        var lines = SystemParameters.WheelScrollLines;
        // A setting of zero means no wheel scrolling.
        if (wheelDelta == 0 || lines == 0)
        {
            return false;
        }

        var wheelClicks = wheelDelta / 120d;
        var pixelDelta = lines < 0
            ? -Math.Sign(wheelDelta) * 260d * multiplier
            : -wheelClicks * 40d * multiplier;
        var logicalDelta = lines < 0
            ? -Math.Sign(wheelDelta) * multiplier
            : -wheelClicks * multiplier;
        return Scroll(source, pixelDelta, logicalDelta, GetUsePixelWheel(source));
    }

    public static bool ScrollFromBrowser(DependencyObject source, double deltaY, int deltaMode)
    {
        var multiplier = GetWheelMultiplier(source);

        // Convert DOM delta modes (lines, pages) to pixels.
        var pixelVector = deltaMode switch
        {
            1 => deltaY * 16d,
            2 => deltaY * 600d,
            _ => deltaY
        };

        return Scroll(source, pixelVector * multiplier, null, true);
    }

    private static bool Scroll(DependencyObject source, double pixelDelta, double? logicalDelta, bool preferPixels)
    {
        // Deltas below 0.01 count as no movement.
        if (Math.Abs(pixelDelta) < 0.01d)
        {
            return false;
        }

        // At each ancestor, the candidate is the element itself if it is a ScrollViewer, or the
        // first ScrollViewer inside an ItemsControl. Viewers already at their limit in this
        // direction are skipped, so the scroll passes outward to an enclosing viewer.
        for (DependencyObject? current = source; current is not null; current = GetParent(current))
        {
            var viewer = current as ScrollViewer ?? (current is ItemsControl itemsControl ? FindScrollViewer(itemsControl) : null);
            if (viewer is null || !CanScroll(viewer, pixelDelta))
            {
                continue;
            }

            // The logical delta is used only when pixels are not preferred, the viewer scrolls by
            // content units and a logical value exists; the offset is then in those units rather
            // than pixels.
            var delta = !preferPixels && viewer.CanContentScroll && logicalDelta.HasValue
                ? logicalDelta.Value
                : pixelDelta;
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset + delta);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The 0.5 tolerance treats an offset of 99.8 with a scrollable height of 100 as already at the
    /// bottom.
    /// </summary>
    private static bool CanScroll(ScrollViewer viewer, double pixelDelta) =>
        viewer.ScrollableHeight > 0.5d &&
        (pixelDelta < 0d
            ? viewer.VerticalOffset > 0.5d
            : viewer.VerticalOffset < viewer.ScrollableHeight - 0.5d);

    /// <summary>
    /// Depth-first search in child order; the first ScrollViewer found wins, even if it is deeply
    /// nested.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is ScrollViewer viewer)
            {
                return viewer;
            }

            var descendant = FindScrollViewer(child);
            if (descendant is not null)
            {
                return descendant;
            }
        }

        return null;
    }

    /// <summary>
    /// The visual parent is tried first. Content elements that are not visuals, and elements with
    /// no visual parent, fall back to their logical parent.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject child)
    {
        if (child is Visual or Visual3D)
        {
            var visualParent = VisualTreeHelper.GetParent(child);
            if (visualParent is not null)
            {
                return visualParent;
            }
        }

        return child switch
        {
            FrameworkContentElement content => content.Parent ?? ContentOperations.GetParent(content),
            FrameworkElement element => element.Parent,
            _ => LogicalTreeHelper.GetParent(child)
        };
    }
}
