// Stand-in for the TikTok LIVE client and service (the LIVE room connection, its events and the
// profile lookup), which cannot be had here. It plays a room from a script that a user or a test
// writes in the folder named by CYBERIA_TIKTOK_SCRIPTS (default: "TikTokScripts" beside the program):
//   <id>.jsonl     one JSON TikTokEvent a line, played in order and read as lines are added; a line
//                  whose Type is "room_dropped", "room_closed" or "live_ended" drops the connection,
//                  closes the room or ends the LIVE instead of being an event (a reconnect to a
//                  closed or ended room is answered with that close or end again);
//   profiles.json  {"<id>": {"Username": "...", "AvatarUrl": "..."}, ...} for ValidateProfileAsync.
// An id with no script is an offline room. A fresh connect plays the script from its start; a
// reconnect resumes after the last line played.
using System.Text;
using System.Text.Json;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

public sealed class TikTokLiveService : ITikTokLiveService
{
    public const string ScriptFolderVariable = "CYBERIA_TIKTOK_SCRIPTS";
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public event EventHandler<ServiceStatus>? StatusChanged;
    public event EventHandler<TikTokEvent>? EventReceived;
    public event EventHandler<TikTokProfile>? ProfileReceived;
    public bool IsConnected => _connected;

    readonly string _folder;
    readonly SemaphoreSlim _gate = new(1, 1);
    CancellationTokenSource? _room;
    Task _player = Task.CompletedTask;
    string _id = "";
    long _offset;
    ServiceStatus? _finished;
    volatile bool _connected;

    public TikTokLiveService(string applicationDirectory)
    {
        var folder = Environment.GetEnvironmentVariable(ScriptFolderVariable);
        _folder = string.IsNullOrWhiteSpace(folder) ? Path.Combine(applicationDirectory, "TikTokScripts") : folder;
    }

    public Task ConnectAsync(string tikTokId, CancellationToken cancellationToken = default) =>
        OpenAsync(tikTokId, false, cancellationToken);

    public Task ReconnectAsync(string tikTokId, CancellationToken cancellationToken = default) =>
        OpenAsync(tikTokId, true, cancellationToken);

    async Task OpenAsync(string tikTokId, bool reconnect, CancellationToken cancellationToken)
    {
        var id = NormalizeId(tikTokId);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await StopAsync();
            Raise(new ServiceStatus { State = "Connecting", Message = $"Connecting to @{id}...", IsReconnect = reconnect });
            var script = Path.Combine(_folder, id + ".jsonl");
            if (id.Length == 0 || !File.Exists(script))
            {
                var message = $"@{id} is not LIVE right now.";
                Raise(new ServiceStatus { State = "Disconnected", Message = message, IsReconnect = reconnect, DisconnectReason = TikTokDisconnectReason.RoomOffline });
                throw new InvalidOperationException(message);
            }
            if (!reconnect || id != _id) { _offset = 0; _finished = null; }
            _id = id;
            if (_finished is not null)
            {
                Raise(new ServiceStatus { State = _finished.State, Message = _finished.Message, IsReconnect = true, DisconnectReason = _finished.DisconnectReason });
                return;
            }
            var room = new CancellationTokenSource();
            _room = room;
            _connected = true;
            Raise(new ServiceStatus { State = "Connected", Message = $"Connected to @{id}'s LIVE.", IsConnected = true, IsReconnect = reconnect });
            ProfileReceived?.Invoke(this, await ValidateProfileAsync(id, cancellationToken) ?? new TikTokProfile { Username = id });
            _player = Task.Run(() => PlayAsync(script, room.Token));
        }
        finally { _gate.Release(); }
    }

    public async Task<TikTokProfile?> ValidateProfileAsync(string tikTokId, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(_folder, "profiles.json");
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        var profiles = await JsonSerializer.DeserializeAsync<Dictionary<string, TikTokProfile>>(stream, Json, cancellationToken);
        var id = NormalizeId(tikTokId);
        return profiles?.FirstOrDefault(pair => NormalizeId(pair.Key).Equals(id, StringComparison.OrdinalIgnoreCase)).Value;
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var wasOpen = _room is not null;
            await StopAsync();
            if (wasOpen)
                Raise(new ServiceStatus { State = "Disconnected", Message = "Disconnected from TikTok LIVE.", DisconnectReason = TikTokDisconnectReason.UserRequested });
        }
        finally { _gate.Release(); }
    }

    async Task StopAsync()
    {
        _connected = false;
        _room?.Cancel();
        try { await _player; } catch (OperationCanceledException) { }
        _room?.Dispose();
        _room = null;
    }

    async Task PlayAsync(string script, CancellationToken token)
    {
        var lineNumber = 0;
        while (!token.IsCancellationRequested)
        {
            byte[] added;
            using (var stream = new FileStream(script, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A script rewritten shorter than what was played is played again from its start.
                if (stream.Length < _offset) { _offset = 0; lineNumber = 0; }
                stream.Position = _offset;
                added = new byte[stream.Length - _offset];
                await stream.ReadExactlyAsync(added, token);
            }
            var start = 0;
            // Only whole lines are played; a line still being written waits for its newline.
            for (var end = Array.IndexOf(added, (byte)'\n'); end >= 0; end = Array.IndexOf(added, (byte)'\n', start))
            {
                var line = Encoding.UTF8.GetString(added, start, end - start).Trim();
                _offset += end + 1 - start;
                start = end + 1;
                lineNumber++;
                if (line.Length > 0 && !Play(line, lineNumber)) return;
                if (token.IsCancellationRequested) return;
            }
            await Task.Delay(100, token);
        }
    }

    // Returns false when the line ends the connection.
    bool Play(string line, int lineNumber)
    {
        TikTokEvent? liveEvent;
        try { liveEvent = JsonSerializer.Deserialize<TikTokEvent>(line, Json); }
        catch (JsonException error)
        {
            Raise(new ServiceStatus { State = "Warning", Message = $"Room script line {lineNumber} is not a TikTok event: {error.Message}", IsConnected = true });
            return true;
        }
        if (liveEvent is null) return true;
        var end = liveEvent.Type switch
        {
            "room_dropped" => new ServiceStatus { State = "Disconnected", Message = "The LIVE connection dropped." },
            "room_closed" => new ServiceStatus { State = "Disconnected", Message = "The LIVE room was closed.", DisconnectReason = TikTokDisconnectReason.RoomClosed },
            "live_ended" => new ServiceStatus { State = "Ended", Message = "The LIVE has ended.", DisconnectReason = TikTokDisconnectReason.HostEnded },
            _ => null
        };
        if (end is null)
        {
            EventReceived?.Invoke(this, liveEvent);
            return true;
        }
        _connected = false;
        if (end.DisconnectReason != TikTokDisconnectReason.None) _finished = end;
        Raise(end);
        return false;
    }

    void Raise(ServiceStatus status) => StatusChanged?.Invoke(this, status);

    static string NormalizeId(string? tikTokId) => (tikTokId ?? "").Trim().TrimStart('@');

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try { await StopAsync(); }
        finally { _gate.Release(); }
    }
}
