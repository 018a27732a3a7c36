/*
 * Checks how EventRules fills {name} placeholders in game command templates. BuildVariables turns
 * an event plus settings into a variable map, and ExpandMinecraftCommand substitutes it into a
 * template. Viewer text is escaped for the context it lands in. Templates where viewer text could
 * act as a command are refused, unless a viewer command is permitted and its root is on the
 * allowlist.
 */
using System.Text.Json;
using CybeRia.Core;

namespace CybeRia.Core.Tests;

/// <summary>Minecraft command expansion as the executor and the "test command" button use it.</summary>
public class EventRulesTests
{
    /// <summary>
    /// Gift, count and viewer values are fixed here, so cases differ only in comment and nickname;
    /// the player name comes from settings.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Variables(string comment = "", string nickname = "") =>
        EventRules.BuildVariables(
            new TikTokEvent { Username = "alice", Nickname = nickname, Comment = comment, GiftName = "Rose", GiftId = 5655, GiftCount = 3, Diamonds = 1, LikeCount = 7, ViewerCount = 12 },
            new ApplicationSettings { MinecraftPlayerName = "Steve" });

    [Fact]
    public void Gift_event_expands_into_the_preset_command()
    {
        var command = EventRules.ExpandMinecraftCommand(
            "execute at {playername} run summon skeleton ~1 ~ ~1 {GiftName}x{giftCount} id={giftId} by {nickname} {coins}/{likes}/{viewers} {unknown}",
            Variables());

        // Blank nickname falls back to the username; names are case-insensitive; unknown ones stay.
        Assert.Equal("execute at Steve run summon skeleton ~1 ~ ~1 Rosex3 id=5655 by alice 1/7/12 {unknown}", command);
    }

    [Theory]
    [InlineData("say {comment}", "a\nb\u2028c", "say a b c")]
    [InlineData("say '{comment}'", @"it's \ ok", @"say 'it\'s \\ ok'")]
    [InlineData("say \"{command}\"", "/op me", "say \"/op me\"")]
    public void Viewer_text_is_inserted_as_inert_content(string template, string comment, string expected) =>
        Assert.Equal(expected, EventRules.ExpandMinecraftCommand(template, Variables(comment)));

    [Fact]
    public void Viewer_text_inside_a_json_string_cannot_break_out_of_it()
    {
        // The comment tries to close the JSON string and object and start another component.
        // Parsing the result and reading back the exact comment as the "text" value shows it
        // stayed inside the string.
        const string comment = "x\"},{\"text\":\"@everyone\\";
        var command = EventRules.ExpandMinecraftCommand("tellraw @a {\"text\":\"{comment}\"}", Variables(comment));

        using var json = JsonDocument.Parse(command["tellraw @a ".Length..]);
        Assert.Equal(comment, json.RootElement.GetProperty("text").GetString());
    }

    [Theory]
    [InlineData("say hi\n{comment}", "x", false)]           // several lines in one template
    [InlineData("{command}", "give @p diamond", false)]      // viewer command without permission
    [InlineData("{command}", "op alice", true)]              // permitted, but root not on the allowlist
    [InlineData("/ {comment}", "op alice", true)]            // any value in command position
    [InlineData("execute as @a run {nickname}", "", true)]   // value after "execute ... run"
    [InlineData("say \\{comment}", "x", true)]               // value right after an escape
    public void Unsafe_placements_are_refused(string template, string comment, bool allowViewerCommand) =>
        Assert.Throws<InvalidOperationException>(() =>
            EventRules.ExpandMinecraftCommand(template, Variables(comment, "op alice"), allowViewerCommand, ["give"]));

    [Theory]
    [InlineData("{command}", "/GIVE @p diamond", "/GIVE @p diamond")]
    [InlineData("execute as @a run {command}", "give @s apple", "execute as @a run give @s apple")]
    public void Allowlisted_viewer_command_runs(string template, string comment, string expected) =>
        Assert.Equal(expected, EventRules.ExpandMinecraftCommand(template, Variables(comment), true, [" give "]));
}
