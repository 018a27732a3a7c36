using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using CybeRia.Core;

namespace CybeRia.Wpf.Services;

/// <summary>
/// Counts app time, LIVE time, connect attempts and feature use per day and sends them in batches
/// through the account server. The server answers each batch with the country its Cloudflare front
/// saw, so this service is also the default gift region detector.
/// </summary>
public sealed class AppAnalyticsService : IGiftRegionDetector, IAsyncDisposable
{
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(5);
    private const int MaximumFeatures = 200;
    private readonly object _sync = new();
    private readonly string _path;
    private readonly IAccountService _account;
    private readonly ITikTokLiveService _tikTok;
    private readonly Func<string> _language;
    private readonly string _source;
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly AnalyticsStore _store;
    private string _userId = string.Empty;
    private DateTime _appSince = DateTime.UtcNow;
    private DateTime? _liveSince;
    private Task<string?>? _country;
    private Task _loop = Task.CompletedTask;
    private bool _disposed;

    public AppAnalyticsService(string stateDirectory, IAccountService account, ITikTokLiveService tikTok, Func<string> language, string storePackage)
    {
        _path = Path.Combine(stateDirectory, "analytics.json");
        _account = account;
        _tikTok = tikTok;
        _language = language;
        _source = storePackage;
        _store = Load(_path);
        _tikTok.StatusChanged += OnTikTokStatus;
    }

