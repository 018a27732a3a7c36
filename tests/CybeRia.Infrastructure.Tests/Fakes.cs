/*
 * Test doubles for the infrastructure tests. The Minecraft, speech, audio, overlay and TikTok LIVE
 * fakes record what they are asked to do in concurrent queues or counters instead of doing it, so
 * tests can read results while services call in from other threads. FakeTikTok raises its events
 * synchronously inside its own calls, so subscribed handlers run before ConnectAsync, Drop or Send
 * return. TempFolder gives each test a private directory, and Until holds a polling helper and a
 * PNG byte array.
 */
using System.Collections.Concurrent;
using CybeRia.Core;

namespace CybeRia.Infrastructure.Tests;

#pragma warning disable CS0067 // events the fakes never raise

/// <summary>A Minecraft server that records the console commands it is sent.</summary>
internal sealed class FakeMinecraft : IMinecraftServerService
{
    /// <summary>
    /// Commands in the order they were sent; tests clear it between steps.
    /// </summary>
    public ConcurrentQueue<string> Commands { get; } = new();
    public bool IsInstalled => true;
    /// <summary>
    /// Starts true, so the fake counts as running without a StartAsync call.
    /// </summary>
    public bool IsRunning { get; set; } = true;
    /// <summary>
    /// Counts StopAsync calls; the world activation test expects exactly one.
    /// </summary>
    public int Stops { get; private set; }
    public event EventHandler<ServiceStatus>? StatusChanged;
    public event EventHandler<string>? OutputReceived;
    public Task InstallAsync(string directory, string minecraftVersion, IProgress<int>? progress = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task RefreshStatusAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StartAsync(CancellationToken cancellationToken = default) { IsRunning = true; return Task.CompletedTask; }
    public Task StopAsync(CancellationToken cancellationToken = default) { IsRunning = false; Stops++; return Task.CompletedTask; }
    /// <summary>
    /// Records the command and returns at once; no output line or status event is raised.
    /// </summary>
    public Task SendCommandAsync(string command, CancellationToken cancellationToken = default) { Commands.Enqueue(command); return Task.CompletedTask; }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>Speech that records what it was asked to say.</summary>
internal sealed class FakeSpeech : IWindowsSpeechService
{
    public ConcurrentQueue<string> Spoken { get; } = new();
    public IReadOnlyList<SpeechVoiceInfo> Voices => [];
    public void RefreshVoices() { }
    /// <summary>
    /// Only the text is kept; voice, rate, volume and pitch are ignored.
    /// </summary>
    public Task SpeakAsync(string text, string voice, int rate, int volume, CancellationToken cancellationToken = default, int pitch = 0) { Spoken.Enqueue(text); return Task.CompletedTask; }
    public void Cancel() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>Audio output that records the files it was asked to play.</summary>
internal sealed class FakeAudio : IAudioPlaybackService
{
    /// <summary>
    /// Each play is kept as its path and volume, in call order.
    /// </summary>
    public ConcurrentQueue<(string Path, int Volume)> Played { get; } = new();
    public Task PlayAsync(string path, int volume, CancellationToken cancellationToken = default) { Played.Enqueue((path, volume)); return Task.CompletedTask; }
    public void StopAll() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>An overlay server that is never started.</summary>
internal sealed class NoOverlay : IOverlayServerService
{
    public bool IsRunning => false;
    public Uri? OverlayUri => null;
    public IReadOnlyList<OverlayPublishedEvent> RecentEvents => [];
    /// <summary>
    /// Throws, so a service given this overlay must not try to start it. GetMediaUrl returns the
    /// path unchanged and RecentEvents stays empty.
    /// </summary>
    public Task<Uri> StartAsync(Func<string> stateProvider, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task StopAsync() => Task.CompletedTask;
    public string GetMediaUrl(string path) => path;
    public void Publish(TikTokEvent liveEvent, PresetEventState? matchedEvent) { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>A TikTok LIVE client whose connection the test drops by hand.</summary>
internal sealed class FakeTikTok : ITikTokLiveService
{
    /// <summary>
    /// A public field rather than a property, so Interlocked.Increment can take it by ref.
    /// </summary>
    public int Reconnects;
    public bool IsConnected { get; private set; }
    public event EventHandler<ServiceStatus>? StatusChanged;
    public event EventHandler<TikTokEvent>? EventReceived;
    public event EventHandler<TikTokProfile>? ProfileReceived;

    public Task ConnectAsync(string tikTokId, CancellationToken cancellationToken = default) => Connect(false);
    /// <summary>
    /// Interlocked keeps the count correct if reconnects are asked from several threads.
    /// </summary>
    public Task ReconnectAsync(string tikTokId, CancellationToken cancellationToken = default) { Interlocked.Increment(ref Reconnects); return Connect(true); }
    /// <summary>
    /// No profile is ever found.
    /// </summary>
    public Task<TikTokProfile?> ValidateProfileAsync(string tikTokId, CancellationToken cancellationToken = default) => Task.FromResult<TikTokProfile?>(null);
    /// <summary>
    /// A requested disconnect is reported the same way as an abrupt drop.
    /// </summary>
    public Task DisconnectAsync(CancellationToken cancellationToken = default) { Drop(); return Task.CompletedTask; }

    /// <summary>An abrupt loss: a Disconnected status with no reason.</summary>
    public void Drop()
    {
        // The flag is cleared before the status is raised, so handlers already see the connection
        // as down.
        IsConnected = false;
        Raise(new ServiceStatus { State = "Disconnected" });
    }

    public void Raise(ServiceStatus status) => StatusChanged?.Invoke(this, status);
    public void Send(TikTokEvent item) => EventReceived?.Invoke(this, item);

    /// <summary>
    /// IsConnected turns true between the two statuses: a handler of Connecting still sees false
    /// and one of Connected sees true. An empty profile follows last.
    /// </summary>
    private Task Connect(bool reconnect)
    {
        Raise(new ServiceStatus { State = "Connecting", IsReconnect = reconnect });
        IsConnected = true;
        Raise(new ServiceStatus { State = "Connected", IsConnected = true, IsReconnect = reconnect });
        ProfileReceived?.Invoke(this, new TikTokProfile());
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>A temporary folder removed at the end of the test.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named directory under the system temp folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("cyberia-infra-").FullName;
    /// <summary>
    /// System.IO.Path is written out because the Path property hides the class inside this type.
    /// </summary>
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);
    /// <summary>
    /// Only an IOException is swallowed, such as a file still open, so a failed cleanup does not
    /// fail the test; other exceptions still propagate.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

internal static class Until
{
    /// <summary>Polls a condition for up to five seconds, or the milliseconds given.</summary>
    public static async Task<bool> TrueAsync(Func<bool> condition, int milliseconds = 5000)
    {
        // Checks every 20 ms, so the default 5000 ms gives up to 250 checks. waited counts delays,
        // not clock time, so the real wait can run longer.
        for (var waited = 0; waited < milliseconds; waited += 20)
        {
            if (condition()) return true;
            await Task.Delay(20);
        }
        // One last check after the final delay, so a condition that turns true during it is still
        // seen.
        return condition();
    }

    /// <summary>The smallest valid PNG header (signature and IHDR), padded.</summary>
    public static byte[] Png => [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0, 0x1f, 0x15, 0xc4, 0x89];
}
