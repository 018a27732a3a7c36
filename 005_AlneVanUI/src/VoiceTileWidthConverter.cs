/*
 * Turns an available width into a tile width for two to eight columns of about 132 units each.
 */
using System.Globalization;
using System.Windows.Data;

namespace AlneVan.UI;

public sealed class VoiceTileWidthConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing, non-finite or non-positive width falls back to 600, giving 4 columns of 150;
        // a width of 200 gives 2 columns of 100.
        var width = value is double raw && double.IsFinite(raw) && raw > 0 ? raw : 600;
        var columns = Math.Clamp((int)(width / 132), 2, 8);
        return Math.Max(80, Math.Floor(width / columns));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