    /// <summary>Starts the periodic send; calling it again does nothing.</summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_disposed || !_loop.IsCompleted) return;
            _loop = RunAsync(_shutdown.Token);
        }
    }

    /// <summary>
    /// Counts one use of a feature, e.g. "overlay:likes"; the count goes out with the next batch.
    /// </summary>
    public void Track(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var key = name.Trim();
        if (key.Length > 64) key = key[..64];
        lock (_sync)
        {
            var session = Current(DateTime.UtcNow);
            // A bounded map keeps a runaway caller from growing the batch without limit.
            if (!session.Features.ContainsKey(key) && session.Features.Count >= MaximumFeatures) return;
            session.Features[key] = session.Features.GetValueOrDefault(key) + 1;
            session.Revision++;
        }
    }

    /// <summary>
    /// Moves the running session to the signed-in account (or back to anonymous) and sends at once,
    /// so the server can bind this installation to the account. Failures are dropped: the data is
    /// kept and goes out with the next batch.
    /// </summary>
    public async Task LinkAccountAsync(CancellationToken cancellationToken)
    {
        var account = _account.Current;
        var userId = account.IsAuthenticated ? account.Id : string.Empty;
        lock (_sync)
        {
            if (_disposed || userId == _userId) return;
            // Time up to now belongs to the previous account.
            Accrue(DateTime.UtcNow);
            _userId = userId;
        }
        try { await SendAsync(cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// The first call sends the pending batch and reads the country from the answer; a found country
    /// is kept, so later calls (the start asks twice) cost nothing. Null when the server did not
    /// know or could not be reached; the next call then asks again.
    /// </summary>
    public Task<string?> DetectCloudflareCountryAsync(CancellationToken cancellationToken = default)
    {
        Task<string?> detection;
        lock (_sync)
        {
            if (_country is { IsCompletedSuccessfully: true, Result: null }) _country = null;
            detection = _country ??= DetectCountryCoreAsync(_shutdown.Token);
        }
        return detection.WaitAsync(cancellationToken);
    }

    /// <summary>The Windows home location, else the region of the current culture.</summary>
    public string? DetectWindowsCountry()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var buffer = new char[16];
                var length = GetUserDefaultGeoName(buffer, buffer.Length);
                // The length counts the terminating null; "001" (the world) and other numeric
                // codes are not countries.
                if (length > 1 && NormalizeCountry(new string(buffer, 0, length - 1)) is { } geo) return geo;
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { }
        try { return NormalizeCountry(RegionInfo.CurrentRegion.TwoLetterISORegionName); }
        catch (ArgumentException) { return null; }
    }

    private async Task<string?> DetectCountryCoreAsync(CancellationToken cancellationToken)
    {
        try { return NormalizeCountry((await SendAsync(cancellationToken))?.Country); }
        catch { return null; }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(FlushInterval);
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                try { await SendAsync(cancellationToken); }
                catch (Exception exception) when (exception is not OperationCanceledException) { }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Sends every stored session. An accepted batch drops the sessions of earlier runs and days
    /// that did not change meanwhile; the running session stays, because its totals keep growing
    /// and the server keeps the highest revision. A failed send keeps everything for the next try.
    /// </summary>
    private async Task<AnalyticsAck?> SendAsync(CancellationToken cancellationToken)
    {
        await _sendGate.WaitAsync(cancellationToken);
        try
        {
            AnalyticsBatch batch;
            Dictionary<AnalyticsSession, int> sent;
            lock (_sync)
            {
                Accrue(DateTime.UtcNow);
                batch = new AnalyticsBatch
                {
                    InstallationId = _store.InstallationId,
                    Secret = _store.Secret,
                    Source = _source,
                    Language = _language(),
                    // Copies, so counting can go on while the batch is on its way.
                    Sessions = _store.Sessions.Select(Copy).ToList(),
                };
                sent = _store.Sessions.ToDictionary<AnalyticsSession, AnalyticsSession, int>(session => session, session => session.Revision, ReferenceEqualityComparer.Instance);
            }
            var ack = await _account.CollectAnalyticsAsync(batch, cancellationToken);
            lock (_sync)
            {
                if (ack?.Accepted == true)
                {
                    if (!string.IsNullOrWhiteSpace(ack.Binding)) _store.Binding = ack.Binding;
                    var today = Day(DateTime.UtcNow);
                    _store.Sessions.RemoveAll(session => sent.TryGetValue(session, out var revision) && revision == session.Revision &&
                        !(session.SessionId == _sessionId && session.Day == today && session.UserId == _userId));
                }
                Save();
            }
            return ack;
        }
        finally { _sendGate.Release(); }
    }

    private void OnTikTokStatus(object? sender, ServiceStatus status)
    {
        lock (_sync)
        {
            if (_disposed) return;
            var now = DateTime.UtcNow;
            switch (status.State)
            {
                case "Connecting":
                    Current(now).ConnectAttempts++;
                    break;
                case "Connected":
                    Accrue(now);
                    Current(now).ConnectSuccesses++;
                    _liveSince ??= now;
                    break;
                case "Disconnected" or "Ended":
                    Accrue(now);
                    _liveSince = null;
                    break;
                default:
                    return;
            }
            Current(now).Revision++;
        }
    }

    /// <summary>
    /// Adds the app and LIVE time since the last call to the running session. Call under _sync.
    /// </summary>
    private void Accrue(DateTime now)
    {
        var session = Current(now);
        var appSeconds = (int)Math.Max(0, (now - _appSince).TotalSeconds);
        if (appSeconds > 0) { session.AppSeconds += appSeconds; _appSince = _appSince.AddSeconds(appSeconds); session.Revision++; }
        if (_liveSince is { } liveSince)
        {
            var liveSeconds = (int)Math.Max(0, (now - liveSince).TotalSeconds);
            if (liveSeconds > 0) { session.LiveSeconds += liveSeconds; _liveSince = liveSince.AddSeconds(liveSeconds); session.Revision++; }
        }
    }

    /// <summary>The session of this run, this UTC day and this account; created when missing.</summary>
    private AnalyticsSession Current(DateTime now)
    {
        var day = Day(now);
        var session = _store.Sessions.FirstOrDefault(item => item.SessionId == _sessionId && item.Day == day && item.UserId == _userId);
        if (session is not null) return session;
        session = new AnalyticsSession
        {
            Bucket = string.IsNullOrEmpty(_userId) ? "ANONYMOUS" : "ACCOUNT",
            UserId = _userId,
            Binding = _store.Binding,
            SessionId = _sessionId,
            Day = day,
            Language = _language(),
            Os = RuntimeInformation.OSDescription,
        };
        _store.Sessions.Add(session);
        return session;
    }

    private static string Day(DateTime utc) => utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static AnalyticsSession Copy(AnalyticsSession session) =>
        JsonSerializer.Deserialize<AnalyticsSession>(JsonSerializer.Serialize(session))!;

    /// <summary>
    /// Two letters, upper case; "ZZ", "XX" and "T1" are how the front marks an unknown or Tor
    /// origin, and "IV" is the invariant culture, so none of them is a country.
    /// </summary>
    private static string? NormalizeCountry(string? value)
    {
        var code = value?.Trim().ToUpperInvariant();
        return code is { Length: 2 } && code.All(char.IsAsciiLetterUpper) && code is not ("ZZ" or "XX" or "IV") ? code : null;
    }

    private static AnalyticsStore Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<AnalyticsStore>(File.ReadAllText(path)) is { } stored &&
                !string.IsNullOrWhiteSpace(stored.InstallationId) && !string.IsNullOrWhiteSpace(stored.Secret))
            {
                stored.Sessions ??= [];
                return stored;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        // A missing or damaged file starts a new installation identity.
        return new AnalyticsStore
        {
            InstallationId = Guid.NewGuid().ToString("N"),
            Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
        };
    }

    /// <summary>Written to a temporary file and moved over the old one. Call under _sync.</summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_store));
            File.Move(temporary, _path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Stops the timer, then tries one last send for at most three seconds, so closing the app is
    /// never held up by the server; whatever is not sent is saved for the next start.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _tikTok.StatusChanged -= OnTikTokStatus;
        _shutdown.Cancel();
        try { await _loop; } catch { }
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await SendAsync(timeout.Token);
        }
        catch { lock (_sync) { Accrue(DateTime.UtcNow); Save(); } }
        _shutdown.Dispose();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetUserDefaultGeoName(char[] geoName, int geoNameCount);

    private sealed class AnalyticsStore
    {
        public string InstallationId { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
        public string Binding { get; set; } = string.Empty;
        public List<AnalyticsSession> Sessions { get; set; } = [];
    }
}
