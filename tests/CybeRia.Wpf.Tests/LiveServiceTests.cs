/*
 * Tests for the live-room services, using a LiveRoom fake that raises events and status changes
 * and a RecordingExecutor that records what the services ask it to run. The overlay hub tests
 * check totals, leaderboards and like goals, and whether a status change resets them. The pipeline
 * tests check that events reach the executor, are written to a log under _folder, and that chat is
 * still spoken when events are skipped. The playback test checks how many copies of an event a
 * manual run plays.
 */
using CybeRia.Core;
using CybeRia.Infrastructure.Tests;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.Tests;

/// <summary>
/// Each test gets its own instance, so each one has its own temporary folder.
/// </summary>
public sealed class LiveServiceTests : IDisposable
{
    /// <summary>
    /// The pipeline writes its Logs folder under this path, and the pipeline test reads the log
    /// back from there.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cyberia-wpf-live-").FullName;

    /// <summary>
    /// Deletes the folder recursively, including the log files the pipeline wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Sets GiftRepeatEnd on every gift, and the overlay test expects the coins to be diamonds
    /// times count, for example 1 × 5 = 5.
    /// </summary>
    private static TikTokEvent Gift(string user, string gift, int diamonds, int count) =>
        new() { Type = "gift", Username = user, GiftName = gift, Diamonds = diamonds, GiftCount = count, GiftRepeatEnd = true };

    private static TikTokEvent Like(string user, int count) => new() { Type = "like", Username = user, LikeCount = count };

    /// <summary>
    /// Returns the preset event along with the state, so a test can compare the ids the executor
    /// receives with this event's id.
    /// </summary>
    private static (AppState State, PresetEventState GoalEvent) StateWithLikeGoal(int goal)
    {
        var state = new AppState();
        var goalEvent = new PresetEventState();
        state.EnsureActivePreset().Events.Add(goalEvent);
        var likes = state.EnsureOverlayWidget("likes");
        likes.Goal = goal;
        // Links the likes widget to the preset event by Id; each time the goal is crossed, the hub
        // is expected to pass this event to ExecuteSelectedAsync.
        likes.SelectedEventId = goalEvent.Id;
        return (state, goalEvent);
    }

