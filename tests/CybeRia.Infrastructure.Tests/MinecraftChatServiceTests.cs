/*
 * Checks that MinecraftChatService turns LIVE events, received through RecoveringTikTokService
 * wrapping FakeTikTok, into tellraw commands aimed at the configured player, and that BuildCommand
 * refuses an invalid player name. Parts and Text parse a command's JSON component and join its
 * extra texts, so the asserts can read the visible message.
 */
using System.Text.Json;
using CybeRia.Core;

namespace CybeRia.Infrastructure.Tests;

/// <summary>LIVE events announced in Minecraft chat with tellraw.</summary>
public class MinecraftChatServiceTests
{
    [Fact]
    public async Task Follow_and_finished_gift_combo_are_announced_to_the_player()
    {
        var settings = new ApplicationSettings { MinecraftPlayerName = "Steve" };
        var live = new FakeTikTok();
        var minecraft = new FakeMinecraft();
        // Both services take delegates, so they read the current settings object each time the
        // delegate is called.
        await using var tikTok = new RecoveringTikTokService(live, () => settings.TikTokAutoReconnect);
        await using var chat = new MinecraftChatService(tikTok, minecraft, () => settings);
        await tikTok.ConnectAsync("room");

        live.Send(new TikTokEvent { Type = "follow", UserId = "1", Username = "alice", Nickname = "Alice" });
        // A gift with GiftCount 4 and no GiftRepeatEnd is a combo still running; it and the chat
        // message add no command to the expected output.
        live.Send(new TikTokEvent { Type = "gift", UserId = "1", Nickname = "Alice", GiftName = "Rose", GiftCount = 4 });
        live.Send(new TikTokEvent { Type = "chat", UserId = "1", Nickname = "Alice", Comment = "hello" });
        live.Send(new TikTokEvent { Type = "gift", UserId = "1", Nickname = "Alice", GiftName = "Rose", GiftCount = 5, GiftRepeatEnd = true });
        // A super fan renewal is announced as a subscription, as the executor counts it.
        live.Send(new TikTokEvent { Type = "renewal", UserId = "2", Nickname = "Bob" });

        // Polling waits for three commands, then the pause gives any extra command time to arrive
        // before the exact count is checked.
        Assert.True(await Until.TrueAsync(() => minecraft.Commands.Count >= 3));
        await Task.Delay(100);
        var commands = minecraft.Commands.ToArray();
        Assert.Equal(3, commands.Length);
        Assert.All(commands, command => Assert.StartsWith("tellraw Steve {", command));
        // Text joins the extra parts, so the announcement is the end of the visible message.
        Assert.EndsWith("New follower Alice", Text(commands[0]));
        Assert.EndsWith("Alice sent Rose x5", Text(commands[1]));
        Assert.EndsWith("New subscriber Bob!", Text(commands[2]));
        // The gift comes from this session's follower, so the name takes the follower colour.
        var name = Parts(commands[1]).Single(part => part.GetProperty("text").GetString() == "Alice");
        Assert.Equal(MinecraftChatColors.Normalize(settings.MinecraftChat.FollowerColor), name.GetProperty("color").GetString());
    }

    [Theory]
    [InlineData("Steve", true)]
    [InlineData("Steve @a", false)]
    [InlineData("", false)]
    public void Only_a_valid_player_name_becomes_the_tellraw_target(string player, bool built)
    {
        var settings = new MinecraftChatSettings();
        // Uses Events[1] of the default chat settings; a name with a space and a selector, or an
        // empty one, gives null.
        var command = MinecraftChatService.BuildCommand(settings, settings.Events[1], new TikTokEvent { Nickname = "Alice" }, player);
        Assert.Equal(built, command is not null);
    }

    /// <summary>
    /// The JSON component starts at the first brace, right after the tellraw target.
    /// </summary>
    private static List<JsonElement> Parts(string command) =>
        JsonDocument.Parse(command[command.IndexOf('{')..]).RootElement.GetProperty("extra").EnumerateArray().ToList();

    private static string Text(string command) => string.Concat(Parts(command).Select(part => part.GetProperty("text").GetString()));
}
