/*
 * Builds an EventExecutionService over recording fakes and a real OverlayServerService, sends
 * TikTok events against the active preset of a fresh AppState, and checks which Minecraft
 * commands, overlay cards and sounds result. Setup holds one test's pieces. The executor's event
 * order and goal routing both read the same State, so a test that edits the preset changes what
 * the executor sees. Disposing Setup removes the temporary folder.
 */
using CybeRia.Core;

namespace CybeRia.Infrastructure.Tests;

/// <summary>Live events run the active preset's rules, built as AppRuntime builds the executor.</summary>
public class EventExecutionServiceTests
{
    private sealed class Setup : IDisposable
    {
        public readonly TempFolder Folder = new();
        public readonly AppState State = new();
        public readonly FakeMinecraft Minecraft = new();
        public readonly FakeAudio Audio = new();
        public readonly OverlayServerService Overlay;
        public readonly EventExecutionService Executor;
        public readonly ApplicationSettings Settings = new() { MinecraftPlayerName = "Steve" };

        public Setup()
        {
            // The overlay is given the temporary folder in its list argument; the gift test's
            // alert image is written to that folder, and its card media is expected under /media/.
            Overlay = new OverlayServerService([Folder.Path]);
            // The plan is fixed to Free. A rule's order is its index in the active preset's event
            // list (FindIndex gives -1 when the id is absent). Goal ownership is asked of
            // GoalEventRouting with this same State.
            Executor = new EventExecutionService(Minecraft, new FakeSpeech(), Audio, Overlay,
                planProvider: () => PlanPolicy.Free,
                eventOrderProvider: id => State.EnsureActivePreset().Events.FindIndex(item => item.Id == id),
                isGoalManagedEvent: (id, type) => GoalEventRouting.OwnsSignal(State, PlanPolicy.Free, id, type));
        }

        /// <summary>
        /// Only the temporary folder is deleted here.
        /// </summary>
        public void Dispose() => Folder.Dispose();
    }

    [Fact]
    public async Task Gift_runs_the_matching_rule_and_another_gift_does_not()
    {
        using var setup = new Setup();
        var sound = setup.Folder.Combine("boom.mp3");
        File.WriteAllBytes(sound, [0xff, 0xfb, 0x90, 0x00]);
        var image = setup.Folder.Combine("alert.png");
        File.WriteAllBytes(image, Until.Png);
        var preset = setup.State.EnsureActivePreset();
        // Single throws unless the default active preset holds exactly one Gift rule; the test
        // then rewrites that rule's commands, sound and alert.
        var rose = preset.Events.Single(item => item.Trigger.Type == "Gift");
        rose.Function.Commands = ["execute at {playername} run summon creeper ~ ~ ~", "say {nickname} x{giftCount}"];
        rose.Audio.FileName = sound;
        rose.Alert = new AlertConfiguration { Enabled = true, MediaPath = image };

        // GiftCount 3 with GiftRepeatEnd set is a finished combo. The expected output runs both
        // commands three times, once per gift: {playername} becomes Steve from settings,
        // {nickname} becomes Alice and {giftCount} becomes 3.
        await setup.Executor.HandleAsync(preset, new TikTokEvent { Type = "gift", Username = "alice", Nickname = "Alice", GiftName = "Rose", GiftCount = 3, GiftRepeatEnd = true, Diamonds = 1 }, setup.Settings);

        // Only the first six commands are compared, so further commands sent by the rule do not
        // fail the test.
        Assert.Equal(["execute at Steve run summon creeper ~ ~ ~", "say Alice x3", "execute at Steve run summon creeper ~ ~ ~", "say Alice x3", "execute at Steve run summon creeper ~ ~ ~", "say Alice x3"],
            setup.Minecraft.Commands.Take(6));
        // One overlay card is published for the matched rule. It carries the function name, and
        // the alert image path is rewritten to a /media/ URL.
        var card = Assert.Single(setup.Overlay.RecentEvents);
        Assert.Equal(rose.Function.Name, card.FunctionName);
        Assert.True(card.AlertEnabled);
        Assert.StartsWith("/media/", card.AlertMedia);
        // The sound is played once for the whole combo, not once per gift, and by its full path.
        Assert.Equal(Path.GetFullPath(sound), Assert.Single(setup.Audio.Played).Path);

        setup.Minecraft.Commands.Clear();
        // Lion matches no rule: Bob's gift sends no command, and the overlay still lists one
        // recent event.
        await setup.Executor.HandleAsync(preset, new TikTokEvent { Type = "gift", Username = "bob", GiftName = "Lion", GiftCount = 1, GiftRepeatEnd = true }, setup.Settings);
        Assert.Empty(setup.Minecraft.Commands);
        Assert.Single(setup.Overlay.RecentEvents);
    }

    /// <summary>
    /// The cases show that matching goes by Username whether UserId is empty or set, and that the
    /// leading @ of the configured value need not appear in the sender's username.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("6812345678901234567", true)]
    [InlineData("6812345678901234567", false)]
    public async Task Specific_username_audience_matches_the_senders_username(string userId, bool sameUser)
    {
        using var setup = new Setup();
        var preset = setup.State.EnsureActivePreset();
        var chat = preset.Events.Single(item => item.Trigger.Type == "Chat");
        chat.Trigger.Audience = "Specific username";
        chat.Trigger.AudienceValue = "@alice";

        await setup.Executor.HandleAsync(preset, new TikTokEvent { Type = "chat", UserId = userId, Username = sameUser ? "alice" : "bob", Comment = "hi" }, setup.Settings);

        // The count of 1 relies on the default Chat rule sending exactly one command.
        Assert.Equal(sameUser ? 1 : 0, setup.Minecraft.Commands.Count);
    }
}