    [Fact]
    public async Task OverlayHubCountsTotalsLeaderboardsAndLikeGoalsFromLiveEvents()
    {
        var tikTok = new LiveRoom();
        var executor = new RecordingExecutor();
        var (state, goalEvent) = StateWithLikeGoal(10);
        await using var hub = new OverlayHubService(tikTok, new FakeMinecraft { IsRunning = false }, executor, state);

        // Coins are 1 × 5 + 2 × 1 = 7 and likes are 15 + 7 = 22, which matches the totals asserted
        // below.
        tikTok.Raise(Gift("alice", "Rose", 1, 5));
        tikTok.Raise(Gift("bob", "Heart", 2, 1));
        tikTok.Raise(Like("alice", 15));
        tikTok.Raise(Like("bob", 7));
        // The second follow repeats the same EventId, so the follow total stays at 1.
        tikTok.Raise(new TikTokEvent { Type = "follow", Username = "carol", EventId = "f1" });
        tikTok.Raise(new TikTokEvent { Type = "follow", Username = "carol", EventId = "f1" });

        var snapshot = hub.Snapshot();
        Assert.Equal(7, snapshot.TotalCoins);
        Assert.Equal(22, snapshot.TotalLikes);
        Assert.Equal(1, snapshot.TotalFollows);
        Assert.Equal(new[] { ("alice", 5), ("bob", 2) }, snapshot.TopDonators.Select(entry => (entry.Username, entry.Value)));
        Assert.Equal(new[] { ("alice", 15), ("bob", 7) }, snapshot.TopLikes.Select(entry => (entry.Username, entry.Value)));
        // The top gift goes by a single gift's worth (2 diamonds beats 1), not by streak total.
        // The top streak goes by count (5).
        Assert.Equal(("bob", 2), (snapshot.TopGift.Username, snapshot.TopGift.Coins));
        Assert.Equal(("alice", 5), (snapshot.TopStreak.Username, snapshot.TopStreak.Count));
        // 22 likes against a goal of 10 gives 2 hits, and 22 − 20 = 2 likes toward the next hit.
        Assert.Equal((2, 2L), (snapshot.LikeProgress, snapshot.LikeGoalHits));
        // 15 likes cross the goal of 10 once, 7 more cross it again at 20.
        Assert.Equal(new[] { goalEvent.Id, goalEvent.Id }, executor.Selected.Select(item => item.Id));
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 5)]
    public async Task OverlayHubKeepsTotalsOnlyAcrossAReconnect(bool isReconnect, int coinsAfter)
    {
        var tikTok = new LiveRoom();
        await using var hub = new OverlayHubService(tikTok, new FakeMinecraft { IsRunning = false }, new RecordingExecutor(), new AppState());
        tikTok.Raise(Gift("alice", "Rose", 1, 5));

        // A plain connect clears the 5 coins counted earlier, while a reconnect keeps them.
        tikTok.RaiseStatus(new ServiceStatus { State = "Connected", IsConnected = true, IsReconnect = isReconnect });

        Assert.Equal(coinsAfter, hub.Snapshot().TotalCoins);
    }

    [Fact]
    public async Task PipelineRunsLiveEventsThroughTheExecutorAndLogsThem()
    {
        var tikTok = new LiveRoom();
        var executor = new RecordingExecutor();
        var state = new AppState();
        // The preset and settings are passed as delegates, so the pipeline reads the current
        // AppState values rather than copies taken at construction.
        var pipeline = new LiveEventPipelineService(tikTok, executor, new FakeMinecraft { IsRunning = false }, state.EnsureActivePreset, () => state.Settings, _folder);

        // The viewer-count event must reach neither the executor nor the log, as the
        // DoesNotContain check confirms.
        tikTok.Raise(new TikTokEvent { Type = "viewers", ViewerCount = 40 });
        tikTok.Raise(Gift("ann", "Rose", 1, 1));
        // Handling happens off the test thread, so the test waits on the executor's completion
        // source, with a 30-second bound.
        var handled = await executor.Handled.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await pipeline.DisposeAsync();

        Assert.Equal("gift", handled.Event.Type);
        Assert.Same(state.EnsureActivePreset(), handled.Preset);
        var log = File.ReadAllText(Path.Combine(_folder, "Logs", "tiktok-minecraft.log"));
        Assert.Contains("TikTok gift received from ann.", log);
        Assert.DoesNotContain("viewers", log);
    }

    [Fact]
    public async Task PipelineOnlySpeaksChatWhenEventsWaitForMinecraft()
    {
        var tikTok = new LiveRoom();
        var executor = new RecordingExecutor();
        var state = new AppState();
        // With events set to wait for the game and the fake server not running, the event itself
        // is skipped.
        state.Settings.RunEventsWithoutMinecraft = false;
        var pipeline = new LiveEventPipelineService(tikTok, executor, new FakeMinecraft { IsRunning = false }, state.EnsureActivePreset, () => state.Settings, _folder);
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the pipeline's Activity handler.
        var skipped = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        pipeline.Activity += (_, message) => { if (message.Contains("skipped")) skipped.TrySetResult(message); };

        tikTok.Raise(new TikTokEvent { Type = "chat", Username = "ann", Comment = "hi" });
        var message = await skipped.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await pipeline.DisposeAsync();

        Assert.Equal("TikTok chat skipped: PaperMC is not running.", message);
        Assert.Equal("hi", Assert.Single(executor.Spoken).Comment);
        Assert.False(executor.Handled.Task.IsCompleted);
    }

    /// <summary>
    /// Quantity 0 still plays once and 500 is capped at 200, so the service bounds the request to
    /// the range 1 to 200.
    /// </summary>
    [Theory]
    [InlineData(3, 3)]
    [InlineData(0, 1)]
    [InlineData(500, 200)]
    public async Task ManualPlaybackPlaysAnEventTheAskedNumberOfTimes(int quantity, int played)
    {
        var executor = new RecordingExecutor();
        var settings = new ApplicationSettings();
        using var playback = new ManualEventPlaybackService(executor, () => settings);
        var item = new PresetEventState();

        await playback.PlayAsync(item, quantity);

        Assert.Equal(played, executor.Tested.Count);
        // Each run plays a copy, so preset edits made meanwhile do not change a running loop.
        Assert.All(executor.Tested, copy => Assert.Equal(item.Id, copy.Id));
        Assert.DoesNotContain(item, executor.Tested);
        // Once PlayAsync completes, no repeating run is left registered.
        Assert.False(playback.HasRepeatingRuns);
    }
}

/// <summary>Records what the services ask the event executor to run.</summary>
internal sealed class RecordingExecutor : IEventExecutionService
{
    /// <summary>
    /// Completes on the first HandleAsync call; TrySetResult ignores any later calls.
    /// </summary>
    public TaskCompletionSource<(PresetState Preset, TikTokEvent Event)> Handled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public List<PresetEventState> Selected { get; } = [];
    public List<PresetEventState> Tested { get; } = [];
    public List<TikTokEvent> Spoken { get; } = [];
    /// <summary>
    /// The add and remove accessors do nothing, so subscribers are dropped and these events never
    /// fire.
    /// </summary>
    public event EventHandler<string>? Activity { add { } remove { } }
    public event EventHandler<EventTriggeredEventArgs>? EventTriggered { add { } remove { } }
    public void ResetSession() { }
    /// <summary>
    /// Records the event instead of speaking it, which lets a test check what would have been read
    /// aloud.
    /// </summary>
    public void QueueChatSpeech(TikTokEvent liveEvent, ApplicationSettings settings, CancellationToken cancellationToken = default) => Spoken.Add(liveEvent);
    public Task HandleAsync(PresetState preset, TikTokEvent liveEvent, ApplicationSettings settings, CancellationToken cancellationToken = default)
    {
        Handled.TrySetResult((preset, liveEvent));
        return Task.CompletedTask;
    }
    public Task TestAsync(PresetEventState presetEvent, ApplicationSettings settings, CancellationToken cancellationToken = default)
    {
        Tested.Add(presetEvent);
        return Task.CompletedTask;
    }
    public Task ExecuteSelectedAsync(PresetEventState presetEvent, TikTokEvent liveEvent, ApplicationSettings settings, CancellationToken cancellationToken = default)
    {
        Selected.Add(presetEvent);
        return Task.CompletedTask;
    }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
