/*
 * Relays TikTok live events into Minecraft chat as tellraw commands. Event and status handlers run
 * under one lock, normalize event types, track who followed in the current session and build a
 * command from the configured template. Commands go into a bounded queue tagged with a session
 * generation, and one background worker sends them to the server. It drops any command from an
 * earlier generation, or one that arrives while the feature is disabled or the server is stopped.
 * Disposal unhooks the handlers, then stops the worker.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

public sealed class MinecraftChatService : IAsyncDisposable
{
    private readonly ITikTokLiveService _tikTok;
    private readonly IMinecraftServerService _minecraft;
    private readonly Func<ApplicationSettings> _settings;
    private readonly Task _worker;
    /// <summary>
    /// With DropWrite, once 64 commands are waiting, each new one is discarded instead of blocking
    /// the TikTok event thread.
    /// </summary>
    private readonly Channel<(string Command, int Generation)> _queue = Channel.CreateBounded<(string, int)>(new BoundedChannelOptions(capacity: 64) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Case-insensitive set of user ids seen following in the current session; it is cleared
    /// whenever the generation changes.
    /// </summary>
    private readonly HashSet<string> _followers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private bool _hadConnection;
    private bool _reconnectAnnounced;
    /// <summary>
    /// Increased on each new room and on room end; the worker compares queued tags against it to
    /// discard stale commands.
    /// </summary>
    private int _generation;

    public event EventHandler<string>? Activity;

    public MinecraftChatService(ITikTokLiveService tikTok, IMinecraftServerService minecraft, Func<ApplicationSettings> settings)
    {
        _tikTok = tikTok; _minecraft = minecraft; _settings = settings;
        tikTok.EventReceived += OnEvent;
        tikTok.StatusChanged += OnStatus;
        _worker = Task.Run(WorkAsync);
    }

    private void OnEvent(object? sender, TikTokEvent e)
    {
        // Compare only letters/digits so separators and casing never matter.
        string raw = new(e.Type.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        // All subscription-like spellings collapse to "subscribe", so one settings row covers
        // them.
        string type = raw is "superfan" or "superfanjoin" or "subscription" or "subscribe" or "subscriptionrenewal" or "subrenewal" or "resubscribe" or "renewal" ? "subscribe" : raw;
        if (type is not ("gift" or "follow" or "share" or "subscribe")) return;
        // Queue only the "end" event of a repeated gift instead of one Minecraft message per count tick.
        if (type == "gift" && !e.GiftRepeatEnd) return;
        lock (_gate)
        {
            // Falls back to Username when the event carries no UserId.
            string id = string.IsNullOrEmpty(e.UserId) ? e.Username : e.UserId;
            if (type == "follow") _followers.Add(id);
            // A follow event is recorded before queuing, so its own message already uses the
            // follower colour.
            Queue(type, e, e.FollowRole > 0 || _followers.Contains(id));
        }
    }
    private void OnStatus(object? sender, ServiceStatus status)
    {
        lock (_gate)
        {
            if (status.State == "Connected")
            {
                if (!status.IsReconnect) { _generation++; _followers.Clear(); } // Clear only on an explicit new room/start.
                _hadConnection = true; _reconnectAnnounced = false;
            }
            else if (status.State == "Ended")
            {
                _hadConnection = false; _generation++; _followers.Clear(); // The room ended normally; a later Start is new.
            }
            else if (status.State == "Connecting" && _hadConnection && !_reconnectAnnounced)
            {
                // Queues at most one reconnect message per dropped connection; the flag resets on
                // the next Connected.
                _reconnectAnnounced = true; Queue("reconnect", new TikTokEvent(), false);
            }
        }
    }
    private void Queue(string type, TikTokEvent e, bool follower)
    {
        var app = _settings();
        var s = app.MinecraftChat;
        if (!s.Enabled || !_minecraft.IsRunning) return;
        var row = s.Events.FirstOrDefault(x => x.Type == type && x.Enabled);
        if (row is null || string.IsNullOrWhiteSpace(row.Template)) return;
        string? command = BuildCommand(s, row, e, app.MinecraftPlayerName, follower);
        // TryWrite returns false and the command is lost when the queue is full or completed.
        if (command is not null) _queue.Writer.TryWrite((command, _generation));
    }

    public static string? BuildCommand(MinecraftChatSettings settings, MinecraftChatEvent row, TikTokEvent e, string player, bool follower = false)
    {
        string target = settings.ForAllPlayers ? "@a" : player;
        // A player name outside 1–16 letters, digits or underscores yields no command, so it is
        // never spliced into the command text.
        if (!settings.ForAllPlayers && !Regex.IsMatch(target, @"\A[A-Za-z0-9_]{1,16}\z")) return null;

        // Friend role 2 wins over follower; role 1 or a follow seen this session gives the
        // follower colour; everyone else gets the default.
        string nameColor = MinecraftChatColors.Normalize(e.FollowRole == 2 ? settings.FriendColor : follower || e.FollowRole == 1 ? settings.FollowerColor : settings.AnyoneColor);
        string messageColor = MinecraftChatColors.Normalize(settings.MessageColor);

        var parts = new List<object>();
        const string Prefix = "[H2STREAM]: ";
        for (int prefixIndex = 0; prefixIndex < Prefix.Length; prefixIndex++)
        {
            // Blend from #53d8fb to #6b7dff across the visible label, one glyph per
            // element so Minecraft renders both the text and its gradient consistently.
            double fraction = prefixIndex / (double)(Prefix.Length - 1);
            // The label has 12 characters, so the fraction steps by 1/11; at index 5 the rounding
            // gives #5EAFFD.
            string gradientColor = $"#{(int)Math.Round(0x53 + ((0x6b - 0x53) * fraction)):X2}{(int)Math.Round(0xd8 + ((0x7d - 0xd8) * fraction)):X2}{(int)Math.Round(0xfb + ((0xff - 0xfb) * fraction)):X2}";
            parts.Add(new { text = Prefix[prefixIndex].ToString(), color = gradientColor });
        }
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase)
        {
            ["nickname"] = string.IsNullOrWhiteSpace(e.Nickname) ? e.Username : e.Nickname,
            ["username"] = e.Username,
            ["giftname"] = e.GiftName,
            ["repeatcount"] = Math.Max(1, e.GiftCount).ToString(CultureInfo.InvariantCulture),
            ["count"] = Math.Max(1, e.GiftCount).ToString(CultureInfo.InvariantCulture),
            ["coins"] = e.Diamonds.ToString(CultureInfo.InvariantCulture),
            ["comment"] = e.Comment
        };
        // Only the first 512 characters of the template are used.
        string template = row.Template[..Math.Min(512, row.Template.Length)];
        int index = 0;
        // Placeholders are letters-only names in braces; an unknown one, such as {foo}, is emitted
        // literally as "{foo}".
        foreach (Match m in Regex.Matches(template, @"\{([a-zA-Z]+)\}"))
        {
            if (m.Index > index) parts.Add(new { text = Clean(template[index..m.Index]), color = messageColor });
            string name = m.Groups[1].Value;
            // TikTok nicknames are display text, not Minecraft selectors or command syntax.
            parts.Add(new { text = Clean(values.GetValueOrDefault(name, m.Value)), color = name.Equals("nickname", StringComparison.OrdinalIgnoreCase) || name.Equals("username", StringComparison.OrdinalIgnoreCase) ? nameColor : messageColor });
            index = m.Index + m.Length;
        }
        if (index < template.Length) parts.Add(new { text = Clean(template[index..]), color = messageColor });

        // Produces e.g. tellraw @a {"text":"","extra":[...]}, with each part escaped by the JSON
        // serializer.
        return "tellraw " + target + " " + JsonSerializer.Serialize(new { text = "", extra = parts });
    }
    /// <summary>
    /// Replaces control characters and the Unicode line and paragraph separators with spaces, and
    /// keeps at most 512 characters.
    /// </summary>
    private static string Clean(string s) => new string(s.Take(512).Select(c => char.IsControl(c) || c is '\u2028' or '\u2029' ? ' ' : c).ToArray());

    private async Task WorkAsync()
    {
        try
        {
            await foreach (var item in _queue.Reader.ReadAllAsync(_stop.Token))
            {
                var (command, generation) = item;
                // Rechecked at send time, because settings, server state or the session may have
                // changed while the command waited.
                if (generation != Volatile.Read(ref _generation) || !_settings().MinecraftChat.Enabled || !_minecraft.IsRunning) continue;
                // Cancellation during shutdown ends the loop; any other send failure is reported
                // through Activity, and the loop moves on to the next command.
                try { await _minecraft.SendCommandAsync(command, _stop.Token); }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
                catch (Exception ex) { Activity?.Invoke(this, "Minecraft chat: " + ex.Message); }
            }
        }
        catch (OperationCanceledException) { }
    }
    public async ValueTask DisposeAsync()
    {
        // Handlers are removed first so no new commands arrive; the token source is disposed only
        // after the worker, which uses it, has finished.
        _tikTok.EventReceived -= OnEvent; _tikTok.StatusChanged -= OnStatus;
        _queue.Writer.TryComplete(); _stop.Cancel(); await _worker; _stop.Dispose();
    }
}
