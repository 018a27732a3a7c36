/*
 * Decides whether a configured trigger fires for an incoming live event, and turns event data into
 * text for command templates. Matches normalizes both type strings and checks the type pairing and
 * the audience. It then hands off to a per-type rule for gifts, coin ranges, chat, likes or custom
 * events. BuildVariables produces the name-to-value map that ExpandVariables and
 * ExpandMinecraftCommand substitute into {name} placeholders. The Minecraft variant also tracks
 * quoting in the template, so each value is escaped for the quote it lands in, and it refuses
 * values that would stand as a command name without permission.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CybeRia.Core;

public static partial class EventRules
{
    public static bool Matches(TriggerConfiguration trigger, TikTokEvent liveEvent)
    {
        // NormalizeType lowercases and drops every non-alphanumeric character, so "Gift Coin
        // Range" and "gift_coin_range" both become "giftcoinrange".
        var expected = NormalizeType(trigger.Type); var actual = NormalizeType(liveEvent.Type);
        // The type pairing and the audience are checked before any per-type rule; types without a
        // rule below, such as follow, match on these two checks alone.
        if (!TypeMatches(expected, actual) || !AudienceMatches(trigger, liveEvent)) return false;
        return expected switch
        {
            "gift" => GiftMatches(trigger, liveEvent),
            "giftcoinrange" => GiftCoinRangeMatches(trigger, liveEvent),
            "chat" => ChatMatches(trigger, liveEvent.Comment),
            "likesbyperson" or "alllikes" => liveEvent.LikeCount > 0,
            "custom" => CustomMatches(trigger, liveEvent),
            _ => true
        };
    }

    /// <summary>
    /// Keys compare case-insensitively, so {giftName} and {giftname} resolve alike. Nickname falls
    /// back to the username when blank, {command} carries the same text as {comment}, {coins}
    /// repeats the diamond value, and numbers use invariant culture so they never pick up locale
    /// separators.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildVariables(TikTokEvent liveEvent, ApplicationSettings settings) => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["playername"] = settings.MinecraftPlayerName,
        ["username"] = liveEvent.Username,
        ["nickname"] = string.IsNullOrWhiteSpace(liveEvent.Nickname) ? liveEvent.Username : liveEvent.Nickname,
        ["comment"] = liveEvent.Comment,
        ["command"] = liveEvent.Comment,
        ["giftName"] = liveEvent.GiftName,
        ["giftId"] = liveEvent.GiftId.ToString(CultureInfo.InvariantCulture),
        ["giftCount"] = liveEvent.GiftCount.ToString(CultureInfo.InvariantCulture),
        ["diamonds"] = liveEvent.Diamonds.ToString(CultureInfo.InvariantCulture),
        ["coins"] = liveEvent.Diamonds.ToString(CultureInfo.InvariantCulture),
        ["likes"] = liveEvent.LikeCount.ToString(CultureInfo.InvariantCulture),
        ["viewers"] = liveEvent.ViewerCount.ToString(CultureInfo.InvariantCulture),
        ["team"] = string.Empty,
        ["picture"] = string.Empty
    };

    /// <summary>
    /// Plain substitution with no escaping; a placeholder whose name is not in the map stays in the
    /// output as written, and a null or empty template yields an empty string.
    /// </summary>
    public static string ExpandVariables(string template, IReadOnlyDictionary<string, string> variables) => string.IsNullOrEmpty(template)
        ? string.Empty
        : VariableRegex().Replace(template, match => variables.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);

    /// <summary>Expands Minecraft command text while preserving user input as inert command content.</summary>
    public static string ExpandMinecraftCommand(
        string template,
        IReadOnlyDictionary<string, string> variables,
        bool allowViewerCommand = false,
        IReadOnlyCollection<string>? commandAllowlist = null)
    {
        // Rejecting line breaks and NUL in the template keeps one template to one command;
        // substituted values get their own control-character scrub further down.
        if (template.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw new InvalidOperationException("Each Minecraft command must be a single line.");
        }

        // The template is copied in segments between placeholders while quote and escape state are
        // tracked, so each value knows whether it sits inside double quotes, single quotes or bare
        // text.
        var result = new System.Text.StringBuilder();
        var position = 0;
        var quote = '\0';
        var escaped = false;
        foreach (Match match in VariableRegex().Matches(template))
        {
            // A backslash escapes the next character, and a quote character opens a string only
            // outside one and closes it only when it matches the opener; in say "a\"b {comment}"
            // the \" does not end the string, so the placeholder still sits inside double quotes.
            for (var i = position; i < match.Index; i++)
            {
                var character = template[i];
                result.Append(character);
                if (escaped)
                {
                    escaped = false;
                }
                else if (character == '\\')
                {
                    escaped = true;
                }
                else if (quote == '\0' && character is '"' or '\'')
                {
                    quote = character;
                }
                else if (quote != '\0' && character == quote)
                {
                    quote = '\0';
                }
            }

            var variableName = match.Groups[1].Value;
            // Unknown names are copied through untouched, and scanning resumes after them with the
            // quote state unchanged.
            if (!variables.TryGetValue(variableName, out var value))
            {
                result.Append(match.Value);
                position = match.Index + match.Length;
                continue;
            }

            // Replace controls and Unicode line separators with spaces.
            var normalized = new string((value ?? string.Empty)
                .Take(2048)
                .Select(character => char.IsControl(character) || character is '\u2028' or '\u2029' ? ' ' : character)
                .ToArray());
            // The raw template text before the placeholder, with leading spaces and slashes
            // removed, shows whether the value would begin a command: either nothing precedes it,
            // or it directly follows an execute ... run clause, as in /execute as @a run
            // {comment}.
            var prefix = template[..match.Index].TrimStart().TrimStart('/').TrimStart();
            var terminalExecuteRun = prefix.Length == 0 ||
                System.Text.RegularExpressions.Regex.IsMatch(prefix, @"^(?:minecraft:)?execute\s+(?:.*\s)?run\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // A pending escape from the template would bind to the value's first character, so
            // this layout is refused whatever the value is.
            if (escaped)
            {
                throw new InvalidOperationException("Place command variables inside a complete quoted string, without a preceding escape character.");
            }
            // Outside quotes, {command} or any value in command position counts as a viewer-chosen
            // command; inside quotes it is only string content and skips this gate.
            if (quote == '\0' && (variableName.Equals("command", StringComparison.OrdinalIgnoreCase) || terminalExecuteRun))
            {
                // The root is the first word after leading spaces and slashes, so a comment of
                // "/give @s dirt" yields give. That root must appear in the allowlist (entries
                // trimmed, case ignored) and allowViewerCommand must be true; a null allowlist
                // always refuses.
                var root = normalized.TrimStart(' ', '/').Split(' ', 2)[0];
                if (!allowViewerCommand || commandAllowlist is null ||
                    !commandAllowlist.Any(allowed => String.Equals(allowed.Trim(), root, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("Viewer commands require explicit permission and an allowed command name. Use {comment} for plain text.");
                }
            }

            // Inside double quotes the value is JSON-escaped and the serialized string's outer
            // quotes are cut off. Inside single quotes backslashes are doubled before quotes are
            // escaped, so the added escapes are not doubled again. Bare values get only the
            // control-character scrub.
            result.Append(quote switch
            {
                '"' => JsonSerializer.Serialize(normalized)[1..^1],
                '\'' => normalized.Replace(@"\", @"\\").Replace("'", @"\'"),
                _ => normalized
            });
            position = match.Index + match.Length;
        }
        // Whatever follows the last placeholder is copied without further scanning.
        result.Append(template.AsSpan(position));
        return result.ToString();
    }

    private static bool AudienceMatches(TriggerConfiguration trigger, TikTokEvent liveEvent)
    {
        var audience = trigger.Audience;
        // A blank audience or Anyone passes everything; any other audience string not named below
        // matches nothing.
        if (string.IsNullOrWhiteSpace(audience) || audience.Equals("Anyone", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (audience.Equals("Super Fan", StringComparison.OrdinalIgnoreCase) || audience.Equals("Subscriber", StringComparison.OrdinalIgnoreCase))
        {
            // Super Fan or Subscriber accepts either a viewer flagged as subscribed or an event
            // that is itself a super fan or subscription event.
            return liveEvent.IsSubscriber || IsSuperFanEvent(NormalizeType(liveEvent.Type));
        }
        if (audience.Equals("Specific username", StringComparison.OrdinalIgnoreCase) || audience.Equals("Username", StringComparison.OrdinalIgnoreCase))
        {
            // Leading @ signs are stripped on both sides, so @Name and name match.
            return string.Equals(trigger.AudienceValue.TrimStart('@'), liveEvent.Username.TrimStart('@'), StringComparison.OrdinalIgnoreCase);
        }
        // Follower passes only for follow events.
        return audience.Equals("Follower", StringComparison.OrdinalIgnoreCase) && NormalizeType(liveEvent.Type) == "follow";
    }

    private static bool GiftMatches(TriggerConfiguration trigger, TikTokEvent liveEvent)
    {
        // A positive GiftId takes precedence; the gift name is compared only when no positive id
        // is set.
        if (trigger.GiftId is > 0 && trigger.GiftId != liveEvent.GiftId)
        {
            return false;
        }
        if ((trigger.GiftId is null || trigger.GiftId <= 0) && !String.IsNullOrWhiteSpace(trigger.GiftName) &&
            !String.Equals(trigger.GiftName, liveEvent.GiftName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Without the secondary option only the packet that ends a gift streak is tested, so
        // updates before the end of a streak are ignored; with it, every packet is tested.
        var countGate = trigger.SecondaryOptionEnabled || liveEvent.GiftRepeatEnd;
        // Value is the minimum GiftCount, at least 1; Value "5" needs a GiftCount of 5 or more,
        // and an unparsable Value falls back to 1.
        return countGate && liveEvent.GiftCount >= Math.Max(1, ParseInt(trigger.Value, 1));
    }

    private static bool GiftCoinRangeMatches(TriggerConfiguration trigger, TikTokEvent liveEvent)
    {
        if (!liveEvent.GiftRepeatEnd)
        {
            return false;
        }
        // Value is the minimum in diamonds (default 1, never below 0) and SecondaryValue the
        // maximum (default int.MaxValue). A maximum below the minimum is raised to it, so Value
        // 100 with SecondaryValue 50 matches exactly 100 diamonds.
        var min = Math.Max(0, ParseInt(trigger.Value, 1));
        var max = Math.Max(min, ParseInt(trigger.SecondaryValue, int.MaxValue));
        return liveEvent.Diamonds >= min && liveEvent.Diamonds <= max;
    }

    private static bool ChatMatches(TriggerConfiguration trigger, string comment)
    {
        // An empty phrase matches any chat message.
        if (string.IsNullOrWhiteSpace(trigger.Value))
        {
            return true;
        }
        var candidate = NormalizeChatText(comment);
        var phrase = NormalizeChatText(trigger.Value);
        // OptionEnabled makes every mode case-sensitive, including regex.
        var comparison = trigger.OptionEnabled ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // The mode name is type-normalized, so "Starts With" selects startswith, and an
        // unrecognized mode falls back to exact equality; regex mode uses the raw Value as its
        // pattern, not the normalized phrase.
        return NormalizeType(trigger.SecondaryValue) switch
        {
            "contains" => candidate.Contains(phrase, comparison),
            "startswith" => candidate.StartsWith(phrase, comparison),
            "endswith" => candidate.EndsWith(phrase, comparison),
            "regex" => SafeRegex(trigger.Value, candidate, ignoreCase: !trigger.OptionEnabled),
            _ => string.Equals(candidate, phrase, comparison)
        };
    }

    /// <summary>
    /// NFKC folds compatibility forms such as full-width letters to plain ones; zero-width spaces,
    /// joiners and the byte-order mark are then removed and the result is trimmed, so visually
    /// identical messages compare equal.
    /// </summary>
    private static string NormalizeChatText(string? value) => new string((value ?? string.Empty).Normalize(System.Text.NormalizationForm.FormKC)
        .Where(character => character is not ('\u200B' or '\u200C' or '\u200D' or '\uFEFF')).ToArray()).Trim();

    private static bool SafeRegex(string pattern, string value, bool ignoreCase)
    {
        try
        {
            // The 100 ms timeout bounds matching time; an invalid pattern or a timeout ends in the
            // catch and counts as no match.
            return Regex.IsMatch(value, pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None, TimeSpan.FromMilliseconds(100));
        }
        catch
        {
            return false;
        }
    }

    private static bool CustomMatches(TriggerConfiguration trigger, TikTokEvent liveEvent)
    {
        // For custom triggers Value names the event type to accept, compared after the same
        // normalization.
        if (NormalizeType(trigger.Value) != NormalizeType(liveEvent.Type))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(trigger.SecondaryValue))
        {
            return true;
        }
        // SecondaryValue is searched case-insensitively across the event's fields joined by single
        // spaces, so it can hit a username, comment, gift name or any numeric field, and can also
        // match across a field boundary.
        return string.Join(Convert.ToChar(32), liveEvent.Username, liveEvent.Nickname, liveEvent.Comment, liveEvent.GiftName,
            liveEvent.GiftId, liveEvent.GiftCount, liveEvent.Diamonds, liveEvent.LikeCount, liveEvent.ViewerCount)
            .Contains(trigger.SecondaryValue, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both gift triggers need gift events and both like triggers need like events; viewerjoin also
    /// accepts join, and custom leaves the type check to CustomMatches.
    /// </summary>
    private static bool TypeMatches(string expected, string actual) => expected switch
    {
        "gift" or "giftcoinrange" => actual == "gift",
        "likesbyperson" or "alllikes" => actual == "like",
        "viewerjoin" => actual is "viewerjoin" or "join",
        "superfan" => IsSuperFanEvent(actual),
        "custom" => true,
        _ => expected == actual
    };

    private static bool IsSuperFanEvent(string type) => type is "superfan" or "superfanjoin" or "subscription" or "subscribe" or "subscriptionrenewal" or "subrenewal" or "resubscribe" or "renewal";

    /// <summary>
    /// Commas are removed before parsing, so "1,000" reads as 1000; null or other unparsable text
    /// returns the fallback.
    /// </summary>
    private static int ParseInt(string? text, int fallback) => int.TryParse(text?.Replace(",", string.Empty), out var value) ? value : fallback;

    private static string NormalizeType(string? value) => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Placeholder names start with an ASCII letter followed by letters, digits or underscores;
    /// group 1 holds the name without braces.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z][A-Za-z0-9_]*)\}", RegexOptions.CultureInvariant)]
    private static partial Regex VariableRegex();
}
