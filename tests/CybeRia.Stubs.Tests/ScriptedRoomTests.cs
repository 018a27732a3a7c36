/*
 * End-to-end tests that use TikTokLiveService in script mode, wrapped in RecoveringTikTokService
 * with short delays. Each test writes a JSON-lines script named after a room id into
 * StubFolders.Scripts, the folder the live service reads, and then connects to that id. The first
 * test joins AccountService, EventExecutionService and LiveEventPipelineService over
 * FakeMinecraft, so a scripted gift and chat run the active preset's matching rules with their
 * placeholders filled. The other tests check that a room_closed or live_ended event ends the
 * connection with no recovery, and that connecting to an id with no script throws without any
 * retry.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using CybeRia.Core;
using CybeRia.Infrastructure;
using CybeRia.Infrastructure.Tests;
using CybeRia.Wpf.Services;

namespace CybeRia.Stubs.Tests;

public class ScriptedRoomTests
{
    /// <summary>
    /// One serialized event per line; WriteScript replaces any earlier file with the same id.
    /// </summary>
    static string Line(TikTokEvent liveEvent) => JsonSerializer.Serialize(liveEvent);
    static void WriteScript(string id, params TikTokEvent[] events) =>
        File.WriteAllLines(Path.Combine(StubFolders.Scripts, id + ".jsonl"), events.Select(Line));

    // Wrapped as AppRuntime wraps it, with short recovery delays.
    static RecoveringTikTokService Connectable() =>
        new(new TikTokLiveService(AppContext.BaseDirectory), () => true, TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(10));

    [Fact]
    public async Task ScriptedGiftAndChatRunTheMatchingRules()
    {
        WriteScript("rules-room",
            new TikTokEvent { Type = "gift", Username = "ann", Nickname = "Ann", GiftName = "Rose", GiftId = 5655, GiftCount = 2, GiftRepeatEnd = true, Diamonds = 1 },
            new TikTokEvent { Type = "chat", Username = "bob", Nickname = "Bob", Comment = "!boom" },
            new TikTokEvent { Type = "chat", Username = "cid", Comment = "hello" });
        // Two rules: a Rose gift fills nickname, giftCount and giftName, and the chat text !boom
        // fills username. The hello chat matches neither rule.
        var preset = new PresetState
        {
            Events =
            [
                new() { Trigger = new() { Type = "Gift", GiftName = "Rose" }, Function = new() { Name = "Rose", DelayMs = 0, Commands = ["say {nickname} sent {giftCount} {giftName}"] } },
                new() { Trigger = new() { Type = "Chat", Value = "!boom" }, Function = new() { Name = "Boom", DelayMs = 0, Commands = ["summon tnt ~ ~ ~ {username}"] } }
            ]
        };
        var state = new AppState();
        state.Presets.Add(preset);
        state.ActivePresetId = preset.Id;
        // Signed in before the executor is built, so its plan provider reads a signed-in account.
        var account = new AccountService(StubFolders.NewStateDirectory(), AppContext.BaseDirectory, () => "", new H2SecurityFiles(), () => true);
        await account.SignInWithGoogleAsync();
        var minecraft = new FakeMinecraft();
        var statuses = new ConcurrentQueue<ServiceStatus>();
        TikTokProfile? profile = null;
        // Joined as AppRuntime joins them.
        await using var tikTok = Connectable();
        tikTok.StatusChanged += (_, status) => statuses.Enqueue(status);
        tikTok.ProfileReceived += (_, received) => profile = received;
        await using var executor = new EventExecutionService(minecraft, new FakeSpeech(), new FakeAudio(), new NoOverlay(),
            planProvider: () => PlanPolicy.For(account.Current));
        await using var pipeline = new LiveEventPipelineService(tikTok, executor, minecraft,
            () => state.EnsureActivePreset(), () => state.Settings, StubFolders.NewStateDirectory());

        // The leading @ still finds rules-room.jsonl, as the commands asserted below show.
        await tikTok.ConnectAsync("@rules-room");
        // Three commands are expected: the gift with count 2 runs its rule twice, and !boom runs
        // once.
        Assert.True(await Until.TrueAsync(() => minecraft.Commands.Count == 3, 3000));
        // Extra time so that any surplus command or status would show up in the asserts below.
        await Task.Delay(100);

        Assert.Equal(["Connecting", "Connected"], statuses.Select(status => status.State));
        Assert.All(statuses, status => Assert.False(status.IsReconnect));
        Assert.True(tikTok.IsConnected);
        // The profile name comes from the profiles.json that StubFolders writes next to the
        // scripts.
        Assert.Equal("Rules Room", profile?.Username);
        // The gift rule runs once per gift of the combo.
        Assert.Equal(["say Ann sent 2 Rose", "say Ann sent 2 Rose", "summon tnt ~ ~ ~ bob"], minecraft.Commands.Order());
    }

    [Theory]
    [InlineData("room_closed")]
    [InlineData("live_ended")]
    public async Task AClosedOrEndedRoomIsNotRecovered(string end)
    {
        // A distinct id per case keeps the two scripts in the shared folder apart.
        var id = "recovery-" + end;
        WriteScript(id,
            new TikTokEvent { Type = "chat", Comment = "before" },
            new TikTokEvent { Type = end },
            new TikTokEvent { Type = "chat", Comment = "after" });
        var statuses = new ConcurrentQueue<ServiceStatus>();
        var comments = new ConcurrentQueue<string>();
        await using var tikTok = Connectable();
        tikTok.StatusChanged += (_, status) => statuses.Enqueue(status);
        tikTok.EventReceived += (_, liveEvent) => comments.Enqueue(liveEvent.Comment);

        await tikTok.ConnectAsync(id);
        // Either an Ended status or a RecoveryFailed disconnect means the room is over.
        Assert.True(await Until.TrueAsync(() => statuses.Any(status => status.State == "Ended" || status.DisconnectReason == TikTokDisconnectReason.RecoveryFailed), 3000));
        await Task.Delay(200);

        Assert.DoesNotContain(statuses, status => status is { State: "Connected", IsReconnect: true });
        Assert.False(tikTok.IsConnected);
        // Only before is delivered: the end event is not raised as an event, and the lines after
        // it are never read.
        Assert.Equal(["before"], comments);
    }

    [Fact]
    public async Task AnOfflineRoomIsNotRetried()
    {
        await using var tikTok = Connectable();
        var statuses = new ConcurrentQueue<ServiceStatus>();
        tikTok.StatusChanged += (_, status) => statuses.Enqueue(status);

        // No script was written for this id, so connecting throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tikTok.ConnectAsync("nobody-here"));
        await Task.Delay(100);

        Assert.False(tikTok.IsConnected);
        // Exactly two statuses: no reconnect attempt follows the failure.
        Assert.Equal(["Connecting", "Disconnected"], statuses.Select(status => status.State));
    }
}
