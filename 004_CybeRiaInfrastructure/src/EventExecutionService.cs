/*
 * Turns incoming live-stream events into preset actions: HandleAsync updates audience tracking
 * and, under a state lock, works out how many times each preset event fires, then queues cloned,
 * plan-limited snapshots. Queued executions are chained per lane key, so work for the same preset
 * event runs in order while different lanes run concurrently. ExecuteCoreAsync publishes the
 * overlay, raises notifications, starts audio, then sends expanded server commands with repetition
 * and delays. Audio shares one active playback slot that a higher-priority or later-ordered event
 * can take over. ResetSession cancels work tied to the current session token and clears every
 * per-session counter.
 */
using System.Text.RegularExpressions;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

public sealed class EventExecutionService : IEventExecutionService, IAsyncDisposable
{
    /// <summary>
    /// _stateLock guards the matching counters, audience sets and session token; _executionLock
    /// guards the lane tails; _audioLock guards the active-audio fields.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly object _executionLock = new();
    private readonly object _audioLock = new();
    private readonly IMinecraftServerService _minecraft;
    private readonly IWindowsSpeechService _speech;
    private readonly IAudioPlaybackService _audio;
    private readonly IOverlayServerService _overlay;
    private readonly Func<PlanLimits> _planProvider;
    private readonly Func<string, int?> _eventOrderProvider;
    private readonly Func<string, string, bool> _isGoalManagedEvent;
    /// <summary>
    /// These four fields describe the single playback that currently owns the audio slot; PlayAudio
    /// compares a new request against them.
    /// </summary>
    private CancellationTokenSource? _activeAudioStop;
    private int _activeAudioPriority;
    private int? _activeAudioEventOrder;
    private string _activeAudioEventKey = string.Empty;
    /// <summary>
    /// Maps a lane key to the most recently queued execution task for that lane; each new execution
    /// awaits the stored task before running.
    /// </summary>
    private readonly Dictionary<string, Task> _eventExecutionTails = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Running totals for like thresholds, keyed by event id plus scope, holding the remainder
    /// carried between events or the full total in once mode.
    /// </summary>
    private readonly Dictionary<string, int> _counters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last gift count seen for a combo streak that has not ended yet, so later updates of the same
    /// streak fire only the increase.
    /// </summary>
    private readonly Dictionary<string, int> _giftComboCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _lastRuns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys that already fired in once-only mode (follow, viewer join, once thresholds); they stay
    /// until ResetSession.
    /// </summary>
    private readonly HashSet<string> _onceRuns = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _followers = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _superFans = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _donationsByUser = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last spoken text and time per chat sender, used for spam checks and capped at 2048 entries.
    /// </summary>
    private readonly Dictionary<string, (string Text, DateTime At)> _chatSpeechHistory = new(StringComparer.OrdinalIgnoreCase);
    private readonly LiveLikeCounter _roomLikes = new();
    private readonly Action<LikeAccountingSample>? _likeDiagnostic;
    private string _topDonator = string.Empty;
    private int _topDonation;
    /// <summary>
    /// Replaced on each reset, so tokens taken from the previous source stay cancelled while new
    /// executions get a fresh token.
    /// </summary>
    private CancellationTokenSource _sessionStop = new();

    public EventExecutionService(
        IMinecraftServerService minecraft,
        IWindowsSpeechService speech,
        IAudioPlaybackService audio,
        IOverlayServerService overlay,
        Func<PlanLimits>? planProvider = null,
        Func<string, int?>? eventOrderProvider = null,
        Action<LikeAccountingSample>? likeDiagnostic = null,
        Func<string, string, bool>? isGoalManagedEvent = null)
    {
        _minecraft = minecraft;
        _speech = speech;
        _audio = audio;
        _overlay = overlay;
        // Without providers, the service runs under PlanPolicy.God limits, treats no event as
        // goal-managed and has no event order for direct runs.
        _planProvider = planProvider ?? (() => PlanPolicy.God);
        _eventOrderProvider = eventOrderProvider ?? (_ => null);
        _likeDiagnostic = likeDiagnostic;
        _isGoalManagedEvent = isGoalManagedEvent ?? ((_, _) => false);
    }

    public event EventHandler<string>? Activity;

    public event EventHandler<EventTriggeredEventArgs>? EventTriggered;

    public void ResetSession()
    {
        lock (_stateLock)
        {
            // Cancelling before clearing stops queued and running executions linked to the old
            // token, so they cannot act on counters from the previous session.
            _sessionStop.Cancel();
            _sessionStop.Dispose();
            _sessionStop = new CancellationTokenSource();
            _counters.Clear();
            _giftComboCounts.Clear();
            _lastRuns.Clear();
            _onceRuns.Clear();
            _followers.Clear();
            _superFans.Clear();
            _donationsByUser.Clear();
            _topDonator = string.Empty;
            _topDonation = 0;
            _chatSpeechHistory.Clear();
            _roomLikes.Reset();
        }
        Activity?.Invoke(this, "Trigger counters and viewer conditions were reset for the new LIVE session.");
    }

