/*
 * Keeps live-stream overlay state, including viewer, like, follow and coin totals, leaderboards,
 * top gifts, goal progress, win and countdown widgets and a queued gacha spinner, and exposes it
 * as snapshots for presenters. Live events from the stream service enter through HandleAsync,
 * which updates counters under one lock and collects any goal executions to run after the lock is
 * released. Triggered preset events adjust widgets and can enqueue gacha batches, which a single
 * background worker spins one at a time before executing each winner. Statistic changes are
 * signalled at once, while a timer publishes a debounced presentation copy at most every five
 * seconds. ResetSession clears per-stream totals and cancels old gacha work.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using CybeRia.Core;
using CybeRia.Infrastructure;

namespace CybeRia.Wpf.Services;

public sealed class OverlayHubService : IAsyncDisposable
{
    /// <summary>
    /// Guards every mutable field below; events are always raised after it is released so handlers
    /// can call Snapshot without re-entering a held lock from another thread.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Per-user coin totals keyed by StableUserId; only gifts flagged as repeat end add to it.
    /// </summary>
    private readonly Dictionary<string, int> _donations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _likes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _displayNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _avatars = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced wholesale by InitializeGiftCatalog; UpdateGift tries this lookup by id before
    /// falling back to the name lookup.
    /// </summary>
    private Dictionary<int, GiftCatalogItem> _giftsById = [];
    private Dictionary<string, GiftCatalogItem> _giftsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly LiveLikeCounter _roomLikes = new();
    /// <summary>
    /// Event ids of follows already counted, so a redelivered follow with the same id is ignored
    /// until the session resets.
    /// </summary>
    private readonly HashSet<string> _followEvents = new(StringComparer.Ordinal);
    private readonly CybeRia.Core.GoalCycleTracker _likeCycles = new();
    private readonly CybeRia.Core.GoalCycleTracker _followCycles = new();
    private readonly ITikTokLiveService _tikTok;
    private readonly IMinecraftServerService _minecraft;
    private readonly IEventExecutionService _executor;
    private readonly AppState _state;
    private readonly Func<PlanLimits> _planProvider;
    private DateTime? _liveStartedAtUtc;
    private int _totalLikes;
    private readonly Action<LikeAccountingSample>? _likeDiagnostic;
    private int _totalFollows;
    private int _viewerCount;
    private int _totalCoins;
    private int _likeProgress;
    private int _followProgress;
    private long _likeGoalHits;
    private long _followGoalHits;
    /// <summary>
    /// The revision counters let presenters tell whether a section changed between two snapshots;
    /// _revision below moves on any change.
    /// </summary>
    private long _giftRevision;
    private long _topGiftRevision;
    private long _topStreakRevision;
    private long _gachaRevision;
    private OverlayGiftSnapshot _topGift = EmptyGift(1);
    private OverlayGiftSnapshot _topStreak = EmptyGift(0);
    private string _gachaEventId = string.Empty;
    private string _gachaSpinId = string.Empty;
    private DateTime? _gachaStartedAtUtc;
    private int _gachaDurationMs;
    private bool _isGachaRunning;
    private bool _isExecutingGachaWinner;
    /// <summary>
    /// Pending batches consumed only by ProcessGachaQueueAsync; _queuedSpins counts spins still to
    /// run across all of them.
    /// </summary>
    private readonly Queue<GachaBatch> _gachaQueue = new();
    /// <summary>
    /// Cancelled once on dispose, while _gachaSession is cancelled and replaced on each
    /// ResetSession; every batch links to both.
    /// </summary>
    private readonly CancellationTokenSource _gachaShutdown = new();
    private CancellationTokenSource _gachaSession = new();
    private IReadOnlyList<OverlayGachaChoice> _gachaChoices = Array.Empty<OverlayGachaChoice>();
    private Task? _gachaWorker;
    private long _queuedSpins;
    /// <summary>
    /// Bumped by ResetSession so a batch from an earlier session does not subtract its unrun spins
    /// from the new session's zeroed queue count.
    /// </summary>
    private int _gachaGeneration;
    private readonly System.Threading.Timer _statisticsTimer;
    private DateTime _statisticsLastFlush = DateTime.UtcNow;
    private bool _statisticsPending;
    /// <summary>
    /// Debounced copy that PresentationSnapshot overlays on live data; refreshed by
    /// FlushPresentationStatistics, ResetSession and goal normalization.
    /// </summary>
    private OverlayHubSnapshot _presentationStatistics = new();
    private long _revision;
    private bool _disposed;

    /// <summary>
    /// Raised on each statistics change, while StatisticsPresentationChanged fires only after a
    /// debounced flush and ActivityChanged for widget, gacha and top-gift changes.
    /// </summary>
    public event EventHandler? StatisticsChanged;
    public event EventHandler? StatisticsPresentationChanged;
    public event EventHandler? ActivityChanged;

    public OverlayHubService(
        ITikTokLiveService tikTok,
        IMinecraftServerService minecraft,
        IEventExecutionService executor,
        AppState state,
        Func<PlanLimits>? planProvider = null,
        Action<LikeAccountingSample>? likeDiagnostic = null)
    {
        _tikTok = tikTok;
        _minecraft = minecraft;
        _executor = executor;
        _state = state;
        // Without a plan provider every plan gate is checked against PlanPolicy.God.
        _planProvider = planProvider ?? (() => PlanPolicy.God);
        _likeDiagnostic = likeDiagnostic;
        // The timer is created stopped; SchedulePresentationStatistics arms it for a single shot.
        _statisticsTimer = new(_ => FlushPresentationStatistics(), null, Timeout.Infinite, Timeout.Infinite);
        _tikTok.EventReceived += OnTikTokEvent;
        _tikTok.StatusChanged += OnTikTokStatus;
        _executor.EventTriggered += OnEventTriggered;
    }

    public void InitializeGiftCatalog(IEnumerable<GiftCatalogItem> gifts)
    {
        lock (_sync)
        {
            // Items without an id are reachable only by name; for duplicate ids or names the first
            // item wins.
            _giftsById = gifts.Where(item => item.Id.HasValue).GroupBy(item => item.Id!.Value).ToDictionary(group => group.Key, group => group.First());
            _giftsByName = gifts.GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Passing false skips the two leaderboard sorts and returns empty lists instead. IsGachaBusy
    /// stays true from the first enqueue until the worker drains the queue, even between spins.
    /// </summary>
    public OverlayHubSnapshot Snapshot(bool includeLeaderboards = true)
    {
        lock (_sync)
        {
            return new OverlayHubSnapshot
            {
                IsLive = _tikTok.IsConnected,
                LiveStartedAtUtc = _liveStartedAtUtc,
                TotalLikes = _totalLikes,
                TotalFollows = _totalFollows,
                ViewerCount = _viewerCount,
                TotalCoins = _totalCoins,
                LikeProgress = _likeProgress,
                FollowProgress = _followProgress,
                LikeGoalHits = _likeGoalHits,
                FollowGoalHits = _followGoalHits,
                GiftRevision = _giftRevision,
                TopGiftRevision = _topGiftRevision,
                TopStreakRevision = _topStreakRevision,
                GachaRevision = _gachaRevision,
                TopGift = PresentGift(_topGift),
                TopStreak = PresentGift(_topStreak),
                TopDonators = includeLeaderboards ? Leaderboard(_donations) : [],
                TopLikes = includeLeaderboards ? Leaderboard(_likes) : [],
                GachaEventId = _gachaEventId,
                GachaSpinId = _gachaSpinId,
                GachaStartedAtUtc = _gachaStartedAtUtc,
                GachaDurationMs = _gachaDurationMs,
                IsGachaRunning = _isGachaRunning,
                IsGachaBusy = _gachaWorker is not null || _isExecutingGachaWinner,
                GachaQueueLength = _queuedSpins,
                GachaChoices = _gachaChoices,
                Revision = _revision,
            };
        }
    }

    /// <summary>Returns the five-second debounced headline copy for browser/WPF presenters.</summary>
    public OverlayHubSnapshot PresentationSnapshot()
    {
        lock (_sync)
        {
            // Only the headline counters and leaderboards come from the debounced copy; gacha
            // state, top gifts and revisions stay live.
            var statistics = _presentationStatistics;
            return Snapshot(false) with
            {
                TotalLikes = statistics.TotalLikes,
                TotalFollows = statistics.TotalFollows,
                ViewerCount = statistics.ViewerCount,
                TotalCoins = statistics.TotalCoins,
                LikeProgress = statistics.LikeProgress,
                FollowProgress = statistics.FollowProgress,
                LikeGoalHits = statistics.LikeGoalHits,
                FollowGoalHits = statistics.FollowGoalHits,
                TopDonators = statistics.TopDonators,
                TopLikes = statistics.TopLikes,
            };
        }
    }

    private void SchedulePresentationStatistics()
    {
        lock (_sync)
        {
            // While a flush is pending further calls do nothing, so a burst of events produces one
            // flush.
            if (_disposed || _statisticsPending) return;
            _statisticsPending = true;
            // Waits out the rest of the five seconds since the last flush: flushed 2 s ago gives a
            // 3 s delay, flushed 7 s ago gives a negative value that becomes an immediate flush.
            TimeSpan delay = _statisticsLastFlush.AddSeconds(5) - DateTime.UtcNow;
            _statisticsTimer.Change(delay > TimeSpan.Zero ? delay : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
    }

    private void FlushPresentationStatistics()
    {
        lock (_sync)
        {
            // A ResetSession between arming and firing clears the pending flag, so a stale timer
            // tick does nothing.
            if (_disposed || !_statisticsPending) return;
            // Uses the full snapshot with leaderboards, since this copy is what presenters show as
            // the headline statistics.
            _presentationStatistics = Snapshot();
            _statisticsLastFlush = DateTime.UtcNow;
            _statisticsPending = false;
        }
        StatisticsPresentationChanged?.Invoke(this, EventArgs.Empty);
    }

    public void NotifyConfigurationChanged()
    {
        lock (_sync)
        {
            // Re-derives goal progress from current totals so a changed goal or selected event
            // shows without waiting for new likes or follows.
            NormalizeGoalConfiguration();
            _revision++;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public Task RunGachaAsync(int? durationSeconds = null, CancellationToken cancellationToken = default, int count = 1, TikTokEvent? source = null)
    {
        // The returned task completes when the batch has spun and executed all its winners, is
        // cancelled on cancellation or a plan loss, or faults with the execution error.
        if (!_planProvider().CanUseGachaOverlay) return Task.CompletedTask;
        var overlay = _state.EnsureOverlayWidget("gacha");
        GachaBatch batch;
        lock (_sync)
        {
            if (_disposed) return Task.CompletedTask;
            cancellationToken.ThrowIfCancellationRequested();
            var preset = _state.EnsureActivePreset();
            // Rows configured for this preset decide both which events may win and their rarity;
            // for duplicate event ids the last row's rarity is kept.
            var rows = overlay.GachaEventsForPreset(preset.Id);
            var rarityByEvent = rows
                .Where(item => !string.IsNullOrWhiteSpace(item.EventId))
                .GroupBy(item => item.EventId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => GachaRarity.Normalize(group.Last().Rarity), StringComparer.OrdinalIgnoreCase);
            // With no configured rows the set is empty, and the filter below then admits every
            // enabled event.
            var selected = (rarityByEvent.Count > 0 ? (IEnumerable<string>)rarityByEvent.Keys : Array.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only the first MaxEventsPerPreset events are eligible, matching the cap used for
            // goal events; choices are clones with the id copied across so later preset edits
            // don't change a queued batch.
            var choices = preset.Events.Take(_planProvider().MaxEventsPerPreset).Where(item => item.Enabled && (selected.Count == 0 || selected.Contains(item.Id)))
                .Select(item => { var row = item.Clone(); row.Id = item.Id; return row; })
                .ToArray();
            if (choices.Length == 0) return Task.CompletedTask;
            // Events missing a rarity row default to White; rarities stay aligned with choices by
            // index.
            var rarities = choices.Select(item => rarityByEvent.GetValueOrDefault(item.Id, "White")).ToArray();
            // Explicit or widget duration is clamped to 1–60 s, so a null duration with
            // WaitSeconds 90 spins for 60 s and 0 becomes 1 s.
            var duration = TimeSpan.FromSeconds(Math.Clamp(durationSeconds ?? overlay.WaitSeconds, 1, 60));
            var generation = _gachaGeneration;
            // Counts below one become one spin. Without a source event a fixed default user is
            // credited. The stop token fires on caller cancellation, shutdown or session reset.
            batch = new GachaBatch(choices, rarities, Math.Max(1, count), duration, generation, source ?? new() { Username = "WELVINEX", Nickname = "WELVINEX" },
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _gachaShutdown.Token, _gachaSession.Token),
                new(TaskCreationOptions.RunContinuationsAsynchronously));
            _gachaQueue.Enqueue(batch);
            _queuedSpins += batch.Count;
            _revision++;
            // Enqueue and worker start happen under the same lock the worker uses to exit on an
            // empty queue, so a batch is never left without a worker.
            _gachaWorker ??= Task.Run(ProcessGachaQueueAsync);
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return batch.Completion.Task;
    }

    private async Task ProcessGachaQueueAsync()
    {
        // Keep the gap between selected sounds at one second, independent of the animation length.
        // A monotonic stopwatch avoids drift across long-running sets while cancellation remains prompt.
        long? lastSpinCompleted = null;
        // Batches run in queue order, one spin at a time; a failed or cancelled batch completes
        // its task and the loop moves on to the next batch.
        while (true)
        {
            GachaBatch batch;
            lock (_sync)
            {
                if (_gachaQueue.Count == 0)
                {
                    _gachaWorker = null;
                    return;
                }
                batch = _gachaQueue.Dequeue();
            }
            int remaining = batch.Count;
            try
            {
                while (remaining > 0)
                {
                    batch.Stop.Token.ThrowIfCancellationRequested();
                    // The stopwatch timestamp survives across batches of one worker run, so the
                    // pause also applies between the last spin of one batch and the first of the
                    // next.
                    if (lastSpinCompleted is { } previous)
                    {
                        TimeSpan cadenceRemaining = TimeSpan.FromSeconds(1) - Stopwatch.GetElapsedTime(previous);
                        if (cadenceRemaining > TimeSpan.Zero) await Task.Delay(cadenceRemaining, batch.Stop.Token);
                    }
                    // Plan is rechecked per spin; losing gacha access cancels the remainder of the
                    // batch.
                    if (!_planProvider().CanUseGachaOverlay)
                        throw new OperationCanceledException("Gacha is unavailable on the current plan.");
                    // Random draw weighted by rarity returns an index into the aligned choices
                    // array.
                    var weighted = GachaRarity.WeightedIndex(batch.Rarities, Random.Shared.NextDouble());
                    var winner = batch.Choices[weighted];
                    lock (_sync)
                    {
                        // ResetSession cancels the session token under this same lock, so after a
                        // reset no spin of an old batch can decrement the new session's queue
                        // count.
                        batch.Stop.Token.ThrowIfCancellationRequested();
                        remaining--;
                        _queuedSpins--;
                        _isGachaRunning = true;
                        _gachaEventId = winner.Id;
                        _gachaSpinId = Guid.NewGuid().ToString("N");
                        _gachaStartedAtUtc = DateTime.UtcNow;
                        _gachaDurationMs = (int)batch.Duration.TotalMilliseconds;
                        // Choices are published with their rarity so the overlay can draw the
                        // wheel for this spin.
                        _gachaChoices = batch.Choices.Select((item, index) => new OverlayGachaChoice(item.Id, item.Function.Name, item.Function.ImagePath, batch.Rarities[index])).ToArray();
                        _gachaRevision++;
                        _revision++;
                    }
                    ActivityChanged?.Invoke(this, EventArgs.Empty);
                    Changed?.Invoke(this, EventArgs.Empty);
                    // Spin animation time; the visual stays running until this delay ends.
                    await Task.Delay(batch.Duration, batch.Stop.Token);
                    lock (_sync)
                    {
                        _isGachaRunning = false;
                        _revision++;
                    }
                    ActivityChanged?.Invoke(this, EventArgs.Empty);
                    Changed?.Invoke(this, EventArgs.Empty);
                    // Presentation returns to its waiting state before the winning action executes.
                    await Task.Delay(TimeSpan.FromSeconds(1), batch.Stop.Token);
                    lock (_sync)
                    {
                        // The busy flag covers the execution itself, during which the visuals are
                        // already cleared.
                        _isExecutingGachaWinner = true;
                        ClearGachaVisual();
                    }
                    ActivityChanged?.Invoke(this, EventArgs.Empty);
                    Changed?.Invoke(this, EventArgs.Empty);
                    // Winner executes as a gacha-typed event credited to the batch's source user;
                    // OnEventTriggered ignores gacha-typed events, so a winner does not start
                    // another spin through that path.
                    await _executor.ExecuteSelectedAsync(winner, new()
                    {
                        Type = "gacha",
                        Username = batch.Source.Username,
                        Nickname = batch.Source.Nickname,
                        UserId = batch.Source.UserId,
                    }, _state.Settings, batch.Stop.Token);
                    lock (_sync) _isExecutingGachaWinner = false;
                    // Marks the end of execution; the next spin waits until one second has passed
                    // from here.
                    lastSpinCompleted = Stopwatch.GetTimestamp();
                    Activity?.Invoke(this, "Gacha executed: " + winner.Function.Name);
                }
                batch.Completion.TrySetResult();
            }
            catch (OperationCanceledException) { batch.Completion.TrySetCanceled(); }
            catch (Exception exception) { batch.Completion.TrySetException(exception); }
            finally
            {
                lock (_sync)
                {
                    // Spins not run are removed from the queue count, clamped at zero, only when
                    // the batch belongs to the current session.
                    if (batch.Generation == _gachaGeneration) _queuedSpins = Math.Max(0, _queuedSpins - remaining);
                    _isExecutingGachaWinner = false;
                    ClearGachaVisual();
                }
                // The linked source is owned by the batch and disposed here in every outcome.
                batch.Stop.Dispose();
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Callers hold _sync; clears only what the overlay draws and leaves the queue untouched.
    /// </summary>
    private void ClearGachaVisual()
    {
        _isGachaRunning = false;
        _gachaEventId = _gachaSpinId = string.Empty;
        _gachaChoices = Array.Empty<OverlayGachaChoice>();
        _gachaStartedAtUtc = null;
        _gachaDurationMs = 0;
        _revision++;
    }

    public void ChangeWinCount(int delta)
    {
        var settings = _state.EnsureOverlayWidget("win-count");
        // Adds in long so an extreme delta cannot wrap before clamping: 999,999,990 plus 20 gives
        // 1,000,000,000.
        settings.WinCount = (int)Math.Clamp((long)settings.WinCount + delta, -1_000_000_000L, 1_000_000_000L);
        NotifyConfigurationChanged();
    }

    public void ResetWinCount()
    {
        _state.EnsureOverlayWidget("win-count").WinCount = 0;
        NotifyConfigurationChanged();
    }

    private void OnEventTriggered(object? sender, EventTriggeredEventArgs args)
    {
        bool widgetChanged = true;
        // Only the first enabled gacha action is used; its Value is taken as spin seconds.
        var gacha = args.PresetEvent.OverlayActions.FirstOrDefault(item => item.Enabled && item.WidgetKey.Equals("gacha", StringComparison.OrdinalIgnoreCase));
        lock (_sync)
        {
            foreach (var action in args.PresetEvent.OverlayActions.Where(item => item.Enabled))
            {
                if (action.WidgetKey.Equals("win-count", StringComparison.OrdinalIgnoreCase))
                {
                    var settings = _state.EnsureOverlayWidget("win-count");
                    // Operation result is rounded then clamped: a count of 10 multiplied by 1.55
                    // gives 15.5, rounded to even as 16.
                    settings.WinCount = Math.Clamp((int)Math.Round(Apply(settings.WinCount, action)), -1_000_000_000, 1_000_000_000);
                    widgetChanged = true;
                }
                else if (action.WidgetKey.Equals("countdown", StringComparison.OrdinalIgnoreCase))
                {
                    var settings = _state.EnsureOverlayWidget("countdown");
                    // Countdown stays between one second and one day.
                    settings.DurationSeconds = Math.Clamp((int)Math.Round(Apply(settings.DurationSeconds, action)), 1, 86_400);
                    widgetChanged = true;
                }
            }
            if (widgetChanged) _revision++;
        }
        if (widgetChanged) ActivityChanged?.Invoke(this, EventArgs.Empty);
        // Gacha starts only when the plan allows event-started spins; args.Quantity becomes the
        // number of spins.
        if (gacha is not null && !Normalize(args.LiveEvent.Type).Equals("gacha", StringComparison.Ordinal)
            && _planProvider().CanStartGachaFromEvent)
            RunGachaFromEventAsync(gacha.Value, args.Quantity, args.LiveEvent);
    }

    /// <summary>
    /// Swallows cancellation and reports other failures as activity text, since the caller does not
    /// await this task.
    /// </summary>
    private async Task RunGachaFromEventAsync(double seconds, int count, TikTokEvent source)
    {
        try { await RunGachaAsync(durationSeconds: (int)Math.Round(Math.Clamp(seconds, 1, 60)), count: count, source: source); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Activity?.Invoke(this, "Gacha overlay event error: " + exception.Message); }
    }

    /// <summary>
    /// Unknown operation names fall through to addition; dividing by a value within a millionth of
    /// zero leaves the current value unchanged.
    /// </summary>
    private static double Apply(double current, OverlayEventAction action) => action.Operation switch
    {
        "Subtract" => current - action.Value,
        "Multiply" => current * action.Value,
        "Divide" => Math.Abs(action.Value) > .000001 ? current / action.Value : current,
        _ => current + action.Value,
    };

    public Task HandleAsync(TikTokEvent liveEvent, CancellationToken cancellationToken = default)
    {
        var goalBatches = new List<GoalBatch>();
        bool changed = false;
        bool activityChanged = false;
        lock (_sync)
        {
            // Type matching ignores case and punctuation, so "Like" and "LIKE" both become "like".
            var type = Normalize(liveEvent.Type);
            var userId = StableUserId(liveEvent);
            // Every event refreshes the sender's name and avatar, whatever its type.
            RegisterUser(userId, liveEvent);
            if (type == "viewers")
            {
                // Negative viewer counts become zero, and an unchanged count does not raise any
                // event.
                int next = Math.Max(0, liveEvent.ViewerCount);
                changed = next != _viewerCount;
                _viewerCount = next;
            }
            else if (type == "like")
            {
                changed = true;
                int before = _roomLikes.Total;
                // The like counter decides the room total and the delta counted toward goals; the
                // per-user board skips updates it marks as duplicate.
                _roomLikes.Observe(liveEvent);
                _likeDiagnostic?.Invoke(new LikeAccountingSample(
                    DateTime.UtcNow, "hub", liveEvent.LikeCount, liveEvent.LikeTotal, before,
                    _roomLikes.Total, _roomLikes.ActionDelta, _roomLikes.Decision));
                _totalLikes = _roomLikes.Total;
                if (liveEvent.LikeCount > 0 && _roomLikes.Decision != "duplicate")
                    _likes[userId] = SaturatingAdd(_likes.GetValueOrDefault(userId), liveEvent.LikeCount);
                QueueGoalEvents("likes", _roomLikes.ActionDelta, _totalLikes, _roomLikes.Reconciled, goalBatches);
            }
            else if (type == "follow")
            {
                // Follows without an event id always count; follows with a seen id return before
                // any change is signalled.
                if (!string.IsNullOrWhiteSpace(liveEvent.EventId) && !_followEvents.Add(liveEvent.EventId)) return Task.CompletedTask;
                changed = true;
                _totalFollows = SaturatingAdd(_totalFollows, 1);
                QueueGoalEvents("follow", 1, _totalFollows, false, goalBatches);
            }
            else if (type == "gift")
            {
                changed = true;
                long beforeGift = _topGiftRevision;
                long beforeStreak = _topStreakRevision;
                UpdateGift(liveEvent, userId);
                // Gifts always count as a statistics change, but widget activity is raised only
                // when the top gift or top streak was replaced.
                activityChanged = beforeGift != _topGiftRevision || beforeStreak != _topStreakRevision;
            }
            if (changed)
            {
                _revision++;
            }
        }
        if (changed)
        {
            SchedulePresentationStatistics();
            // Statistics use the coalesced status path; per-event widgets are signalled only below.
            StatisticsChanged?.Invoke(this, EventArgs.Empty);
        }
        if (activityChanged) ActivityChanged?.Invoke(this, EventArgs.Empty);
        // Goal executions are collected under the lock and run here after it is released, in the
        // order the goal queues added them.
        return ExecuteGoalEventsAsync(goalBatches, liveEvent, cancellationToken);
    }

    private async Task ExecuteGoalEventsAsync(IEnumerable<GoalBatch> events, TikTokEvent liveEvent, CancellationToken cancellationToken)
    {
        foreach (var batch in events)
        {
            // When the server isn't running and the setting doesn't allow running without it, the
            // goal is reported and skipped rather than queued.
            if (!_minecraft.IsRunning && !_state.Settings.RunEventsWithoutMinecraft)
            {
                Activity?.Invoke(this, batch.Event.Function.Name + " reached its overlay goal, but PaperMC is not running.");
                continue;
            }
            // Links the caller token with the goal cycle token; a cancel from the cycle token ends
            // the batch quietly while a caller cancel propagates.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, batch.Token);
            try
            {
                for (int index = 0; index < batch.Count; index++)
                {
                    stop.Token.ThrowIfCancellationRequested();
                    await _executor.ExecuteSelectedAsync(batch.Event, liveEvent, _state.Settings, stop.Token);
                }
                Activity?.Invoke(this, "Overlay goal executed: " + batch.Event.Function.Name);
            }
            catch (OperationCanceledException) when (batch.Token.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Runs under _sync from NotifyConfigurationChanged.
    /// </summary>
    private void NormalizeGoalConfiguration()
    {
        var likes = _state.EnsureOverlayWidget("likes");
        var follows = _state.EnsureOverlayWidget("follow");
        _likeCycles.Configure(_totalLikes, likes.Goal, likes.SelectedEventId);
        _followCycles.Configure(_totalFollows, follows.Goal, follows.SelectedEventId);
        // Progress is shown as the modulo against the single current goal.
        _likeProgress = _totalLikes % Math.Max(1, likes.Goal);
        _followProgress = _totalFollows % Math.Max(1, follows.Goal);
        _likeGoalHits = _totalLikes / Math.Max(1, likes.Goal);
        _followGoalHits = _totalFollows / Math.Max(1, follows.Goal);
        // Patches the debounced copy too, so goal changes show in presentation snapshots without
        // waiting for a flush.
        _presentationStatistics = _presentationStatistics with { LikeProgress = _likeProgress, FollowProgress = _followProgress, LikeGoalHits = _likeGoalHits, FollowGoalHits = _followGoalHits };
    }

    private void QueueGoalEvents(string key, int amount, int total, bool reconciled, List<GoalBatch> events)
    {
        var plan = _planProvider();
        // A disabled goal type on the current plan leaves progress and cycles untouched.
        if (key == "likes" && !plan.CanUseLikesGoalOverlay || key == "follow" && !plan.CanUseFollowGoalOverlay) return;
        var settings = _state.EnsureOverlayWidget(key);
        var cycles = key == "likes" ? _likeCycles : _followCycles;
        // The tracker returns how many executions to run for this update; progress is still
        // recomputed below when it returns zero.
        int count = cycles.Advance(total, amount, settings.Goal, settings.SelectedEventId, reconciled);
        if (key == "likes")
        {
            _likeProgress = total % Math.Max(1, settings.Goal);
            _likeGoalHits = total / Math.Max(1, settings.Goal);
        }
        else
        {
            _followProgress = total % Math.Max(1, settings.Goal);
            _followGoalHits = total / Math.Max(1, settings.Goal);
        }
        if (count <= 0 || string.IsNullOrWhiteSpace(settings.SelectedEventId)) return;
        // Only the events within the plan's per-preset limit are eligible at execution time.
        // This prevents a stale selection from crossing the cap.
        var targetEvent = _state.EnsureActivePreset().Events.Take(plan.MaxEventsPerPreset).FirstOrDefault(item => item.Enabled && item.Id.Equals(settings.SelectedEventId, StringComparison.OrdinalIgnoreCase));
        if (targetEvent is null) return;
        // Snapshot the event so a simultaneous preset import cannot remove it mid-execution.
        var eventSnapshot = targetEvent.Clone();
        eventSnapshot.Id = targetEvent.Id;
        // Carries the tracker's token so a later reconfiguration or reset can cancel executions
        // already queued.
        events.Add(new GoalBatch(eventSnapshot, count, cycles.Token));
    }

    private void UpdateGift(TikTokEvent liveEvent, string userId)
    {
        GiftCatalogItem? catalog = null;
        // Gift id zero skips the id lookup and goes straight to the name lookup.
        if (liveEvent.GiftId != 0) _giftsById.TryGetValue(liveEvent.GiftId, out catalog);
        if (catalog is null && !string.IsNullOrWhiteSpace(liveEvent.GiftName)) _giftsByName.TryGetValue(liveEvent.GiftName, out catalog);
        // Event diamonds take priority, then catalog coins, then zero; negative values become
        // zero.
        int coins = Math.Max(0, liveEvent.Diamonds != 0 ? liveEvent.Diamonds : catalog?.Coins ?? 0);
        int count = Math.Max(1, liveEvent.GiftCount);
        string name = !string.IsNullOrWhiteSpace(liveEvent.GiftName) ? liveEvent.GiftName : catalog?.Name ?? "Gift";
        string image = !string.IsNullOrWhiteSpace(liveEvent.GiftImageUrl) ? liveEvent.GiftImageUrl : catalog?.ImageUrl ?? "";
        var gift = new OverlayGiftSnapshot(userId, DisplayName(userId), name, coins, count, image, Avatar(userId));
        // Strictly more coins replaces the top gift, so a tie keeps the earlier sender; an empty
        // holder is always replaced.
        if (coins > _topGift.Coins || string.IsNullOrWhiteSpace(_topGift.UserId))
        {
            // Record equality stops an identical repeat from bumping revisions.
            if (gift != _topGift)
            {
                _topGift = gift;
                _giftRevision++;
                _topGiftRevision++;
            }
        }
        if (count > _topStreak.Count || string.IsNullOrWhiteSpace(_topStreak.UserId))
        {
            if (gift != _topStreak)
            {
                _topStreak = gift;
                _giftRevision++;
                _topStreakRevision++;
            }
        }
        // Only the event that ends a repeat adds to totals and the donor board.
        if (!liveEvent.GiftRepeatEnd) return;
        // Multiplies in long and caps at int.MaxValue: 5 coins sent 10 times adds 50.
        int gross = (int)Math.Min(int.MaxValue, (long)coins * count);
        _totalCoins = SaturatingAdd(_totalCoins, gross);
        _donations[userId] = SaturatingAdd(_donations.GetValueOrDefault(userId), gross);
    }

    /// <summary>
    /// The task is not awaited, so the callback returns once the locked bookkeeping finishes and
    /// goal executions continue on their own.
    /// </summary>
    private void OnTikTokEvent(object? sender, TikTokEvent liveEvent) => HandleAsync(liveEvent);

    private void OnTikTokStatus(object? sender, ServiceStatus status)
    {
        // Only a fresh connection clears totals; a reconnect keeps the running session.
        if (status.State.Equals("Connected", StringComparison.OrdinalIgnoreCase) && !status.IsReconnect) ResetSession();
        else if (status.State.Equals("Disconnected", StringComparison.OrdinalIgnoreCase)
            || status.State.Equals("Ended", StringComparison.OrdinalIgnoreCase))
        {
            lock (_sync)
            {
                // Disconnected keeps the live start time; only Ended clears it.
                if (status.State.Equals("Ended", StringComparison.OrdinalIgnoreCase)) _liveStartedAtUtc = null;
                _revision++;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Clears cumulative stream totals while preserving queue widgets and settings.</summary>
    public void ResetSession()
    {
        lock (_sync)
        {
            _liveStartedAtUtc = DateTime.UtcNow;
            // A new stream must invalidate any spin/execution still blocked from the old session.
            _gachaGeneration++;
            // Cancelling the session token cancels every queued or running batch; the worker still
            // drains the queue and completes each batch task as cancelled.
            _gachaSession.Cancel();
            _gachaSession.Dispose();
            _gachaSession = new();
            _queuedSpins = 0;
            // Stops any pending debounced flush so no old-session copy is published afterwards.
            _statisticsTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _statisticsPending = false;
            _statisticsLastFlush = DateTime.UtcNow;
            _totalLikes = _totalFollows = _viewerCount = _totalCoins = _likeProgress = _followProgress = 0;
            _roomLikes.Reset();
            _likeCycles.Reset();
            _followCycles.Reset();
            _likeGoalHits = _followGoalHits = _giftRevision = _gachaRevision = 0;
            _topGiftRevision = _topStreakRevision = 0;
            _topGift = EmptyGift(1);
            _topStreak = EmptyGift(0);
            _donations.Clear();
            _likes.Clear();
            _followEvents.Clear();
            _displayNames.Clear();
            _avatars.Clear();
            _gachaEventId = _gachaSpinId = string.Empty;
            _gachaStartedAtUtc = null;
            _gachaDurationMs = 0;
            _gachaChoices = Array.Empty<OverlayGachaChoice>();
            _isGachaRunning = _isExecutingGachaWinner = false;
            _revision++;
            // The presentation copy is replaced immediately so presenters see zeroed statistics
            // without waiting five seconds.
            _presentationStatistics = Snapshot();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Negative increments are ignored and the sum caps at int.MaxValue, so int.MaxValue − 5 plus
    /// 10 stays at int.MaxValue.
    /// </summary>
    private static int SaturatingAdd(int left, int right) => (int)Math.Min(int.MaxValue, (long)left + Math.Max(0, right));

    /// <summary>
    /// Top twelve by value, ties ordered by display name ignoring case in the current culture.
    /// </summary>
    private IReadOnlyList<OverlayLeaderboardEntry> Leaderboard(Dictionary<string, int> source) =>
        source.OrderByDescending(item => item.Value).ThenBy(item => DisplayName(item.Key), StringComparer.CurrentCultureIgnoreCase)
            .Take(12).Select(item => new OverlayLeaderboardEntry(DisplayName(item.Key), item.Value, Avatar(item.Key))).ToArray();

    /// <summary>
    /// Empty placeholders are returned as they are; otherwise name and avatar come from the latest
    /// registration, not the gift event.
    /// </summary>
    private OverlayGiftSnapshot PresentGift(OverlayGiftSnapshot gift) => string.IsNullOrWhiteSpace(gift.UserId) ? gift : gift with
    {
        Username = DisplayName(gift.UserId),
        AvatarPath = Avatar(gift.UserId),
    };

    private void RegisterUser(string userId, TikTokEvent liveEvent)
    {
        string display = DisplayUser(liveEvent);
        // The "Viewer" fallback is never stored, so an event without a name cannot overwrite a
        // known one.
        if (!string.IsNullOrWhiteSpace(display) && !display.Equals("Viewer", StringComparison.OrdinalIgnoreCase)) _displayNames[userId] = display;
        if (!string.IsNullOrWhiteSpace(liveEvent.AvatarUrl)) _avatars[userId] = liveEvent.AvatarUrl;
    }

    private string DisplayName(string userId) => _displayNames.GetValueOrDefault(userId) ?? userId.TrimStart('@');
    private string Avatar(string userId) => _avatars.GetValueOrDefault(userId) ?? string.Empty;

    private static string StableUserId(TikTokEvent liveEvent)
    {
        // Prefers the user id, then the username, then the nickname; trimming, '@' stripping and
        // lowercasing make "@Name" and "name" the same key, and empty input shares the key
        // "viewer".
        string raw = !string.IsNullOrWhiteSpace(liveEvent.UserId) ? liveEvent.UserId : string.IsNullOrWhiteSpace(liveEvent.Username)
            ? liveEvent.Nickname : liveEvent.Username;
        raw = raw.Trim().TrimStart('@');
        return raw.Length > 0 ? raw.ToLowerInvariant() : "viewer";
    }

    private static string DisplayUser(TikTokEvent liveEvent)
    {
        // Nickname is preferred over username for display.
        string value = (string.IsNullOrWhiteSpace(liveEvent.Nickname) ? liveEvent.Username : liveEvent.Nickname).Trim().TrimStart('@');
        return value.Length > 0 ? value : "Viewer";
    }

    private static string Normalize(string? value) => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    private static OverlayGiftSnapshot EmptyGift(int count) => new("", "USERNAME", "Gift", 0, count, string.Empty, "");

    /// <summary>Cancels pending gacha and detaches from the live services on application shutdown.</summary>
    public async ValueTask DisposeAsync()
    {
        Task? worker;
        // Idempotent: a second call returns at once.
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _gachaShutdown.Cancel();
            worker = _gachaWorker;
        }
        _statisticsTimer.Dispose();
        _likeCycles.Dispose();
        _followCycles.Dispose();
        _tikTok.EventReceived -= OnTikTokEvent;
        _tikTok.StatusChanged -= OnTikTokStatus;
        _executor.EventTriggered -= OnEventTriggered;
        // Waits for the worker, which stops on the shutdown token, before disposing the token
        // sources its batches are linked to.
        if (worker is not null) await worker;
        _gachaSession.Dispose();
        _gachaShutdown.Dispose();
    }

    public event EventHandler? Changed;
    public event EventHandler<string>? Activity;
    /// <summary>
    /// A goal execution request: a cloned event, how many times to run it, and the token that can
    /// cancel it.
    /// </summary>
    private sealed record GoalBatch(CybeRia.Core.PresetEventState Event, int Count, CancellationToken Token);
    /// <summary>
    /// One gacha request; Choices and Rarities share indexes, Generation ties it to a session, and
    /// Completion is the task returned by RunGachaAsync.
    /// </summary>
    private sealed record GachaBatch(
        CybeRia.Core.PresetEventState[] Choices,
        string[] Rarities,
        int Count,
        TimeSpan Duration,
        int Generation,
        TikTokEvent Source,
        CancellationTokenSource Stop,
        TaskCompletionSource Completion);
}
