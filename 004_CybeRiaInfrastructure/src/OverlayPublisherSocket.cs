/*
 * Publishes overlay state to a server over a WebSocket and decides which JSON snapshot to publish
 * next. The socket connects with a token and optional grant and waits for a hello. It then sends
 * each state with a rising sequence number and waits for the matching ack, while a background
 * reader tracks viewer counts and fails pending waits on server errors. A connection epoch, bumped
 * on reconnect and disconnect, stops a reader of a replaced socket from raising callbacks. The
 * queue combines FIFO activity snapshots, throttled statistics refreshes and debounced
 * configuration refreshes, handing out one item at a time or the time to wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Core = CybeRia.Core;

namespace CybeRia.Infrastructure;

internal sealed class OverlayPublisherSocket : IAsyncDisposable
{
    private readonly object _connectionLock = new();
    private ClientWebSocket? _socket;
    private readonly Action _viewerAppeared;
    private Task? _reader;
    /// <summary>
    /// Completed by the reader on a hello message, faulted on an error message or transport
    /// failure, canceled by Disconnect; ConnectAsync awaits it.
    /// </summary>
    private TaskCompletionSource<bool>? _hello;
    /// <summary>
    /// Replaced by every SendAsync, so only the most recent send waits for an ack.
    /// </summary>
    private TaskCompletionSource<bool>? _ack;
    private long _sequence;
    /// <summary>
    /// Readers read this before handling a viewer message and return if it changed meanwhile, so a
    /// superseded socket cannot raise the viewer callback.
    /// </summary>
    private int _connectionEpoch;
    private volatile bool _ready;
    /// <summary>
    /// -1 means no hello has arrived on the current socket; ConnectAsync and Disconnect both reset
    /// it to -1.
    /// </summary>
    private int _viewers = -1;
    /// <summary>
    /// The socket still in its handshake, kept so Disconnect can abort it and a newer ConnectAsync
    /// can take over from an older one.
    /// </summary>
    private ClientWebSocket? _connecting;

    public int Viewers => Volatile.Read(in _viewers);
    public bool Connected => _ready && _socket?.State == WebSocketState.Open;
    /// <summary>
    /// Set when the server answers as something other than a WebSocket endpoint or the HTTP request
    /// fails; nothing here clears it.
    /// </summary>
    public bool Unsupported { get; private set; }

    public OverlayPublisherSocket(Action viewerAppeared)
    {
        _viewerAppeared = viewerAppeared;
    }

    public async Task<bool> ConnectAsync(
        Uri baseUri,
        string? overlayId,
        string token,
        string? grant,
        CancellationToken cancellationToken)
    {
        // An http base becomes ws and any other scheme wss, keeping host and port, with the
        // escaped token and optional grant as the query.
        var builder = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme == Uri.UriSchemeHttp ? "ws" : "wss",
            Path = "/api-v2/publisher",
        };
        var query = new List<string> { $"token={Uri.EscapeDataString(token)}" };
        if (!string.IsNullOrWhiteSpace(grant))
        {
            query.Add($"grant={Uri.EscapeDataString(grant)}");
        }
        builder.Query = string.Join('&', query);
        var clientSocket = new ClientWebSocket();
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The ten-second limit covers both the handshake and the wait for hello.
        attempt.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            lock (_connectionLock)
            {
                if (attempt.IsCancellationRequested)
                {
                    clientSocket.Dispose();
                    return false;
                }
                _connecting = clientSocket;
            }

            await clientSocket.ConnectAsync(builder.Uri, attempt.Token);
            var hello = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            ClientWebSocket? previous;
            Task? previousReader;
            bool accepted;
            lock (_connectionLock)
            {
                // A newer attempt registered itself during this handshake, so this socket is
                // discarded and the newer one wins.
                if (!ReferenceEquals(_connecting, clientSocket))
                {
                    clientSocket.Dispose();
                    return false;
                }
                _connecting = null;
                previousReader = _reader;
                previous = _socket;
                // The swap happens under the lock: the epoch bump and viewer reset make the old
                // reader's messages inert, and the new reader gets no cancellation token, so it
                // runs until the socket closes or fails.
                _connectionEpoch++;
                _ready = false;
                Interlocked.Exchange(ref _viewers, -1);
                _socket = clientSocket;
                _hello = hello;
                _reader = ReadAsync(clientSocket, CancellationToken.None);
                accepted = true;
            }
            if (accepted)
            {
                previous?.Abort();
                _ = previousReader;
                // True is returned only after the server's hello; an error message from the server
                // faults this wait with an IOException.
                await hello.Task.WaitAsync(attempt.Token);
            }
            return accepted;
        }
        catch (WebSocketException exception) when (
            exception.WebSocketErrorCode == WebSocketError.NotAWebSocket ||
            exception.InnerException is HttpRequestException)
        {
            Unsupported = true;
            lock (_connectionLock)
            {
                if (ReferenceEquals(_connecting, clientSocket))
                {
                    _connecting = null;
                }
            }
            clientSocket.Dispose();
            return false;
        }
        catch
        {
            // Any other failure, including the ten-second timeout, bumps the epoch so a reader
            // already started for this socket stops raising the viewer callback, then rethrows.
            Interlocked.Increment(ref _connectionEpoch);
            lock (_connectionLock)
            {
                if (ReferenceEquals(_connecting, clientSocket))
                {
                    _connecting = null;
                }
            }
            clientSocket.Dispose();
            throw;
        }
        finally
        {
            // Clears the pending attempt on every exit path, including ones that already cleared
            // it.
            lock (_connectionLock)
            {
                if (ReferenceEquals(_connecting, clientSocket))
                {
                    _connecting = null;
                }
            }
        }
    }

    /// <summary>
    /// Wraps the state JSON in a message with type state, the new sequence and the parsed document,
    /// and completes only after the server acks that sequence within ten seconds.
    /// </summary>
    public async Task SendAsync(string state, CancellationToken cancellationToken)
    {
        var socket = _socket ?? throw new IOException("Publisher is disconnected.");
        var sequence = Interlocked.Increment(ref _sequence);
        var ack = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _ack = ack;
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.CancelAfter(TimeSpan.FromSeconds(10));
        // State must be valid JSON; a parse failure throws here, outside the try, so the socket is
        // not aborted.
        using var document = JsonDocument.Parse(state);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new { type = "state", sequence, document = document.RootElement });
        try
        {
            await socket.SendAsync(
                bytes.AsMemory(),
                WebSocketMessageType.Text,
                endOfMessage: true,
                cancellationToken: attempt.Token);
            RequestMetrics.Count("ws:publisher-state-message");
            RequestMetrics.Add("bytes:ws:publisher-upload", bytes.Length);
            // The reader completes this only for an ack carrying the latest sequence, so a late
            // ack for an earlier send is ignored.
            await ack.Task.WaitAsync(attempt.Token);
        }
        catch
        {
            // Any failure, timeout or cancellation aborts the socket, so later sends on it fail
            // until ConnectAsync installs a new one.
            socket.Abort();
            throw;
        }
    }

    /// <summary>
    /// Reassembles fragmented frames into one JSON message, then dispatches on its type field;
    /// unknown types are ignored.
    /// </summary>
    private async Task ReadAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var message = new byte[16 * 1024];
        try
        {
            using var stream = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(message.AsMemory(), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                stream.Write(message, 0, result.Count);
                // Messages larger than the 16 KiB buffer arrive over several receives and are
                // parsed only at the final fragment; the stream is emptied after each message.
                if (result.EndOfMessage)
                {
                    using var document = JsonDocument.Parse(stream.GetBuffer().AsMemory(0, checked((int)stream.Length)));
                    var root = document.RootElement;
                    var type = root.GetProperty("type").GetString();
                    if (type == "hello")
                    {
                        var epoch = _connectionEpoch;
                        var viewers = root.GetProperty("viewers").GetInt32();
                        var previousViewers = Interlocked.Exchange(ref _viewers, viewers);
                        _ready = true;
                        // A reconnect happened while this message was handled, so this reader ends
                        // without completing the newer connection's hello.
                        if (epoch != _connectionEpoch)
                        {
                            return;
                        }
                        // Fires on a change from none or unknown to some: -1 to 3 or 0 to 1 raises
                        // the callback, 3 to 5 does not.
                        if (previousViewers <= 0 && viewers > 0)
                        {
                            _viewerAppeared();
                        }
                        _hello?.TrySetResult(true);
                    }
                    else if (type == "viewers")
                    {
                        var epoch = _connectionEpoch;
                        var viewers = root.GetProperty("viewers").GetInt32();
                        var previousViewers = Interlocked.Exchange(ref _viewers, viewers);
                        if (epoch != _connectionEpoch)
                        {
                            return;
                        }
                        if (previousViewers <= 0 && viewers > 0)
                        {
                            _viewerAppeared();
                        }
                    }
                    else if (type == "ack")
                    {
                        if (root.GetProperty("sequence").GetInt64() == _sequence)
                        {
                            _ack?.TrySetResult(true);
                        }
                    }
                    else if (type == "error")
                    {
                        // A server error fails whichever of the connect and send waits is still
                        // pending.
                        var exception = new IOException(
                            root.GetProperty("message").GetString());
                        _hello?.TrySetException(exception);
                        _ack?.TrySetException(exception);
                    }
                    stream.SetLength(0);
                }
            }
        }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is WebSocketException or IOException)
        {
            _hello?.TrySetException(exception);
            _ack?.TrySetException(exception);
        }
    }

    /// <summary>
    /// Bumps the epoch, resets readiness and viewers, aborts both the in-progress and the current
    /// socket, and cancels a pending hello so a waiting ConnectAsync ends with cancellation.
    /// </summary>
    public void Disconnect()
    {
        lock (_connectionLock)
        {
            _connectionEpoch++;
            _ready = false;
            _connecting?.Abort();
            _socket?.Abort();
            _socket?.Dispose();
            _socket = null;
            Interlocked.Exchange(ref _viewers, -1);
            _hello?.TrySetCanceled();
        }
    }

    public ValueTask DisposeAsync()
    {
        Disconnect();
        _socket?.Dispose();
        _connecting?.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Activity marks a queued activity snapshot; QueuedAt drives the fifteen-second expiry.
/// </summary>
public sealed record OverlayPublishItem(
    string Source,
    bool Activity,
    DateTimeOffset QueuedAt);

/// <summary>
/// Every public member takes _gate, so calls may come from different threads.
/// </summary>
public sealed class OverlayPublishQueue
{
    public static readonly TimeSpan StatisticsPeriod = TimeSpan.FromSeconds(5);
    private readonly object _gate = new();
    private readonly LinkedList<OverlayPublishItem> _activities = new();
    private DateTimeOffset? _statisticsDue;
    private DateTimeOffset? _statisticsLastFlush;
    private DateTimeOffset? _configurationDue;
    private DateTimeOffset? _configurationStarted;
    /// <summary>
    /// Live fields whose published values change only on a statistics flush, a live-state change or
    /// a missing baseline.
    /// </summary>
    private static readonly string[] Statistics =
    [
        "totalLikes", "totalFollows", "viewerCount", "totalCoins",
        "likeProgress", "followProgress", "likeGoalHits", "followGoalHits",
        "topDonators", "topLikes"
    ];
    /// <summary>
    /// Baseline of the statistics last published; _isLive records the live flag it was taken under.
    /// </summary>
    private JsonObject? _publishedStatistics;
    private bool? _isLive;

    public void Request(
        Core.OverlaySyncKind kind, Func<string> provider, DateTimeOffset now)
    {
        lock (_gate)
        {
            // The snapshot is taken at request time, so each activity publishes the state at its
            // own event.
            if (kind == Core.OverlaySyncKind.Activity)
            {
                _activities.AddLast(new OverlayPublishItem(
                    provider(), Activity: true, now));
                RequestMetrics.Set("overlay:queued-events", _activities.Count);
            }
            else if (kind == Core.OverlaySyncKind.Statistics)
            {
                // Requests coalesce into one pending flush spaced at least five seconds after the
                // last: with a flush at t=0, a request at t=2 is due at t=5 and one at t=9 is due
                // at once; before any flush, the first is due five seconds out.
                _statisticsDue ??= _statisticsLastFlush is { } flushedAt ?
                    (flushedAt + StatisticsPeriod > now ?
                        flushedAt + StatisticsPeriod : now) :
                    now + StatisticsPeriod;
            }
            else
            {
                // Called only to refresh the statistics baseline when none exists or the live flag
                // changed; the string is discarded.
                Normalize(provider(), false);
                _configurationStarted ??= now;
                // Due 350 ms after the latest request but no later than 2 s after the first
                // unserved one, so requests every 200 ms still publish at t=2 s.
                _configurationDue = new[]
                {
                    now.AddMilliseconds(350),
                    _configurationStarted.Value.AddSeconds(2),
                }.Min();
            }
        }
    }

    public bool TryTake(
        Func<string> provider,
        DateTimeOffset now,
        out string source,
        out TimeSpan wait)
    {
        var result = TryTakeItem(provider, now, out var item, out wait);
        source = result ? item!.Source : string.Empty;
        return result;
    }

    /// <summary>
    /// Expired activities are dropped, then the oldest activity is returned, else a due statistics
    /// flush, else a due configuration refresh; otherwise wait is the time to the earliest pending
    /// deadline, or infinite when none is pending.
    /// </summary>
    public bool TryTakeItem(
        Func<string> provider,
        DateTimeOffset now,
        out OverlayPublishItem? item,
        out TimeSpan wait)
    {
        lock (_gate)
        {
            item = null;
            wait = Timeout.InfiniteTimeSpan;
            while (_activities.First is { } first &&
                now - first.Value.QueuedAt > TimeSpan.FromSeconds(15))
            {
                _activities.RemoveFirst();
                RequestMetrics.Count("overlay:expired-visual-snapshot");
            }
            RequestMetrics.Set("overlay:queued-events", _activities.Count);
            if (_activities.Count > 0)
            {
                var activity = _activities.First!.Value;
                _activities.RemoveFirst();
                // Merge current sections now, but publish the statistics section
                // captured at the queued event instead of current statistics —
                // otherwise the snapshot's live data would always reflect a
                // later event.
                var source = CurrentConfiguration(
                    activity.Source, provider());
                RequestMetrics.Set("overlay:queued-events", _activities.Count);
                // A due statistics flush rides along with the activity instead of being published
                // separately.
                bool flushStatistics = _statisticsDue is { } statisticsDue &&
                    statisticsDue <= now;
                if (flushStatistics)
                {
                    // Overwrites the queued statistics with current ones and records the flush so
                    // the throttle restarts from now.
                    var queued = JsonNode.Parse(source)!.AsObject();
                    if (queued["live"] is JsonObject queuedStatistics &&
                        JsonNode.Parse(provider())?["live"] is JsonObject currentStatistics)
                    {
                        foreach (var name in Statistics)
                        {
                            if (currentStatistics.ContainsKey(name))
                            {
                                queuedStatistics[name] = currentStatistics[name]?.DeepClone();
                            }
                        }
                    }
                    source = queued.ToJsonString();
                    _statisticsDue = null;
                    _statisticsLastFlush = now;
                }
                // With flushStatistics true, Normalize adopts these statistics as the new
                // baseline; otherwise the baseline values replace them.
                item = activity with
                {
                    Source = Normalize(source, flushStatistics),
                };
                return true;
            }
            if (_statisticsDue is { } due && due <= now)
            {
                _statisticsDue = null;
                _statisticsLastFlush = now;
                item = new OverlayPublishItem(
                    Normalize(provider(), true), false, now);
                return true;
            }
            if (_configurationDue is { } configurationDue && configurationDue <= now)
            {
                // Clearing both timestamps makes the next request open a new two-second window.
                _configurationDue = _configurationStarted = null;
                item = new OverlayPublishItem(
                    Normalize(provider(), false), false, now);
                return true;
            }
            // Any deadline left here is in the future, since due ones returned above.
            var times = new DateTimeOffset?[] { _statisticsDue, _configurationDue }
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .ToArray();
            if (times.Length > 0)
            {
                wait = times.Min() - now;
            }
            return false;
        }
    }

    public void DiscardActivities()
    {
        lock (_gate)
        {
            _activities.Clear();
            RequestMetrics.Set("overlay:queued-events", 0);
        }
    }

    /// <summary>
    /// A failed activity returns to the front if still within fifteen seconds; configuration is
    /// made due now in every case, so a fresh snapshot follows even when the item is dropped.
    /// </summary>
    public void Retry(
        OverlayPublishItem item, Func<string> provider, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (item.Activity &&
                now - item.QueuedAt <= TimeSpan.FromSeconds(15))
            {
                _activities.AddFirst(item);
            }
            _configurationDue = now;
            RequestMetrics.Set("overlay:queued-events", _activities.Count);
        }
    }

    /// <summary>
    /// Also drops the statistics baseline, so the next normalized snapshot publishes its own
    /// statistics.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _activities.Clear();
            _statisticsDue = _statisticsLastFlush =
                _configurationDue = _configurationStarted = null;
            _publishedStatistics = null;
            _isLive = null;
        }
    }

    /// <summary>
    /// Keeps the activity snapshot but copies the listed sections and the gacha fields under live
    /// from the current snapshot; a name missing there keeps the activity's value. Both strings
    /// must parse as JSON objects.
    /// </summary>
    private static string CurrentConfiguration(string activity, string current)
    {
        var result = JsonNode.Parse(activity)!.AsObject();
        var from = JsonNode.Parse(current)!.AsObject();
        foreach (var name in new[]
        {
            "systemAssets", "branding", "activePresetId", "presets", "widgets",
            "chatCommands", "alertAssets",
        })
        {
            if (from.ContainsKey(name))
            {
                result[name] = from[name]?.DeepClone();
            }
        }
        if (result["live"] is JsonObject liveResult &&
            from["live"] is JsonObject liveCurrent)
        {
            foreach (var name in new[]
            {
                "gachaSpinId", "gachaEventId", "gachaStartedAtUtc",
                "gachaDurationMs", "gachaChoices", "gachaRevision",
                "isGachaRunning", "gachaQueueLength",
            })
            {
                if (liveCurrent.ContainsKey(name))
                {
                    liveResult[name] = liveCurrent[name]?.DeepClone();
                }
            }
        }
        return result.ToJsonString();
    }

    /// <summary>
    /// Holds published statistics steady between flushes: with a baseline totalLikes of 10 and a
    /// snapshot saying 14, the output says 10 until a flush, a missing baseline or an isLive change
    /// adopts the snapshot's values.
    /// </summary>
    private string Normalize(string source, bool flushStatistics)
    {
        // A snapshot parsing to JSON null becomes an empty object; a missing isLive below counts
        // as false.
        var result = JsonNode.Parse(source)?.AsObject() ?? new JsonObject();
        if (result["live"] is JsonObject live)
        {
            var isLive = live["isLive"]?.GetValue<bool>() ?? false;
            if (_publishedStatistics == null || flushStatistics || _isLive != isLive)
            {
                _publishedStatistics = new JsonObject();
                foreach (var name in Statistics)
                {
                    _publishedStatistics[name] = live[name]?.DeepClone();
                }
                _isLive = isLive;
            }
            else
            {
                // Only names present in the snapshot are replaced, so absent statistics are not
                // added back.
                foreach (var name in Statistics)
                {
                    if (live.ContainsKey(name))
                    {
                        live[name] = _publishedStatistics[name]?.DeepClone();
                    }
                }
            }
            // Revision is stripped in both casings.
            live.Remove("revision");
            live.Remove("Revision");
        }
        return result.ToJsonString();
    }
}
