/*
 * Checks ChatSpeechText.Prepare on chat events: whitespace collapsing, shortening of letter runs,
 * link handling, emoji and symbol removal, length limits, and whether the sender's audience allows
 * speech at all. An empty result means nothing is spoken.
 */
using CybeRia.Core;

namespace CybeRia.Core.Tests;

/// <summary>Text prepared for chat-to-speech from a LIVE comment.</summary>
public class ChatSpeechTextTests
{
    [Theory]
    [InlineData("hello \t  world ", "Remove", "TextAndNumbers", 200, true, "hello world")]
    [InlineData("nooooo wayyyy", "Remove", "TextAndNumbers", 200, true, "nooo wayyy")]
    [InlineData("see https://x.io/a now", "Remove", "TextAndNumbers", 200, true, "see now")]
    [InlineData("see example.com now", "SkipMessage", "TextAndNumbers", 200, true, "")]
    [InlineData("see example.com now", "Keep", "TextAndNumbers", 200, true, "see example.com now")]
    [InlineData("I \u2764\uFE0F you \U0001F600!", "Remove", "TextAndNumbers", 200, true, "I you !")]
    [InlineData("price $5 + 3 = 8", "Remove", "TextAndNumbers", 200, true, "price 5 3 8")]
    [InlineData("abc 123, de\u0301f!", "Remove", "LettersOnly", 200, true, "abc d\u00E9f")]
    [InlineData("\U0001F600\U0001F600\U0001F600", "Remove", "TextAndNumbers", 2, false, "\U0001F600\U0001F600")]
    [InlineData("abc", "Remove", "TextAndNumbers", 0, true, "a")]
    public void Comment_is_cleaned_for_speech(string comment, string links, string content, int maximum, bool removeEmoji, string expected)
    {
        var settings = new ChatSpeechSettings { Links = links, Content = content, MaximumCharacters = maximum, RemoveEmoji = removeEmoji };
        Assert.Equal(expected, ChatSpeechText.Prepare(new TikTokEvent { Type = "chat", Comment = comment }, settings));
    }

    [Theory]
    [InlineData("Everyone", 0, false, "hi")]
    [InlineData("Followers", 0, false, "")]
    [InlineData("Followers", 2, false, "hi")]
    [InlineData("Subscribers", 1, false, "")]
    [InlineData("Subscribers", 0, true, "hi")]
    public void Audience_decides_whether_anything_is_spoken(string audience, int followRole, bool subscriber, string expected) =>
        Assert.Equal(expected, ChatSpeechText.Prepare(
            new TikTokEvent { Type = "chat", Comment = " hi ", FollowRole = followRole, IsSubscriber = subscriber },
            new ChatSpeechSettings { Audience = audience }));
}