    public async Task HandleAsync(
        PresetState preset,
        TikTokEvent liveEvent,
        ApplicationSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Chat speech is started before matching, so a comment is spoken even when no preset event
        // matches, and it does not wait behind any lane.
        QueueChatSpeech(liveEvent, settings, cancellationToken);
        var limits = _planProvider();
        var queuedMatches = new List<(PresetEventState ExecutionSnapshot, int Quantity, int MatchOrder)>();
        CancellationToken sessionToken;
        // Matching runs under the lock so counters, once keys and cooldowns observe concurrent
        // events one at a time.
        lock (_stateLock)
        {
            sessionToken = _sessionStop.Token;
            // Audience state is updated before matching, so a gift that makes its sender the top
            // donator already counts for a top-donator trigger on that same gift.
            UpdateAudienceState(liveEvent);
            var roomLikeDelta = 0;
            // The room-wide like increase is computed once per event and shared by every all-likes
            // trigger in the preset.
            if (Normalize(liveEvent.Type) == "like")
            {
                var previousTotal = _roomLikes.Total;
                _roomLikes.Observe(liveEvent);
                _likeDiagnostic?.Invoke(new(DateTime.UtcNow, "executor", liveEvent.LikeCount, liveEvent.LikeTotal,
                    previousTotal, _roomLikes.Total, _roomLikes.ActionDelta, _roomLikes.Decision));
                roomLikeDelta = _roomLikes.ActionDelta;
            }
            // Only the first MaxEventsPerPreset preset events are considered; the loop index
            // becomes the match order passed to the overlay and audio.
            var evaluationCount = Math.Min(preset.Events.Count, limits.MaxEventsPerPreset);
            for (var ordinal = 0; ordinal < evaluationCount; ordinal++)
            {
                var presetEvent = preset.Events[ordinal];
                if (_isGoalManagedEvent(presetEvent.Id, Normalize(liveEvent.Type)))
                {
                    continue;
                }
                var quantity = MatchQuantity(presetEvent, liveEvent, roomLikeDelta);
                if (quantity > 0)
                {
                    // Cloning and applying the plan while still under the lock gives the execution
                    // a snapshot unaffected by later edits to the preset.
                    queuedMatches.Add((ApplyPlan(CloneForExecution(presetEvent), limits), quantity, ordinal));
                }
            }
        }
        if (queuedMatches.Count == 0)
        {
            Activity?.Invoke(this, $"No enabled preset event matched TikTok {liveEvent.Type}.");
            return;
        }
        // The linked token cancels the executions when either the caller cancels or the session is
        // reset.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sessionToken);
        await Task.WhenAll(queuedMatches.Select(match => QueueExecution(match.ExecutionSnapshot,
            liveEvent, match.Quantity, match.MatchOrder, settings, stop.Token)));
    }

