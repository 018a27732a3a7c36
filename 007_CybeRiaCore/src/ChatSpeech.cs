/*
 * Turns a live chat comment into speakable text, or returns an empty string when the message
 * should not be spoken. Prepare applies the settings in order: audience filter, link handling,
 * per-character filtering, whitespace collapsing, shortening of repeated characters, then
 * truncation to a maximum length.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CybeRia.Core;

public sealed class ChatSpeechSettings
{
    public bool Enabled { get; set; }
    public string Audience { get; set; } = "Everyone";
    public string Content { get; set; } = "TextAndNumbers";
    public bool RemoveEmoji { get; set; } = true;
    public bool RemoveSymbols { get; set; } = true;
    public string Links { get; set; } = "Remove";
    public bool PreventSpam { get; set; } = true;
    public int CooldownSeconds { get; set; } = 3;
    public int MaximumCharacters { get; set; } = 200;
    public int QueueLength { get; set; } = 12;
    public int QueueAgeSeconds { get; set; } = 30;
    public bool DropOldest { get; set; } = true;

    /// <summary>
    /// All members are value types or strings, so the shallow copy is independent of the original.
    /// </summary>
    public ChatSpeechSettings Clone() => (ChatSpeechSettings)MemberwiseClone();
}

public static partial class ChatSpeechText
{
    [GeneratedRegex("(?:https?://|www\\.)\\S+|\\b[\\p{L}\\p{N}-]+\\.(?:com|net|org|io|app|gg)(?:/\\S*)?", RegexOptions.IgnoreCase)]
    private static partial Regex Link();

    [GeneratedRegex(@"(\S)\1{3,}")]
    private static partial Regex Repeated();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    public static string Prepare(TikTokEvent item, ChatSpeechSettings settings)
    {
        // && binds tighter than ||, so the message is dropped for the Followers audience when
        // FollowRole is neither 1 nor 2, or for Subscribers when the sender is not a subscriber.
        if (settings.Audience == "Followers" && item.FollowRole is not (1 or 2) ||
            settings.Audience == "Subscribers" && !item.IsSubscriber)
            return "";

        var text = item.Comment ?? "";
        // With SkipMessage any link drops the whole message; with Remove links become spaces;
        // other values leave links in place.
        if (settings.Links == "SkipMessage" && Link().IsMatch(text)) return "";
        if (settings.Links == "Remove") text = Link().Replace(text, " ");

        var cleaned = new StringBuilder();
        foreach (var rune in text.Normalize(NormalizationForm.FormC).EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            // Variation selectors, the zero-width joiner and the keycap combining mark also count
            // as emoji, so leftover pieces of emoji sequences are removed with them.
            var emoji = rune.Value is >= 0x1F000 and <= 0x1FAFF or >= 0x2600 and <= 0x27BF or >= 0xFE0E and <= 0xFE0F or 0x200D or 0x20E3;
            if (settings.RemoveEmoji && emoji) continue;
            if (settings.Content == "LettersOnly" && !Rune.IsLetter(rune) && !Rune.IsWhiteSpace(rune) &&
                category is not (UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark)) continue;
            if (settings.RemoveSymbols && !emoji && category is UnicodeCategory.MathSymbol or UnicodeCategory.CurrencySymbol or UnicodeCategory.ModifierSymbol or UnicodeCategory.OtherSymbol) continue;
            if (category == UnicodeCategory.Control && !Rune.IsWhiteSpace(rune)) continue;
            cleaned.Append(rune.ToString());
        }

        text = Whitespace().Replace(cleaned.ToString(), " ").Trim();
        // Cuts a run of four or more identical non-space characters to three, e.g. "nooooo"
        // becomes "nooo".
        if (settings.PreventSpam) text = Repeated().Replace(text, "$1$1$1");
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        var result = new StringBuilder();
        var count = 0;
        // Counts text elements rather than chars so combined characters stay whole; the limit is
        // clamped to 1..1000, so a limit of 200 keeps the first 200 elements.
        while (enumerator.MoveNext() && count++ < Math.Clamp(settings.MaximumCharacters, 1, 1000))
            result.Append(enumerator.GetTextElement());
        return result.ToString().Trim();
    }
}
