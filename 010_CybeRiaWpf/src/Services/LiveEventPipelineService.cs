/*
 * Feeds live-stream events through a bounded channel to one background reader, which starts each
 * event as an independent execution tracked in _inFlight. A session generation number is stamped
 * on each queued event, so events queued before a fresh connection are dropped when read. Two
 * viewer-join counters enforce a 20-join queue limit and an optional drop-while-busy rule. Publish
 * appends timestamped lines to a log file and raises Activity. DisposeAsync unhooks the handlers,
 * completes the channel, cancels, and waits for the reader and running executions.
 */
using System.IO;
using System.Threading.Channels;
using System.Collections.Concurrent;
using CybeRia.Core;

namespace CybeRia.Wpf.Services;

public sealed class LiveEventPipelineService : IAsyncDisposable
{
	public event EventHandler<string>? Activity;
	public string LogPath { get; }
	private readonly ITikTokLiveService _tikTok;
	private readonly IEventExecutionService _executor;
	private readonly IMinecraftServerService _minecraft;
	private readonly Func<PresetState> _presetProvider;
	private readonly Func<ApplicationSettings> _settingsProvider;
	/// <summary>
	/// Writers use TryWrite, so a full channel rejects the event instead of blocking; SingleReader
	/// matches the single ProcessAsync loop.
	/// </summary>
	private readonly Channel<(TikTokEvent Event, int Generation)> _events = Channel.CreateBounded<(TikTokEvent, int)>(new BoundedChannelOptions(200)
	{ SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
	private readonly CancellationTokenSource _shutdown = new();
	private readonly Task _worker;
	private readonly ConcurrentDictionary<long, Task> _inFlight = new();
	private readonly object _logLock = new();
	private long _nextExecutionId;
	private int _sessionGeneration;
	/// <summary>
	/// Joins written to the channel but not yet read; _processingViewerJoin counts joins currently
	/// executing.
	/// </summary>
	private int _pendingViewerJoins;
	private int _processingViewerJoin;
	private bool _disposed;

	public LiveEventPipelineService(ITikTokLiveService tikTok, IEventExecutionService executor, IMinecraftServerService minecraft, Func<PresetState> presetProvider, Func<ApplicationSettings> settingsProvider, string stateDirectory)
	{
		_tikTok = tikTok;
		_executor = executor;
		_minecraft = minecraft;
		_presetProvider = presetProvider;
		_settingsProvider = settingsProvider;
		var logs = Path.Combine(stateDirectory, "Logs"); Directory.CreateDirectory(logs);
		// Rotation is checked only here, at construction.
		LogPath = Path.Combine(logs, "tiktok-minecraft.log"); RotateLog();
		_tikTok.EventReceived += OnTikTokEvent;
		_tikTok.StatusChanged += OnTikTokStatus;
		_executor.Activity += OnExecutionActivity;
		_worker = Task.Run(ProcessAsync);
	}

	private void OnTikTokEvent(object? sender, TikTokEvent liveEvent)
	{
		if (_disposed || liveEvent.Type.Equals("viewers", StringComparison.OrdinalIgnoreCase)) return;
		// This limit counts running executions, not events still waiting in the channel.
		if (_inFlight.Count >= 200) { Publish("TikTok event execution limit reached; the newest event was skipped."); return; }
		var user = string.IsNullOrWhiteSpace(liveEvent.Nickname) ? liveEvent.Username : liveEvent.Nickname;
		Publish($"TikTok {liveEvent.Type} received from {user}.");
		var viewer = IsViewerJoin(liveEvent.Type);
		// A drop preset is judged at arrival.
		if (viewer && _presetProvider().Events.Any(item => item.Enabled && IsViewerJoin(item.Trigger.Type) && item.Trigger.SecondaryValue.Contains("drop", StringComparison.OrdinalIgnoreCase)))
		{
			if (Volatile.Read(in _pendingViewerJoins) > 0 || Volatile.Read(in _processingViewerJoin) > 0)
			{
				Publish("Viewer join skipped because this trigger is set to Drop while busy."); return;
			}
		}
		if (viewer && Volatile.Read(in _pendingViewerJoins) >= 20) { Publish("Viewer join queue reached its 20-event limit; the newest join was skipped."); return; }
		// The generation is captured at enqueue time so the reader can tell whether the event
		// belongs to the current connection.
		if (!_events.Writer.TryWrite((liveEvent, Volatile.Read(in _sessionGeneration)))) { Publish("TikTok event queue is full; the newest event was skipped."); return; }
		if (viewer) Interlocked.Increment(ref _pendingViewerJoins);
	}

	private void OnTikTokStatus(object? sender, ServiceStatus status)
	{
		// Reconnects keep the generation, so events queued before a reconnect still run.
		if (status.State == "Connected" && !status.IsReconnect)
		{
			Interlocked.Increment(ref _sessionGeneration);
			_executor.ResetSession();
			Publish(_minecraft.IsRunning ? "TikTok LIVE connected. Events are linked to the Minecraft console." :
				(_settingsProvider().RunEventsWithoutMinecraft ? "TikTok LIVE connected. Visual alerts, overlay actions, speech, and audio are active; Minecraft commands will wait for PaperMC." : "TikTok LIVE connected. Start PaperMC before running events."));
		}
		else if (status.State is "Disconnected" or "Warning") Publish("TikTok: " + status.Message);
	}

	private void OnExecutionActivity(object? sender, string message) => Publish(message);

	private async Task ProcessAsync()
	{
		try
		{
			await foreach (var item in _events.Reader.ReadAllAsync(_shutdown.Token))
			{
				var (liveEvent, generation) = item;
				var viewer = IsViewerJoin(liveEvent.Type);
				if (viewer) Interlocked.Decrement(ref _pendingViewerJoins);
				// The pending count is decremented before the generation check, so discarded joins
				// also free their slot. Example: three joins queued, then a fresh connection moves
				// the generation from 1 to 2, and all three are decremented and skipped.
				if (generation != Volatile.Read(in _sessionGeneration)) continue;
				var executionId = Interlocked.Increment(ref _nextExecutionId);
				// The execution is not awaited, so the loop reads the next event immediately.
				var execution = ProcessOneAsync(liveEvent, viewer);
				_inFlight[executionId] = execution;
				_ = ObserveExecutionAsync(executionId, execution);
			}
		}
		catch (OperationCanceledException) { }
	}

	// Keep at most 200 independent executions in flight. A new event never waits for an
	// unrelated old event to finish; DisposeAsync waits for these bounded executions.
	private async Task ProcessOneAsync(TikTokEvent liveEvent, bool viewerJoin)
	{
		// Counted as processing for the drop-while-busy check until the finally block runs.
		if (viewerJoin) Interlocked.Increment(ref _processingViewerJoin);
		try
		{
			var settings = _settingsProvider();
			if (!_minecraft.IsRunning && !settings.RunEventsWithoutMinecraft)
			{
				// Without a running server and without the run-anyway setting, only chat speech is
				// queued and the event is reported skipped.
				_executor.QueueChatSpeech(liveEvent, settings, _shutdown.Token);
				Publish($"TikTok {liveEvent.Type} skipped: PaperMC is not running."); return;
			}
			await _executor.HandleAsync(_presetProvider(), liveEvent, settings, _shutdown.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException) { return; }
		catch (Exception error) { Publish("TikTok → Minecraft error: " + error.Message); }
		finally { if (viewerJoin) Interlocked.Decrement(ref _processingViewerJoin); }
	}

	private async Task ObserveExecutionAsync(long executionId, Task execution)
	{
		// ProcessOneAsync catches its own exceptions, so this mainly guarantees the entry leaves
		// _inFlight when the execution ends.
		try { await execution.ConfigureAwait(false); }
		finally { _inFlight.TryRemove(executionId, out _); }
	}

	private void Publish(string message)
	{
		if (string.IsNullOrWhiteSpace(message)) return;
		var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
		// The lock serializes writes from event, worker and executor threads; write failures are
		// ignored so logging never stops Activity from firing.
		lock (_logLock) { try { using var stream = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite); using var writer = new StreamWriter(stream); writer.WriteLine(line); } catch { } }
		Activity?.Invoke(this, message);
	}

	private void RotateLog()
	{
		try
		{
			// Rotates once the log reaches 2 MiB, overwriting any previous .old file.
			if (!File.Exists(LogPath) || new FileInfo(LogPath).Length < 2 * 1024 * 1024) return;
			File.Move(LogPath, LogPath + ".old", true);
		}
		catch { /* Logging is advisory and must never disturb execution startup. */ }
	}

	private static bool IsViewerJoin(string type)
	{
		// Keeps only lowercased letters and digits, so "Viewer_Join" becomes "viewerjoin" and
		// "JOIN" becomes "join"; null becomes empty and returns false.
		var normalized = new string((type ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
		return normalized is "viewerjoin" or "join";
	}

	public async ValueTask DisposeAsync()
	{
		if (_disposed) return;
		_disposed = true;
		_tikTok.EventReceived -= OnTikTokEvent;
		_tikTok.StatusChanged -= OnTikTokStatus;
		_executor.Activity -= OnExecutionActivity;
		// Completing the writer and cancelling ends the reader loop, which exits through
		// OperationCanceledException.
		_events.Writer.TryComplete();
		_shutdown.Cancel();
		try { await _worker; } catch (OperationCanceledException) { }
		// Waits on the executions present at this moment, each of which sees the cancelled token.
		try { await Task.WhenAll(_inFlight.Values); } catch (OperationCanceledException) { }
		_shutdown.Dispose();
	}
}
