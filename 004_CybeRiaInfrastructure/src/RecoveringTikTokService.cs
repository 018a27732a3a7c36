/*
 * Wraps another live-stream service and forwards its events, profiles and statuses, adding
 * automatic reconnection. When an established connection drops while the connection is still
 * wanted and auto reconnect is enabled, Observe starts one background RecoverAsync loop. That loop
 * calls ReconnectAsync on the inner service up to five times within a time window, and Observe
 * completes each attempt by feeding it the next Connected, Disconnected or Ended status. The
 * flags, the recovery token source and the pending attempt are shared across threads under _sync.
 * ConnectAsync, DisconnectAsync, AutoReconnectChanged and DisposeAsync cancel any running loop.
 */
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

public sealed class RecoveringTikTokService : ITikTokLiveService, IAsyncDisposable
{
    public event EventHandler<ServiceStatus>? StatusChanged;
    public event EventHandler<TikTokEvent>? EventReceived;
    public event EventHandler<TikTokProfile>? ProfileReceived;
    public bool IsConnected => _inner.IsConnected;

    readonly object _sync = new();
    readonly ITikTokLiveService _inner;
    readonly Func<bool> _enabled;
    readonly TimeSpan _attemptTimeout;
    readonly TimeSpan _retryDelay;
    readonly TimeSpan _window;
    string _username = "";
    bool _wanted;
    bool _disposed;
    bool _hadConnection;
    bool _manualDisconnect;
    CancellationTokenSource? _recovery;
    TaskCompletionSource<ServiceStatus>? _attempt;
    Task? _recoveryTask;

    public RecoveringTikTokService(ITikTokLiveService inner, Func<bool> enabled, TimeSpan? attemptTimeout = null, TimeSpan? retryDelay = null, TimeSpan? window = null)
    {
        _inner = inner;
        _enabled = enabled;
        _attemptTimeout = attemptTimeout ?? TimeSpan.FromSeconds(5);
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(1);
        _window = window ?? TimeSpan.FromSeconds(30);
        inner.StatusChanged += Observe;
        inner.EventReceived += ForwardEvent;
        inner.ProfileReceived += ForwardProfile;
    }

    public Task ConnectAsync(string id, CancellationToken token = default)
    {
        // Cancels any running recovery and clears _hadConnection, so a new session must report
        // Connected before a later drop can start recovery.
        lock (_sync) { _recovery?.Cancel(); _wanted = true; _hadConnection = false; _manualDisconnect = false; _username = id; }
        return _inner.ConnectAsync(id, token);
    }
    // Profile validation is an independent transaction, not part of recovery.
    public Task<TikTokProfile?> ValidateProfileAsync(string id, CancellationToken token = default) => _inner.ValidateProfileAsync(id, token);
    public Task DisconnectAsync(CancellationToken token = default)
    {
        // _wanted is cleared before the inner disconnect, so the Disconnected status it causes
        // cannot start recovery. _manualDisconnect makes a late Connected be torn down again.
        lock (_sync) { _wanted = false; _hadConnection = false; _manualDisconnect = true; _recovery?.Cancel(); }
        return _inner.DisconnectAsync(token);
    }

    public void AutoReconnectChanged()
    {
        lock (_sync)
        {
            // Acts only when auto reconnect has just been turned off while a recovery loop is
            // running; it cancels the loop and abandons any dial in progress.
            if (_enabled() || _recovery is null)
                return;
            _recovery.Cancel();
        }
        _ = StopPendingConnectionAsync();
    }

