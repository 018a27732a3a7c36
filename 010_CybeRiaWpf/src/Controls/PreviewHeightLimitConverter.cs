using System.Globalization;
using System.Windows.Data;

namespace CybeRia.Wpf.Controls;

/// <summary>
/// Converts a height to two thirds of it minus 80, but at least 160.
/// </summary>
public sealed class PreviewHeightLimitConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double height
            ? Math.Max(160d, height * 2d / 3d - 80d)
            : 400d;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
