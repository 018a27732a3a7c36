/*
 * Shortens a non-negative integer string to a compact form with a suffix such as k or m, e.g. 1234
 * becomes 1.23k; any other input is returned unchanged.
 */
using System.Globalization;

namespace CybeRia.Core;

public static class CompactCount
{
    public static string Format(string value)
    {
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) || count < 0) return value;
        double number = count;
        string[] suffixes = ["", "k", "m", "b", "t", "q", "Q"];
        var suffix = 0;
        while (number >= 1000 && suffix < suffixes.Length - 1) { number /= 1000; suffix++; }
        var digits = number < 10 ? 2 : number < 100 ? 1 : 0;
        number = Math.Round(number, digits, MidpointRounding.AwayFromZero);
        // Rounding can reach 1000 again, e.g. 999999 becomes 999.999, rounds to 1000 and ends as
        // 1m.
        if (number >= 1000 && suffix < suffixes.Length - 1) { number /= 1000; suffix++; }
        return number.ToString("0.##", CultureInfo.InvariantCulture) + suffixes[suffix];
    }
}