    public void QueueChatSpeech(
        TikTokEvent liveEvent,
        ApplicationSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Speech requires the plan to allow it, the setting to be on and a chat event; everything
        // else returns silently.
        if (!_planProvider().CanUseTextToSpeech || !settings.TextToSpeechEnabled || Normalize(liveEvent.Type) != "chat")
        {
            return;
        }

        var advancedEnabled = _planProvider().CanUseAdvancedChatSpeech && settings.ChatSpeech.Enabled;
        var speechText = advancedEnabled
            ? ChatSpeechText.Prepare(liveEvent, settings.ChatSpeech)
            : liveEvent.Comment.Trim();
        if (string.IsNullOrWhiteSpace(speechText))
        {
            Activity?.Invoke(this, "Chat-to-Speech skipped an empty TikTok comment.");
            return;
        }

        try
        {
            if (advancedEnabled && settings.ChatSpeech.PreventSpam)
            {
                // Spam tracking prefers the stable user id and falls back to the username when no
                // id is present.
                var senderKey = string.IsNullOrWhiteSpace(liveEvent.UserId) ? liveEvent.Username : liveEvent.UserId;
                lock (_stateLock)
                {
                    var now = DateTime.UtcNow;
                    if (_chatSpeechHistory.TryGetValue(senderKey, out var previous))
                    {
                        // A message is dropped when it arrives within the cooldown (clamped to
                        // 0–60 s) or repeats the sender's previous text within 30 s; with a 5 s
                        // cooldown, the same text 10 s later is dropped, a different text is
                        // spoken.
                        if (now - previous.At < TimeSpan.FromSeconds(Math.Clamp(settings.ChatSpeech.CooldownSeconds, 0, 60)) ||
                            (previous.Text == speechText && now - previous.At < TimeSpan.FromSeconds(30)))
                        {
                            return;
                        }
                    }
                    // When the history is full, entries older than 60 s are pruned; if it is still
                    // full, the new sender is not recorded and so escapes the spam check next
                    // time.
                    if (_chatSpeechHistory.Count >= 2048)
                    {
                        foreach (var key in _chatSpeechHistory
                            .Where(entry => now - entry.Value.At > TimeSpan.FromSeconds(60))
                            .Select(entry => entry.Key)
                            .ToArray())
                        {
                            _chatSpeechHistory.Remove(key);
                        }
                    }
                    if (_chatSpeechHistory.Count < 2048)
                    {
                        // The history is updated only for messages that pass, so a dropped message
                        // does not extend the sender's cooldown.
                        _chatSpeechHistory[senderKey] = (speechText, now);
                    }
                }
            }

            var speech = advancedEnabled
                ? _speech.SpeakChatAsync(speechText, settings.SpeechVoice, settings.SpeechRate,
                    settings.SpeechVolume, settings.ChatSpeech, cancellationToken, settings.SpeechPitch)
                : _speech.SpeakAsync(speechText, settings.SpeechVoice, settings.SpeechRate,
                    settings.SpeechVolume, cancellationToken, settings.SpeechPitch);
            Activity?.Invoke(this, $"Chat-to-Speech queued TikTok comment: {speechText}");
            // Only an unfinished or faulted speech task is observed, so errors are reported
            // instead of going unobserved while this method returns at once.
            if (!speech.IsCompletedSuccessfully)
            {
                _ = ObserveSpeechAsync(speech);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Activity?.Invoke(this, $"Chat-to-Speech error: {error.Message}");
        }
    }

    /// <summary>
    /// Awaits the speech task in the background, ignoring cancellation and reporting any other
    /// failure through Activity.
    /// </summary>
    private async Task ObserveSpeechAsync(Task speech)
    {
        try
        {
            await speech;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Activity?.Invoke(this, $"Chat-to-Speech error: {error.Message}");
        }
    }

    /// <summary>
    /// Builds a synthetic event shaped like the trigger and runs it once without matching, so
    /// counters, cooldowns and audience rules are neither checked nor changed.
    /// </summary>
    public Task TestAsync(PresetEventState presetEvent, ApplicationSettings settings, CancellationToken cancellationToken = default)
    {
        var limits = _planProvider();
        var simulatedEvent = new TikTokEvent
        {
            Type = TriggerEventType(presetEvent.Trigger.Type),
            Username = "H2STREAM",
            Nickname = "H2STREAM",
            Comment = string.IsNullOrWhiteSpace(presetEvent.Trigger.Value) ? "H2STREAM test message" : presetEvent.Trigger.Value,
            GiftName = presetEvent.Trigger.GiftName,
            GiftId = presetEvent.Trigger.GiftId ?? 0,
            GiftCount = 1,
            GiftRepeatEnd = true,
            Diamonds = Math.Max(0, presetEvent.Trigger.GiftCoins),
            LikeCount = Math.Max(1, ParseNumber(presetEvent.Trigger.Value, 1))
        };
        return QueueExecution(ApplyPlan(CloneForExecution(presetEvent), limits), simulatedEvent,
            1, _eventOrderProvider(presetEvent.Id), settings, cancellationToken);
    }

    /// <summary>
    /// Runs one chosen preset event against a real event with quantity 1, skipping matching and
    /// counter updates.
    /// </summary>
    public Task ExecuteSelectedAsync(
        PresetEventState presetEvent,
        TikTokEvent liveEvent,
        ApplicationSettings settings,
        CancellationToken cancellationToken = default)
    {
        var limits = _planProvider();
        return QueueExecution(ApplyPlan(CloneForExecution(presetEvent), limits), liveEvent,
            1, _eventOrderProvider(presetEvent.Id), settings, cancellationToken);
    }

    private Task QueueExecution(
        PresetEventState presetEvent,
        TikTokEvent liveEvent,
        int quantity,
        int? eventOrder,
        ApplicationSettings settings,
        CancellationToken cancellationToken)
    {
        var laneKey = EventLaneKey(presetEvent);
        Task queued;
        // Reading the tail and storing the new task inside one lock keeps two callers from
        // chaining onto the same predecessor, which would let them run side by side.
        lock (_executionLock)
        {
            var predecessor = _eventExecutionTails.GetValueOrDefault(laneKey) ?? Task.CompletedTask;
            queued = RunQueuedAsync(predecessor, laneKey, presetEvent, liveEvent, quantity, eventOrder, settings, cancellationToken);
            _eventExecutionTails[laneKey] = queued;
        }
        // Cleanup runs in the background once this task finishes, so idle lanes do not stay in the
        // dictionary.
        _ = RemoveCompletedLaneAsync(laneKey, queued);
        return queued;
    }

    private async Task RunQueuedAsync(Task previous, string laneKey, PresetEventState presetEvent, TikTokEvent liveEvent,
        int quantity, int? eventOrder, ApplicationSettings settings, CancellationToken cancellationToken)
    {
        // A failed or cancelled predecessor does not block the lane, and WaitAsync lets this item
        // stop waiting as soon as its own token is cancelled.
        try { await previous.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception error) { Activity?.Invoke(this, $"Previous event lane error: {error.Message}"); }
        // Once the wait ends, a cancelled item throws here instead of running its actions.
        cancellationToken.ThrowIfCancellationRequested();
        await ExecuteCoreAsync(laneKey, presetEvent, liveEvent, quantity, eventOrder, settings, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task RemoveCompletedLaneAsync(string laneKey, Task queued)
    {
        try { await queued.ConfigureAwait(false); } catch { }
        lock (_executionLock)
        {
            // The entry is removed only if this task is still the tail; a later task queued on the
            // lane must stay so further work chains behind it.
            if (_eventExecutionTails.TryGetValue(laneKey, out var tail) && ReferenceEquals(tail, queued))
            {
                _eventExecutionTails.Remove(laneKey);
            }
        }
    }

    private async Task ExecuteCoreAsync(string laneKey, PresetEventState presetEvent, TikTokEvent liveEvent,
        int quantity, int? eventOrder, ApplicationSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            var variables = EventRules.BuildVariables(liveEvent, settings);

            // The overlay is skipped only when the function hides itself and the alert is
            // disabled.
            if (!presetEvent.Function.HideInOverlay || presetEvent.Alert.Enabled)
            {
                _overlay.Publish(liveEvent, presetEvent, eventOrder);
            }
            EventTriggered?.Invoke(this, new EventTriggeredEventArgs(presetEvent, liveEvent, quantity));
            Activity?.Invoke(this, $"{liveEvent.Nickname} → {presetEvent.Function.Name}");

            // The first audio play starts before the delay, so the sound is heard before any
            // command is sent.
            PlayAudio(laneKey, eventOrder, presetEvent.Audio, settings, cancellationToken);
            if (presetEvent.Function.DelayMs > 0)
            {
                await Task.Delay(presetEvent.Function.DelayMs, cancellationToken);
            }
            // Repetitions are clamped to 1–1000; with MultiplyByTrigger, repetition 3 and quantity
            // 5 give 15, while 400 × 5 is capped at 1000.
            var repeats = Math.Clamp(presetEvent.Function.Repetition, 1, 1000);
            if (presetEvent.Function.MultiplyByTrigger)
            {
                repeats = Math.Min(1000, repeats * Math.Max(1, quantity));
            }
            // Blank commands are dropped and the count is cut again to the plan's limit read at
            // run time.
            var commands = presetEvent.Function.Commands
                .Where(command => !string.IsNullOrWhiteSpace(command))
                .Take(_planProvider().MaxCommandsPerEvent)
                .ToList();
            if (commands.Count == 0)
            {
                Activity?.Invoke(this, $"{presetEvent.Function.Name} matched, but it has no Minecraft command.");
            }
            // With the server stopped and commands present, only the overlay, notifications and
            // first audio run; with no commands the loop still runs so per-repetition audio and
            // intervals play.
            if (!_minecraft.IsRunning && commands.Count > 0)
            {
                Activity?.Invoke(this,
                    $"{presetEvent.Function.Name}: visual alert, overlay action, speech, and audio ran; Minecraft commands were skipped because PaperMC is stopped.");
                return;
            }
            for (var repeat = 0; repeat < repeats; repeat++)
            {
                // Repetition 0 already played its audio before the delay, so repeated audio starts
                // from the second repetition.
                if (repeat > 0 && presetEvent.Audio.PlayEveryRepetition)
                {
                    PlayAudio(laneKey, eventOrder, presetEvent.Audio, settings, cancellationToken);
                }

                foreach (var command in commands)
                {
                    // Each command is expanded from the event variables at send time, honoring the
                    // function's viewer-command permission and allowlist.
                    var expanded = EventRules.ExpandMinecraftCommand(command, variables,
                        presetEvent.Function.AllowViewerCommands, presetEvent.Function.ViewerCommandAllowlist);
                    await _minecraft.SendCommandAsync(expanded, cancellationToken);
                    Activity?.Invoke(this, $"Minecraft command sent: {expanded}");
                }

                // The interval is waited only between repetitions, never after the last one.
                if (repeat + 1 < repeats && presetEvent.Function.IntervalMs > 0)
                {
                    await Task.Delay(presetEvent.Function.IntervalMs, cancellationToken);
                }
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Activity?.Invoke(this, $"Error: {error.Message}");
        }
    }

    /// <summary>
    /// Mutates the clone in place: trims commands, replaces the alert with its plan-effective form
    /// and, when the plan forbids it, removes gacha overlay actions.
    /// </summary>
    private static PresetEventState ApplyPlan(PresetEventState item, PlanLimits limits)
    {
        item.Function.Commands = item.Function.Commands.Take(limits.MaxCommandsPerEvent).ToList();
        item.Alert = EventAlertPolicy.Effective(item.Alert, limits, item.Trigger.Type);
        if (!limits.CanStartGachaFromEvent)
        {
            item.OverlayActions = item.OverlayActions
                .Where(action => !action.WidgetKey.Equals("gacha", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        return item;
    }

    private static PresetEventState CloneForExecution(PresetEventState source)
    {
        var clone = source.Clone();
        // The Id is copied from the source so the clone keeps the source's lane key and
        // event-order lookups.
        clone.Id = source.Id;
        return clone;
    }

    /// <summary>
    /// Returns how many times the preset event fires for this live event, 0 meaning no match; the
    /// user key here prefers username over nickname, unlike the id-based key used for audience
    /// state.
    /// </summary>
    private int MatchQuantity(PresetEventState item, TikTokEvent liveEvent, int roomLikeDelta)
    {
        if (!item.Enabled || !AudienceMatches(item.Trigger, liveEvent))
        {
            return 0;
        }
        var trigger = item.Trigger;
        var type = Normalize(trigger.Type);
        var eventType = Normalize(liveEvent.Type);
        var eventKey = item.Id;
        var userKey = NormalizeUser(string.IsNullOrWhiteSpace(liveEvent.Username) ? liveEvent.Nickname : liveEvent.Username);

        if (type == "gift")
        {
            if (eventType != "gift") return 0;
            if (!string.IsNullOrWhiteSpace(trigger.GiftName) &&
                !trigger.GiftName.Equals(liveEvent.GiftName, StringComparison.OrdinalIgnoreCase)) return 0;
            // A gift id filter is ignored when the event carries id 0.
            if (trigger.GiftId.HasValue && liveEvent.GiftId != 0 && trigger.GiftId.Value != liveEvent.GiftId) return 0;
            return GiftQuantity(eventKey, userKey, trigger, liveEvent);
        }
        if (type == "giftcoinrange")
        {
            if (eventType != "gift") return 0;
            // Coin ranges are checked only when a combo ends; with Value "100" and a blank upper
            // bound, a gift of 150 diamonds sent 3 times fires 3 times.
            if (!liveEvent.GiftRepeatEnd) return 0;
            var coins = Math.Max(0, liveEvent.Diamonds);
            var min = ParseNumber(trigger.Value, 1);
            var max = ParseNumber(trigger.SecondaryValue, int.MaxValue);
            return coins < min || coins > max ? 0 : Math.Max(1, liveEvent.GiftCount);
        }
        if (type == "chat")
        {
            // The cooldown is checked, and recorded, only after the text matches, so non-matching
            // comments do not start a cooldown.
            return eventType == "chat" && ChatMatches(trigger, liveEvent.Comment) &&
                   CooldownAllows(eventKey, userKey, trigger.CooldownSeconds) ? 1 : 0;
        }
        if (type == "follow")
        {
            if (eventType != "follow") return 0;
            // With OptionEnabled, a follow fires once per user per event: the first Add succeeds
            // and returns 1, later ones return 0; an empty user key always fires.
            return trigger.OptionEnabled && userKey.Length > 0 &&
                   !_onceRuns.Add($"{eventKey}|follow|{userKey}") ? 0 : 1;
        }
        if (type == "share")
        {
            return eventType == "share" && CooldownAllows(eventKey, userKey, trigger.CooldownSeconds) ? 1 : 0;
        }
        if (type == "viewerjoin")
        {
            if (eventType != "viewerjoin" && eventType != "join") return 0;
            // The once-per-user check runs before the cooldown, so a repeat join is rejected
            // without touching the cooldown time.
            if (trigger.OptionEnabled && userKey.Length > 0 && !_onceRuns.Add($"{eventKey}|join|{userKey}")) return 0;
            return CooldownAllows(eventKey, userKey, trigger.CooldownSeconds) ? 1 : 0;
        }
        if (type == "superfan")
        {
            if (eventType != "superfan" && eventType != "superfanjoin" && eventType != "subscription" &&
                eventType != "subscribe" && eventType != "subscriptionrenewal" && eventType != "subrenewal" &&
                eventType != "resubscribe" && eventType != "renewal")
            {
                return 0;
            }
            // With neither option set, any super fan type fires; otherwise OptionEnabled covers
            // new subscriptions and SecondaryOptionEnabled covers renewals.
            if (!trigger.OptionEnabled && !trigger.SecondaryOptionEnabled) return 1;
            var renewal = eventType.Contains("renewal", StringComparison.OrdinalIgnoreCase) ||
                          eventType == "renewal" || eventType == "resubscribe";
            return renewal ? (trigger.SecondaryOptionEnabled ? 1 : 0) : (trigger.OptionEnabled ? 1 : 0);
        }
        if (type == "custom")
        {
            // Custom triggers require the event type to equal the normalized trigger value, then
            // optionally search the joined event fields for SecondaryValue.
            if (eventType != Normalize(trigger.Value)) return 0;
            if (string.IsNullOrWhiteSpace(trigger.SecondaryValue)) return 1;
            var joined = string.Join(' ', liveEvent.Username, liveEvent.Nickname, liveEvent.Comment, liveEvent.GiftName,
                liveEvent.GiftId, liveEvent.GiftCount, liveEvent.Diamonds, liveEvent.LikeCount, liveEvent.ViewerCount);
            return joined.Contains(trigger.SecondaryValue, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }
        if (type == "likesbyperson")
        {
            if (eventType != "like" || liveEvent.LikeCount <= 0) { return 0; }
            // Per-person likes accumulate under a key per event and user, with a default threshold
            // of 20.
            return ThresholdQuantity(eventKey + "|likes|" + userKey, liveEvent.LikeCount,
                Math.Max(1, ParseNumber(trigger.Value, 20)), trigger.SecondaryValue);
        }
        if (type == "alllikes")
        {
            if (eventType != "like" || roomLikeDelta <= 0) { return 0; }
            // Room-wide likes accumulate the shared room delta under one key per event, with a
            // default threshold of 100.
            return ThresholdQuantity(eventKey + "|all-likes", roomLikeDelta,
                Math.Max(1, ParseNumber(trigger.Value, 100)), trigger.SecondaryValue);
        }
        return 0;
    }

    /// <summary>
    /// A blank or "anyone" audience always passes, and an unknown audience value always fails.
    /// </summary>
    private bool AudienceMatches(TriggerConfiguration trigger, TikTokEvent liveEvent)
    {
        var audience = Normalize(trigger.Audience);
        var senderKey = StableUserKey(liveEvent);
        if (string.IsNullOrWhiteSpace(audience) || audience == "anyone") { return true; }
        // The configured value is a TikTok @username, so it is compared with the sender's username,
        // not with the user id that StableUserKey prefers.
        if (audience is "specificusername" or "username") { return NormalizeUser(liveEvent.Username).Equals(NormalizeUser(trigger.AudienceValue), StringComparison.OrdinalIgnoreCase); }
        // A follower passes on the follow event itself or after having followed earlier in this
        // session.
        if (audience == "follower") { return Normalize(liveEvent.Type) == "follow" || _followers.Contains(senderKey); }
        if (audience == "superfan") { return IsSuperFanEvent(Normalize(liveEvent.Type)) || _superFans.Contains(senderKey); }
        // Only the sender currently holding the highest session donation total passes; an empty
        // sender key never does.
        return audience == "topdonator" && senderKey.Length > 0 && senderKey.Equals(_topDonator, StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateAudienceState(TikTokEvent liveEvent)
    {
        var senderKey = StableUserKey(liveEvent);
        var type = Normalize(liveEvent.Type);
        if (type == "follow" && senderKey.Length > 0) { _followers.Add(senderKey); }
        if (IsSuperFanEvent(type) && senderKey.Length > 0) { _superFans.Add(senderKey); }
        // Donation is diamonds times gift count, counted only at combo end; 5 diamonds sent 10
        // times adds 50.
        var donation = Math.Max(0, liveEvent.Diamonds) * Math.Max(1, liveEvent.GiftCount);
        if (type == "gift" && liveEvent.GiftRepeatEnd && donation > 0 && senderKey.Length > 0)
        {
            _donationsByUser.TryGetValue(senderKey, out var current);
            // The running total saturates at int.MaxValue instead of overflowing.
            var total = (int)Math.Min(int.MaxValue, (long)current + donation);
            _donationsByUser[senderKey] = total;
            // The top donator changes only on a strictly greater total, so a tie keeps the earlier
            // holder.
            if (total > _topDonation) { _topDonation = total; _topDonator = senderKey; }
        }
    }

    /// <summary>
    /// Normal mode fires floor(total / threshold) times, capped at 1000, and carries the remainder;
    /// threshold 20, stored 15, amount 30 gives 45, fires 2 and stores 5.
    /// </summary>
    private int ThresholdQuantity(string key, int amount, int threshold, string behavior)
    {
        _counters.TryGetValue(key, out var current);
        var next = (long)current + amount;
        var quantity = (int)Math.Min(1000L, next / threshold);
        // Once mode keeps the full total and fires exactly once, the first time the total reaches
        // the threshold, until the session is reset.
        if (behavior.Contains("once", StringComparison.OrdinalIgnoreCase))
        {
            if (_onceRuns.Contains(key)) { return 0; }
            _counters[key] = (int)Math.Min(int.MaxValue, next);
            if (quantity > 0) { _onceRuns.Add(key); return 1; }
            return 0;
        }
        // When the quotient exceeds 1000, only the remainder is kept, so the multiples beyond the
        // cap are dropped.
        _counters[key] = (int)Math.Min(int.MaxValue, next % threshold);
        return quantity;
    }

    private int GiftQuantity(string eventKey, string userKey, TriggerConfiguration trigger, TikTokEvent liveEvent)
    {
        var giftCount = Math.Max(1, liveEvent.GiftCount);
        var threshold = Math.Max(1, ParseNumber(trigger.Value, 1));
        var giftId = string.IsNullOrWhiteSpace(liveEvent.GiftIdText) ? liveEvent.GiftId.ToString() : liveEvent.GiftIdText;
        // The streak key combines event, user, gift id text and gift name, so different gifts or
        // senders track separate combos.
        var key = string.Join('|', eventKey, "gift", userKey, giftId, liveEvent.GiftName);

        // Without combo mode, only the final combo update counts, firing the whole count when it
        // reaches the threshold: threshold 5 and a final count of 7 give 7.
        if (!trigger.SecondaryOptionEnabled)
        {
            if (!liveEvent.GiftRepeatEnd) { return 0; }
            _giftComboCounts.Remove(key);
            return giftCount < threshold ? 0 : giftCount;
        }

        // In combo mode each update fires its increase: with threshold 1, counts 3 then 5 fire 3
        // then 2, and the final update at 5 fires 0.
        _giftComboCounts.TryGetValue(key, out var previous);
        if (liveEvent.GiftRepeatEnd)
        {
            _giftComboCounts.Remove(key);
        }
        else
        {
            _giftComboCounts[key] = giftCount;
        }
        if (giftCount < threshold) { return 0; }
        // A first update, a count lower than before (a new streak) or a previous count below the
        // threshold (nothing fired yet) fires the full count; threshold 5 with counts 3 then 6
        // fires 0 then 6.
        if (previous == 0 || giftCount < previous || previous < threshold) { return giftCount; }
        return Math.Max(0, giftCount - previous);
    }

    /// <summary>
    /// Cooldowns are tracked per preset event and user; a passing check records the current time,
    /// and zero or negative seconds always pass without recording.
    /// </summary>
    private bool CooldownAllows(string eventKey, string userKey, int seconds)
    {
        if (seconds <= 0) { return true; }
        var key = $"{eventKey}|cooldown|{userKey}";
        var now = DateTime.UtcNow;
        if (_lastRuns.TryGetValue(key, out var previous) && now - previous < TimeSpan.FromSeconds(seconds))
        {
            return false;
        }
        _lastRuns[key] = now;
        return true;
    }

    private static bool ChatMatches(TriggerConfiguration trigger, string comment)
    {
        // A blank trigger value matches every comment; OptionEnabled makes the comparison
        // case-sensitive.
        if (string.IsNullOrWhiteSpace(trigger.Value)) { return true; }
        var value = NormalizeChatText(comment);
        var expected = NormalizeChatText(trigger.Value);
        var comparison = trigger.OptionEnabled ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // SecondaryValue picks the match mode, with exact equality as the default; regex mode uses
        // the raw trigger value as the pattern against the normalized comment.
        return Normalize(trigger.SecondaryValue) switch
        {
            "contains" => value.Contains(expected, comparison),
            "startswith" => value.StartsWith(expected, comparison),
            "endswith" => value.EndsWith(expected, comparison),
            "regex" => SafeRegex(trigger.Value, value, !trigger.OptionEnabled),
            _ => value.Equals(expected, comparison)
        };
    }

    private static string NormalizeChatText(string value)
    {
        // NFKC folds compatibility forms such as full-width letters, and zero-width characters are
        // removed, so hidden or styled characters do not defeat a match.
        return new string((value ?? string.Empty).Normalize(System.Text.NormalizationForm.FormKC)
            .Where(character => character is not '\u200B' and not '\u200C' and not '\u200D' and not '\uFEFF').ToArray()).Trim();
    }

    /// <summary>
    /// Prefers the user id, then the username, then the nickname, giving audience state a key that
    /// survives name changes when an id is present.
    /// </summary>
    private static string StableUserKey(TikTokEvent liveEvent)
    {
        return NormalizeUser(!string.IsNullOrWhiteSpace(liveEvent.UserId)
            ? liveEvent.UserId
            : string.IsNullOrWhiteSpace(liveEvent.Username) ? liveEvent.Nickname : liveEvent.Username);
    }

    private static bool SafeRegex(string pattern, string value, bool ignoreCase)
    {
        try
        {
            // The 100 ms timeout bounds slow patterns; an invalid pattern or a timeout counts as
            // no match.
            return Regex.IsMatch(value, pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None,
                TimeSpan.FromMilliseconds(100));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// One playback at a time: lower priority is dropped, higher replaces; equal priority replaces
    /// only for the same lane or a strictly later event order, so priority 50 at order 3 replaces
    /// order 2, but order 1 is dropped.
    /// </summary>
    private void PlayAudio(string laneKey, int? eventOrder, AudioConfiguration configuration,
        ApplicationSettings settings, CancellationToken cancellationToken)
    {
        var path = ResolveAudioPath(configuration.FileName);
        if (string.IsNullOrWhiteSpace(path)) { return; }
        // The event volume is scaled by the global effects volume, so 80 at 50 % gives 40, clamped
        // to 0–100.
        var volume = Math.Clamp(configuration.Volume * settings.EffectsVolume / 100, 0, 100);
        var priority = Math.Clamp(configuration.Priority, 0, 100);

        lock (_audioLock)
        {
            // Throwing under the lock keeps a cancelled execution from taking over the slot; in
            // ExecuteCoreAsync it propagates as cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            if (_activeAudioStop is { IsCancellationRequested: false })
            {
                if (priority < _activeAudioPriority) { return; }
                var sameEvent = laneKey.Equals(_activeAudioEventKey, StringComparison.OrdinalIgnoreCase);
                var laterEventOrder = eventOrder.HasValue && _activeAudioEventOrder.HasValue &&
                    eventOrder.Value > _activeAudioEventOrder.Value;
                if (priority == _activeAudioPriority && !sameEvent && !laterEventOrder) { return; }
            }
            // Cancelling the previous playback stops it; its own observer then disposes its token
            // source.
            _activeAudioStop?.Cancel();
            var playbackStop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _activeAudioStop = playbackStop;
            _activeAudioPriority = priority;
            _activeAudioEventOrder = eventOrder;
            _activeAudioEventKey = laneKey;
            try
            {
                // ObserveAudioAsync owns playbackStop from here and disposes it when playback
                // ends.
                _ = ObserveAudioAsync(_audio.PlayToCompletionAsync(path, volume, playbackStop.Token), playbackStop);
            }
            catch (Exception error)
            {
                // If starting playback throws synchronously, the slot is released and the source
                // disposed here, since no observer will do it.
                _activeAudioStop = null;
                playbackStop.Dispose();
                if (error is not OperationCanceledException)
                {
                    Activity?.Invoke(this, $"Audio error: {error.Message}");
                }
            }
        }
    }

    private async Task ObserveAudioAsync(Task playback, CancellationTokenSource stop)
    {
        try
        {
            await playback.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Activity?.Invoke(this, $"Audio error: {error.Message}");
        }
        finally
        {
            lock (_audioLock)
            {
                // The slot is cleared only if it still belongs to this playback, so a newer
                // playback that replaced it keeps its slot.
                if (ReferenceEquals(_activeAudioStop, stop))
                {
                    _activeAudioStop = null;
                }
                stop.Dispose();
            }
        }
    }

    /// <summary>
    /// An existing file path is used as is; otherwise the canonical bundled name is looked up in
    /// two folders under the app directory, and an empty result makes PlayAudio skip the sound.
    /// </summary>
    private static string ResolveAudioPath(string configuredPath)
    {
        if (string.IsNullOrWhiteSpace(configuredPath)) { return string.Empty; }
        if (File.Exists(configuredPath)) { return Path.GetFullPath(configuredPath); }
        var name = BundledAudioAliases.CanonicalName(configuredPath);
        foreach (var candidate in new[] { Path.Combine(AppContext.BaseDirectory, "Audio", name), Path.Combine(AppContext.BaseDirectory, "Assets", "Audio", name) })
        {
            if (File.Exists(candidate)) { return candidate; }
        }
        return string.Empty;
    }

    /// <summary>
    /// Maps a trigger type to the event type a test event should carry; unlisted types pass through
    /// normalized.
    /// </summary>
    private static string TriggerEventType(string value)
    {
        return Normalize(value) switch
        {
            "gift" or "giftcoinrange" => "gift",
            "likesbyperson" or "alllikes" => "like",
            "viewerjoin" => "viewer_join",
            "superfan" => "super_fan",
            "custom" => "custom_event",
            var trigger => trigger
        };
    }

    /// <summary>
    /// Commas are stripped before parsing, so "1,000" gives 1000; blank or unparseable text gives
    /// the fallback.
    /// </summary>
    private static int ParseNumber(string value, int fallback) =>
        int.TryParse((value ?? string.Empty).Replace(",", string.Empty), out var number) ? number : fallback;

    private static bool IsSuperFanEvent(string type) =>
        type is "superfan" or "superfanjoin" or "subscription" or "subscribe" or "subscriptionrenewal"
            or "subrenewal" or "resubscribe" or "renewal";

    /// <summary>
    /// Keeps only lowercase letters and digits, so "Gift Coin Range" and "gift_coin_range" both
    /// become "giftcoinrange".
    /// </summary>
    private static string Normalize(string value) =>
        new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static string NormalizeUser(string value) => (value ?? string.Empty).Trim().TrimStart('@');

    /// <summary>
    /// Preset events without an id share a lane when their trigger type and function name match.
    /// </summary>
    private static string EventLaneKey(PresetEventState presetEvent)
    {
        return string.IsNullOrWhiteSpace(presetEvent.Id)
            ? string.Join('|', Normalize(presetEvent.Trigger.Type), Normalize(presetEvent.Function.Name))
            : presetEvent.Id;
    }

    /// <summary>
    /// Cancels the session, stops the active audio, then waits for every remaining lane tail,
    /// ignoring cancellation.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_stateLock) { _sessionStop.Cancel(); }
        lock (_audioLock)
        {
            _activeAudioStop?.Cancel();
            _activeAudioStop = null;
        }
        Task[] queued;
        lock (_executionLock) { queued = _eventExecutionTails.Values.Distinct().ToArray(); }
        try { await Task.WhenAll(queued).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }
}
