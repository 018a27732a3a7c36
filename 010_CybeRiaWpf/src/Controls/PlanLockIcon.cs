/*
 * Shows a fixed 28×28 rounded badge holding an image and tooltip chosen from a plan name. Both the
 * constructor and the Plan property's change callback call Refresh, which replaces the image
 * source and tooltip in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CybeRia.Wpf.Controls;

/// <summary>
/// Small icon badge used for paid-feature markers.
/// </summary>
public sealed class PlanLockIcon : Border
{
    public static readonly DependencyProperty PlanProperty =
        DependencyProperty.Register(
            nameof(Plan),
            typeof(string),
            typeof(PlanLockIcon),
            new PropertyMetadata("PRO", static (dependencyObject, _) =>
                ((PlanLockIcon)dependencyObject).Refresh()));

    /// <summary>
    /// Created once in the constructor as the border's only child; Refresh changes only its Source.
    /// </summary>
    private readonly Image _image;

    public string Plan
    {
        get => (string)GetValue(PlanProperty);
        set => SetValue(PlanProperty, value);
    }

    public PlanLockIcon()
    {
        Width = 28d;
        Height = 28d;
        Padding = new Thickness(2);
        CornerRadius = new CornerRadius(6);
        BorderThickness = new Thickness(1);
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x69, 0x75, 0xDD, 0xF6));
        Background = new SolidColorBrush(Color.FromArgb(0xDC, 0x08, 0x10, 0x17));
        _image = new Image
        {
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true
        };
        Child = _image;
        // The default "PRO" value does not raise the change callback, so the first image and
        // tooltip have to be set here.
        Refresh();
    }

    private void Refresh()
    {
        // Case and surrounding spaces are ignored, so " pro " counts as PRO. Any other value,
        // including null or empty, falls through to the premium image and tooltip.
        var normalized = (Plan ?? string.Empty).Trim().ToUpperInvariant();
        var asset = normalized == "PRO" ? "pro.png" : "premium.png";
        // A relative pack path into the WELVINEX assembly's resources.
        _image.Source = new BitmapImage(new Uri($"/WELVINEX;component/Assets/Plans/{asset}", UriKind.Relative));
        ToolTip = normalized == "PRO" ? "Requires PRO" : "Requires PREMIUM";
    }
}
