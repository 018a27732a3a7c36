/*
 * Splits a news line into plain, bold and link parts and opens links through the shell.
 * ParseInline walks the Tokens matches in order, and TryCreateLink decides which URL candidates
 * become links. OpenLink repeats that check before starting a process.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CybeRia.Wpf.Services;

/// <summary>Converts escaped news lines into plain/link runs for read-only WPF rendering, without HTML or arbitrary styling.</summary>
public static partial class NewsTextParser
{
    public sealed record Part(string Text, Uri? Link = null, bool Bold = false);
    [GeneratedRegex(@"\[([^\]\r\n]+)\]\((https?://[^\s)]+)\)|https?://[^\s<>]+|www\.[^\s<>]+|\*\*([^*\r\n]+)\*\*", RegexOptions.IgnoreCase)]
    private static partial Regex Tokens();
    public static IEnumerable<Part> ParseInline(string text)
    { // One linear pass; text between tokens and unmatched markers stays plain.
        int position = 0;
        foreach (System.Text.RegularExpressions.Match match in Tokens().Matches(text))
        {
            if (match.Index > position) yield return new(text[position..match.Index]);
            if (match.Groups[3].Success) { yield return new(match.Groups[3].Value, Bold: true); position = match.Index + match.Length; continue; }
            var labeled = match.Groups[1].Success;
            // A labeled link keeps its target unchanged, while a bare URL has trailing punctuation
            // trimmed.
            string raw = labeled ? match.Groups[2].Value : TrimUrlEnd(match.Value);
            if (TryCreateLink(raw, out var uri))
            {
                yield return new(labeled ? match.Groups[1].Value : raw, uri);
                if (!labeled && raw.Length < match.Length) yield return new(match.Value[raw.Length..]);
            }
            else yield return new(match.Value);
            position = match.Index + match.Length;
        }
        if (position < text.Length) yield return new(text[position..]);
    }
    private static string TrimUrlEnd(string text)
    {
        var result = text.TrimEnd('.', ',', ';', ':', '!', '?', '"', '\'', '。', '，', '！', '？');
        while (result.EndsWith(')') && result.Count(c => c == ')') > result.Count(c => c == '(')) result = result[..^1];
        return result.TrimEnd(']', '}');
    }
    public static bool TryCreateLink(string? text, out Uri? uri)
    {
        string value = text?.Trim() ?? "";
        if (value.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) value = "https://" + value; // A trusted reader may linkify a bare host; still open only exact http(s).
        // Only http or https URIs with a non-empty host are accepted.
        return Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && !string.IsNullOrEmpty(uri.Host);
    }
    public static void OpenLink(Uri uri)
    {
        // The check is repeated here, so a Uri built elsewhere with another scheme is never
        // launched.
        if (!TryCreateLink(uri.AbsoluteUri, out _)) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException) { Trace.TraceWarning("Unable to open news link: {0}", exception.Message); }
    }
}