    async Task StopPendingConnectionAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            // The 500 ms bound applies both to the token and to WaitAsync, so this returns even if
            // the inner call ignores its token.
            await _inner.DisconnectAsync(timeout.Token).WaitAsync(timeout.Token);
        }
        catch
        {
            // A manual/reconnect handoff may have completed already.
        }
    }

    void ForwardEvent(object? sender, TikTokEvent packet) => EventReceived?.Invoke(this, packet);
    void ForwardProfile(object? sender, TikTokProfile profile) => ProfileReceived?.Invoke(this, profile);

    void Observe(object? sender, ServiceStatus status)
    {
        CancellationTokenSource? source;
        lock (_sync)
        {
            if (_disposed) return;
            // A Connected that arrives after a manual disconnect, such as an in-flight reconnect
            // landing, is disconnected again and never forwarded.
            if (status.State == "Connected" && _manualDisconnect)
            {
                _ = StopPendingConnectionAsync();
                return;
            }
            // If the service's own keepalive/initial transport wait times out,
            // reclassify that exact abrupt loss for reconnect without changing
            // explicit server disconnects, authentication, or End-Live.
            if (status.State == "Disconnected" && status.DisconnectReason == TikTokDisconnectReason.None
                && _wanted && _hadConnection && _enabled())
                status = new ServiceStatus
                {
                    State = status.State,
                    Message = status.Message,
                    IsConnected = status.IsConnected,
                    IsReconnect = status.IsReconnect,
                    DisconnectReason = TikTokDisconnectReason.KeepaliveFailure,
                    RecoveryElapsedMilliseconds = status.RecoveryElapsedMilliseconds
                };
            if (status.State == "Connected") _hadConnection = true;
            // Hands the status to the attempt the recovery loop is awaiting. TrySetResult ignores
            // any status after the first.
            if (status.State is "Connected" or "Disconnected" or "Ended") _attempt?.TrySetResult(status);
            // "Ended" is the library's explicit End-Live signal. Since a
            // programmatic Disconnect clears _wanted first, Ended can never
            // be a manual-disconnect signal here and must not be suppressed.
            if (status.State == "Ended" || status.DisconnectReason is
                TikTokDisconnectReason.HostEnded or TikTokDisconnectReason.AccountGone)
            { _hadConnection = false; _recovery?.Cancel(); }
            else if (status.State == "Disconnected" && _wanted && _hadConnection && _enabled() && _recovery is null)
            {
                // The _recovery null check keeps to one loop at a time. The status's elapsed
                // recovery time shrinks that loop's window.
                _recovery = new(); source = _recovery; _recoveryTask = Task.Run(() => RecoverAsync(source, status.RecoveryElapsedMilliseconds));
            }
        }
        // Forwards the possibly reclassified status after the lock is released.
        StatusChanged?.Invoke(this, status);
    }

    async Task RecoverAsync(CancellationTokenSource source, int elapsedMilliseconds)
    {
        using var recoveryToken = CancellationTokenSource.CreateLinkedTokenSource(source.Token);
        // With the default 30000 ms window and 12000 ms already elapsed, the loop gets 18000 ms.
        // At 30000 ms or more elapsed, Math.Max leaves 1 ms, so the loop ends almost at once.
        recoveryToken.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(1, _window.TotalMilliseconds - elapsedMilliseconds)));
        var token = recoveryToken.Token;
        // The loop owns the source it was given and disposes it when it ends.
        using var _ = source;
        var attempt = 0;
        var connected = false;
        Exception? observed = null;
        try
        {
            // At most five dial attempts, each preceded by a _retryDelay pause.
            while (!token.IsCancellationRequested && attempt < 5)
            {
                token.ThrowIfCancellationRequested();
                if (!_enabled())
                    break;
                // Debounce bursts of transient library disconnect statuses.
                await Task.Delay(_retryDelay, token);
                // Continuations run asynchronously, so TrySetResult, called inside Observe's lock,
                // does not resume this loop inline on that thread.
                var finished = new TaskCompletionSource<ServiceStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
                // _attempt is published before dialing, so the status this dial produces is
                // captured.
                lock (_sync) { if (!_wanted || _disposed) break; _attempt = finished; }
                attempt++;
                try
                {
                    await _inner.ReconnectAsync(_username, token);
                    // No matching status within _attemptTimeout throws TimeoutException and moves
                    // on to the next attempt.
                    var status = await finished.Task.WaitAsync(_attemptTimeout, token);
                    if (status.State == "Connected") { connected = true; break; }   // success
                    // Only End-Live / explicit disconnect stops recovery early;
                    // every other abrupt loss keeps retrying.
                    if (status.State == "Ended" || status.DisconnectReason is
                        TikTokDisconnectReason.HostEnded or TikTokDisconnectReason.RoomClosed or
                        TikTokDisconnectReason.AccountGone)
                        break;
                }
                catch (TimeoutException) { }   // attempt timed out -> next
                catch (OperationCanceledException) { throw; }
                catch { }                      // unexpected dial error -> next
                finally
                {
                    // Clears only this attempt's source, never a newer one.
                    lock (_sync) if (ReferenceEquals(_attempt, finished)) _attempt = null;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { observed = ex; }

        // Clear before Disconnected so reconnect (or a fresh connect) is accepted.
        // Only retire the recovery we own: ConnectAsync/DisconnectAsync may have
        // already replaced it, and clearing the new generation would strand one.
        var restoreWindow = !connected && !source.IsCancellationRequested && _wanted && _enabled() && !_disposed;
        lock (_sync) if (ReferenceEquals(_recovery, source))
        {
            _recovery = null;
            if (restoreWindow)
                _hadConnection = false;
        }

        // Window expiry cancels only the linked token, not source. Running out of time or attempts
        // therefore reports failure, while cancellation by Connect, Disconnect,
        // AutoReconnectChanged or dispose stays silent.
        if (restoreWindow)
        {
            // Abandons any half-open dial before the final failure status is raised.
            await StopPendingConnectionAsync();
            lock (_sync) _hadConnection = false;
            StatusChanged?.Invoke(this, new ServiceStatus
            {
                State = "Disconnected",
                DisconnectReason = TikTokDisconnectReason.RecoveryFailed,
                Message = $"TikTok auto reconnect stopped after {attempt} attempts within 30 seconds."
            });
        }
        // Rethrows non-cancellation failures with their original stack, which faults the recovery
        // task that DisposeAsync awaits.
        if (observed is not null)
            ExceptionDispatchInfo.Capture(observed).Throw();
    }

    public async ValueTask DisposeAsync()
    {
        // Setting _disposed makes Observe ignore later statuses and makes the loop break at its
        // next lock check.
        lock (_sync) { _disposed = true; _wanted = false; _recovery?.Cancel(); }
        _inner.StatusChanged -= Observe;
        _inner.EventReceived -= ForwardEvent;
        _inner.ProfileReceived -= ForwardProfile;
        // Waits for the loop to finish before the inner service is disposed under it.
        if (_recoveryTask is not null)
            try { await _recoveryTask; } catch (OperationCanceledException) { }
        await _inner.DisposeAsync();
    }
}
