using System.Collections.Concurrent;
using CybeRia.Core;

namespace CybeRia.Stubs.Tests;

sealed class FakeMinecraft : IMinecraftServerService
{
    public ConcurrentQueue<string> Commands { get; } = new();
    public bool IsInstalled => true;
    public bool IsRunning => true;
    public event EventHandler<ServiceStatus>? StatusChanged { add { } remove { } }
    public event EventHandler<string>? OutputReceived { add { } remove { } }
    public Task InstallAsync(string directory, string minecraftVersion, IProgress<int>? progress = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task RefreshStatusAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SendCommandAsync(string command, CancellationToken cancellationToken = default) { Commands.Enqueue(command); return Task.CompletedTask; }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

sealed class FakeSpeech : IWindowsSpeechService
{
    public IReadOnlyList<SpeechVoiceInfo> Voices => [];
    public void RefreshVoices() { }
    public Task SpeakAsync(string text, string voice, int rate, int volume, CancellationToken cancellationToken = default, int pitch = 0) => Task.CompletedTask;
    public void Cancel() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

sealed class FakeAudio : IAudioPlaybackService
{
    public Task PlayAsync(string path, int volume, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void StopAll() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

sealed class FakeOverlay : IOverlayServerService
{
    public bool IsRunning => false;
    public Uri? OverlayUri => null;
    public IReadOnlyList<OverlayPublishedEvent> RecentEvents => [];
    public Task<Uri> StartAsync(Func<string> stateProvider, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task StopAsync() => Task.CompletedTask;
    public string GetMediaUrl(string path) => path;
    public void Publish(TikTokEvent liveEvent, PresetEventState? matchedEvent) { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

static class Wait
{
    public static async Task UntilAsync(Func<bool> condition, int milliseconds = 3000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(20);
        }
    }
}
