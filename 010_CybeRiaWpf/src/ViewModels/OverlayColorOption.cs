/*
 * Builds one combo item that pairs a color code string with a frozen solid brush swatch parsed
 * from that string.
 */
using System.Windows.Media;

namespace CybeRia.Wpf.ViewModels;

/// <summary>オーバーレイ色コンボの 1 項目（色コード文字列 + 左端のスウォッチ）。</summary>
public sealed class OverlayColorOption
{
    public string Value { get; }
    public string DisplayName { get; }
    public Brush Swatch { get; }

    public OverlayColorOption(string value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
        Swatch = ColorBrush(value);
    }

    private static Brush ColorBrush(string value)
    {
        // Freezing makes the brush read-only. If the converter throws or returns no Color, the
        // swatch falls back to transparent.
        try { if (ColorConverter.ConvertFromString(value) is Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; } }
        catch { /* 解析失敗時のフォールバック */ }
        return Brushes.Transparent;
    }
}
