/*
 * Runs a loopback-only WebSocket server for browser overlay pages served from Origin,
 * authenticated by a 64-hex-character pairing token. A request to /alerts gets published alert
 * events, with local media streamed after a JSON header. A request to /widgets gets the latest
 * widget state JSON. TryStart binds the listener and starts the accept loop. Publish and
 * PublishWidgetState fan out to per-connection bounded channels, and each connection's serve task
 * drains its own channel. All per-connection maps share an id taken from _nextClient. DisposeAsync
 * cancels _stop, stops the listener, closes every client and waits for all serve tasks.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

public sealed class LocalAlertSocket : IAsyncDisposable
{
    public const int Port = 18766;
    public const string Protocol = "h2-alert-v1";
    public const string WidgetProtocol = "h2-widget-v1";
    /// <summary>The hosted overlay page's origin: CYBERIA_OVERLAY_ORIGIN (e.g. the stand-in page's
    /// http://127.0.0.1:18700), else the placeholder host.</summary>
    public static readonly string Origin = Environment.GetEnvironmentVariable("CYBERIA_OVERLAY_ORIGIN")
        is { Length: > 0 } origin ? origin : "https://overlay.alertpanel.example";

    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<long, Channel<OverlayPublishedEvent>> _viewers = new();
    private readonly ConcurrentDictionary<long, Channel<byte[]>> _widgets = new();
    private readonly ConcurrentDictionary<long, TcpClient> _clients = new();
    private readonly ConcurrentDictionary<long, Task> _tasks = new();
    private readonly object _startLock = new();
    private readonly object _widgetLock = new();
    private readonly int _requestedPort;
    private readonly Func<string, string?> _resolveMedia;
    private readonly string _token;
    private TcpListener? _listener;
    private Task? _accept;
    private long _nextClient;
    private int _port;
    /// <summary>
    /// Latest widget state, replayed to each widget connection when it registers.
    /// </summary>
    private byte[]? _widgetState;

    public LocalAlertSocket(ApplicationSettings settings, Func<string, string?> resolveMedia,
        int port = Port)
    {
        _requestedPort = port;
        _port = port;
        _resolveMedia = resolveMedia;
        // A missing or malformed key is replaced by 32 random bytes as 64 lowercase hex characters
        // and written back into settings, so later reads of the settings see the same key.
        if (settings.LocalAlertPairingKey is not { Length: 64 }
            || !settings.LocalAlertPairingKey.All(Uri.IsHexDigit))
            settings.LocalAlertPairingKey = Convert.ToHexString(
                    RandomNumberGenerator.GetBytes(32))
                .ToLowerInvariant();
        _token = settings.LocalAlertPairingKey;
    }
    /// <summary>
    /// Port and token travel in the URL fragment, which browsers do not send in HTTP requests.
    /// </summary>
    public string BrowserUrl =>
        $"{Origin}/local-alerts#port={_port}&token={_token}";

    /// <summary>Returns the local URI for the given widget kind.</summary>
    public Uri GetWidgetUri(string widget, bool preview = false)
    {
        if (widget == "alerts" && !preview) return new Uri(BrowserUrl);
        return new Uri(
            $"{Origin}/local/{Uri.EscapeDataString(widget)}{(preview ? "?preview=1" : "")}#port={_port}&token={_token}");
    }

    public void PublishWidgetState(string state)
    {
        var bytes = Encoding.UTF8.GetBytes(state);
        // Shares _widgetLock with registration in ServeWidgetsAsync, so a connection that
        // registers concurrently gets this state either from _widgetState or from TryWrite and
        // does not miss it.
        lock (_widgetLock)
        {
            _widgetState = bytes;
            foreach (var viewer in _widgets.Values)
                viewer.Writer.TryWrite(bytes);
        }
    }

    public bool TryStart()
    {
        lock (_startLock)
        {
            // Once disposed, the server never restarts; a second call after a successful start
            // simply reports success.
            if (_stop.IsCancellationRequested) return false;
            if (_listener is not null) return true;
            var listener = new TcpListener(IPAddress.Loopback, _requestedPort)
                { ExclusiveAddressUse = true };
            // Binding fails, for example when the port is taken, and the caller gets false instead
            // of an exception.
            try { listener.Start(8); }
            catch (SocketException) { listener.Stop(); return false; }
            _listener = listener;
            // When port 0 is requested the OS picks one, and the actual port is used from then on
            // by the URLs and by the Host header check.
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _accept = AcceptAsync(listener);
            return true;
        }
    }
    public void Publish(OverlayPublishedEvent item)
    {
        // Events without an enabled alert or without media are not sent; TryWrite never blocks,
        // because full viewer channels drop their oldest event.
        if (!item.AlertEnabled || string.IsNullOrEmpty(item.AlertMedia)) return;
        foreach (var viewer in _viewers.Values) viewer.Writer.TryWrite(item);
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception exception) when (exception is OperationCanceledException
                or SocketException or ObjectDisposedException) { break; }
            // At most 40 connections are served at once, and any extra connection is closed
            // immediately.
            if (_clients.Count >= 40) { client.Dispose(); continue; }
            long id = Interlocked.Increment(ref _nextClient);
            _clients[id] = client;
            var task = ServeAsync(id, client);
            _tasks[id] = task;
            // Removes each finished task from _tasks, so DisposeAsync only awaits sessions still
            // running.
            _ = RemoveCompletedAsync(id, task);
        }
    }

    private async Task RemoveCompletedAsync(long id, Task task)
    {
        try { await task; }
        finally { _tasks.TryRemove(id, out _); }
    }

    private async Task ServeAsync(long id, TcpClient client)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                using var stream = client.GetStream();
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // The upgrade must complete within 4 seconds, and also stops when the server
                // stops.
                handshake.CancelAfter(TimeSpan.FromSeconds(4));

                var upgrade = await ReadUpgradeAsync(stream, handshake.Token);
                // Every rejected upgrade gets the same bare 403 and the connection closes.
                if (upgrade is null)
                {
                    await stream.WriteAsync(
                        "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8
                        .ToArray(), handshake.Token);
                    return;
                }

                var (key, protocol) = upgrade.Value;
                // Standard WebSocket accept value: SHA-1 of the client key plus the fixed protocol
                // GUID, base64-encoded.
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(
                    key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var response = "HTTP/1.1 101 Switching Protocols\r\n"
                    + "Upgrade: websocket\r\nConnection: Upgrade\r\n"
                    + $"Sec-WebSocket-Accept: {accept}\r\n"
                    + $"Sec-WebSocket-Protocol: {protocol}\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(response),
                    handshake.Token);

                using var socket = WebSocket.CreateFromStream(stream, true, protocol,
                    TimeSpan.FromSeconds(15));
                using var session =
                    CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                if (protocol == WidgetProtocol)
                {
                    await ServeWidgetsAsync(id, socket, session);
                    return;
                }

                // Up to 16 pending alerts per viewer; a slow viewer loses the oldest first.
                var channel = Channel.CreateBounded<OverlayPublishedEvent>(new BoundedChannelOptions(16)
                {
                    SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest
                });
                _viewers[id] = channel;
                try
                {
                    var send = SendAsync(socket, channel.Reader, session.Token);
                    var read = ReadAsync(socket, session.Token);
                    // Whichever side ends first ends the session; cancelling and aborting unblock
                    // the other side before both are awaited, and their exceptions fall to the
                    // catch below.
                    await Task.WhenAny(send, read);
                    session.Cancel();
                    socket.Abort();
                    await Task.WhenAll(send, read);
                }
                finally
                {
                    // Removing the viewer before completing its channel stops Publish from writing
                    // to a dead session.
                    _viewers.TryRemove(id, out _);
                    channel.Writer.TryComplete();
                }
            }
            catch (Exception exception) when (exception is IOException
                or SocketException or WebSocketException or OperationCanceledException
                or ObjectDisposedException) { }
            finally { _clients.TryRemove(id, out _); }
        }
    }

    private async Task ServeWidgetsAsync(long id, WebSocket socket,
        CancellationTokenSource session)
    {
        // Capacity 1 with DropOldest means a widget session only ever has the newest state
        // pending.
        var channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1)
        {
            SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest
        });
        lock (_widgetLock)
        {
            _widgets[id] = channel;
            if (_widgetState is not null) channel.Writer.TryWrite(_widgetState);
        }
        try
        {
            var send = SendWidgetStatesAsync(socket, channel.Reader, session.Token);
            var read = ReadAsync(socket, session.Token);
            await Task.WhenAny(send, read);
            session.Cancel();
            socket.Abort();
            await Task.WhenAll(send, read);
        }
        finally
        {
            _widgets.TryRemove(id, out _);
            channel.Writer.TryComplete();
        }
    }

    private static async Task SendWidgetStatesAsync(WebSocket socket,
        ChannelReader<byte[]> reader, CancellationToken token)
    {
        await foreach (var state in reader.ReadAllAsync(token))
        {
            // The state is inserted as raw bytes across three frames of one text message, so the
            // whole message is valid JSON only if the state string is.
            var envelope = Encoding.UTF8.GetBytes(
                $"{{\"sentAt\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},\"state\":");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each state message must finish sending within 6 seconds.
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            await socket.SendAsync(envelope, WebSocketMessageType.Text, false,
                timeout.Token);
            await socket.SendAsync(state, WebSocketMessageType.Text, false, timeout.Token);
            await socket.SendAsync("}"u8.ToArray(), WebSocketMessageType.Text, true,
                timeout.Token);
        }
    }

    private async Task<(string Key, string Protocol)?> ReadUpgradeAsync(
        NetworkStream stream, CancellationToken token)
    {
        // Reads one byte at a time so nothing past the blank line is consumed, which leaves any
        // following WebSocket frames in the stream; length is the number of bytes read, so a
        // 200-byte header stops at length 200.
        var buffer = new byte[8192];
        int length = 1;
        while (length <= buffer.Length)
        {
            if (await stream.ReadAsync(buffer.AsMemory(length - 1, 1), token) == 0)
                return null;
            if (length >= 4 && buffer.AsSpan(length - 4, 4).SequenceEqual("\r\n\r\n"u8))
                break;
            length++;
        }
        // A header without a terminator within 8192 bytes is rejected.
        if (length > buffer.Length) return null;

        // The final CRLFCRLF is dropped before splitting, so lines[0] is the request line and the
        // rest are headers.
        var lines = Encoding.ASCII.GetString(buffer, 0, length - 4).Split("\r\n");
        if (lines[0] != $"GET /alerts HTTP/1.1"
            && lines[0] != $"GET /widgets HTTP/1.1") return null;
        var protocol = lines[0] != $"GET /widgets HTTP/1.1"
            ? Protocol : WidgetProtocol;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            int separator = line.IndexOf(':');
            // A line without a name, or a name repeated in any letter case, rejects the whole
            // request.
            if (separator <= 0 || !headers.TryAdd(line[..separator],
                line[(separator + 1)..].Trim())) return null;
        }
        if (headers.GetValueOrDefault("Host") != $"127.0.0.1:{_port}"
            || headers.GetValueOrDefault("Origin") != Origin
            || !string.Equals(headers.GetValueOrDefault("Upgrade"), "websocket",
                StringComparison.OrdinalIgnoreCase)
            || !headers.GetValueOrDefault("Connection", "")
                .Split(',').Any(value =>
                    value.Trim().Equals("Upgrade", StringComparison.OrdinalIgnoreCase))
            || headers.GetValueOrDefault("Sec-WebSocket-Version") != "13") return null;
        // The subprotocol list must be exactly the path's protocol followed by the token, e.g.
        // "h2-alert-v1, " plus 64 characters, and the token is compared in fixed time.
        var protocols = headers.GetValueOrDefault("Sec-WebSocket-Protocol", "")
            .Split(',', StringSplitOptions.TrimEntries);
        if (protocols.Length != 2 || protocols[0] != protocol || protocols[1].Length != 64
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(protocols[1]),
                Encoding.ASCII.GetBytes(_token))) return null;

        var key = headers.GetValueOrDefault("Sec-WebSocket-Key", "");
        // A 24-byte buffer fits any valid key; longer input fails to decode, and only keys that
        // decode to exactly 16 bytes are accepted.
        var keyBytes = new byte[24];
        return Convert.TryFromBase64String(key, keyBytes, out int bytes) && bytes == 16
            ? (key, protocol) : null;
    }

    private async Task SendAsync(WebSocket socket, ChannelReader<OverlayPublishedEvent> reader,
        CancellationToken token)
    {
        // The "ready" message is sent first, before any alert.
        await socket.SendAsync("{\"type\":\"ready\"}"u8.ToArray(), WebSocketMessageType.Text,
            true, token);
        var response = new byte[64 * 1024];
        await foreach (var item in reader.ReadAllAsync(token))
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Alerts older than 15 seconds by CreatedAt are skipped, such as those stuck in the
            // queue behind a long media transfer.
            if (now - item.CreatedAt > 15000) continue;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // One 6-second limit covers the header and every chunk of this alert.
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            string? path = _resolveMedia(item.AlertMedia!);
            // With no local path, only public image URLs are sent, as a header with empty mime and
            // 0 bytes, and the URL is left in the item.
            if (path is null)
            {
                if (!MediaSecurityPolicy.IsPublicImageUrl(item.AlertMedia!)) continue;
                await SendHeaderAsync(socket, item, "", 0, now, timeout.Token);
                continue;
            }

            string mime = OverlayServerService.ContentType(path);
            if (!mime.StartsWith("image/", StringComparison.Ordinal)
                && !mime.StartsWith("video/", StringComparison.Ordinal)) continue;
            FileStream stream;
            try { stream = File.OpenRead(path); }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException) { continue; }
            await using var _ = stream;
            long remaining = stream.Length;
            // Empty files and files of 20 MiB or more are skipped.
            if (remaining <= 0 || remaining >= 20 * 1024 * 1024) continue;
            // The header clears AlertMedia so the local path is not sent, and it announces the
            // mime type and size; the bytes follow as one binary message in chunks of at most 64
            // KiB, e.g. 150 KiB goes as 64, 64 and 22.
            await SendHeaderAsync(socket, item with { AlertMedia = "" }, mime, remaining,
                now, timeout.Token);
            while (remaining > 0)
            {
                int read = await stream.ReadAsync(response.AsMemory(0,
                    (int)Math.Min(response.Length, remaining)), timeout.Token);
                // A file that shrinks after its size was read ends the session;
                // EndOfStreamException is an IOException, which ServeAsync catches.
                if (read == 0) throw new EndOfStreamException();
                remaining -= read;
                await socket.SendAsync(response.AsMemory(0, read),
                    WebSocketMessageType.Binary, remaining == 0, timeout.Token);
            }
        }
    }

    private static async Task SendHeaderAsync(WebSocket socket, OverlayPublishedEvent item,
        string mime, long bytes, long sentAt, CancellationToken token)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new { type = "alert", item, mime,
            bytes, sentAt });
        await socket.SendAsync(json, WebSocketMessageType.Text, true, token);
    }

    private static async Task ReadAsync(WebSocket socket, CancellationToken token)
    {
        // Reading continues only while each message is a single-frame text "ping"; any other
        // message, including a close, ends the session.
        var buffer = new byte[16];
        while (!token.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(), token);
            if (result.MessageType != WebSocketMessageType.Text || !result.EndOfMessage
                || !buffer.AsSpan(0, result.Count).SequenceEqual("ping"u8)) return;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling and stopping under _startLock keeps TryStart from binding a new listener
        // concurrently.
        lock (_startLock)
        {
            _stop.Cancel();
            _listener?.Stop();
        }
        // Waiting for the accept loop first ensures no new clients are added while existing ones
        // are closed.
        if (_accept is not null) await _accept;
        // Disposing clients breaks pending reads and writes so that the serve tasks can finish.
        foreach (var client in _clients.Values) client.Dispose();
        await Task.WhenAll(_tasks.Values);
        _stop.Dispose();
    }
}
