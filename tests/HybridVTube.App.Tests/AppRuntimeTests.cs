/*
 * Tests for AppRuntime, which is fed by FakeAudio, a microphone whose Latest frame the tests set
 * directly, and by face messages passed to Receive. AppRuntime uses a ModelRepository in a fresh
 * temporary folder with autosave off. NextFrame subscribes to FrameChanged and waits for a frame
 * that matches, running a feed action after each frame that does not. The tests check sprite
 * choice by loudness and mute, camera states as face confidence changes, and a learned gesture
 * firing its motion.
 */
using System.Text.Json;
using AlneVan.Core;
using HybridVTube.App.Services;
using HybridVTube.Core;
using HybridVTube.Models;

namespace HybridVTube.App.Tests;

/// <summary>A microphone the test speaks into by setting Latest.</summary>
sealed class FakeAudio : IAudioTrackingService
{
    public AudioFrame Latest { get; set; } = new(0, false, true, DateTimeOffset.UtcNow);
    public bool Muted { get; set; }
    public bool IsCapturing => true;
    public IReadOnlyList<AudioDevice> GetDevices() => [];
    public Task StartAsync(string deviceId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
    public void Dispose() { }
}

public sealed class AppRuntimeTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "hyvtube-app-" + Guid.NewGuid().ToString("N"));
    readonly FakeAudio _audio = new();
    internal readonly AppRuntime Runtime;

    public AppRuntimeTests()
    {
        // Autosave is off, so the settings the tests change are not written to disk.
        Runtime = new AppRuntime(new ModelRepository(_root), new HybridVTube.Models.AppSettings { Autosave = false }, _audio);
    }

    /// <summary>
    /// One frame per slot, each asset path named after its slot, so a frame's Sprite.Slot shows
    /// which picture was chosen.
    /// </summary>
    internal static AvatarModel PngModel() => new()
    {
        Type = ModelType.SimplePng,
        Sequences = [.. new[] { SpriteSlot.Idle, SpriteSlot.TalkSoft, SpriteSlot.TalkLoud }.Select(slot => new SpriteSequence { Slot = slot, Frames = [new SpriteFrame { AssetPath = $"assets/{slot}.png" }] })]
    };

    /// <summary>
    /// Waits for the frame loop to produce a frame that matches; until then feed runs after each
    /// frame on the loop, so what it sends is fresh however slowly the loop is scheduled.
    /// </summary>
    internal async Task<AvatarFrame> NextFrame(Func<AvatarFrame, bool> match, Action? feed = null)
    {
        var found = new TaskCompletionSource<AvatarFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Runs feed only for frames that do not match, so each new input follows the loop's latest
        // frame.
        void Look(AvatarFrame frame) { if (match(frame)) found.TrySetResult(frame); else feed?.Invoke(); }
        Runtime.FrameChanged += Look;
        // The handler is removed in finally, so a timeout does not leave it attached for later
        // steps.
        try { return await found.Task.WaitAsync(TimeSpan.FromSeconds(30)); }
        finally { Runtime.FrameChanged -= Look; }
    }

    /// <summary>
    /// Sends the mouth and confidence values as a JSON face message.
    /// </summary>
    void Face(double mouth, double confidence) => Runtime.Receive("face", JsonSerializer.SerializeToElement(new { mouth, confidence }));

    [Fact]
    public async Task Speaking_picks_the_talk_pictures_by_loudness()
    {
        var model = PngModel();
        Runtime.SetModel(model);
        Runtime.Running = true;
        Assert.Equal(model.Id, Runtime.Settings.LastModelId);
        Assert.Equal("Idle", (await NextFrame(_ => true)).Sprite?.Slot);
        // Level 300 gives TalkSoft and 800 gives TalkLoud, so loudness picks between the two talk
        // pictures.
        _audio.Latest = new(300, true, true, DateTimeOffset.UtcNow);
        var soft = await NextFrame(f => f.State == BaseState.Speaking);
        Assert.Equal(("TalkSoft", 300.0), (soft.Sprite?.Slot, soft.VoiceLevel));
        _audio.Latest = new(800, true, true, DateTimeOffset.UtcNow);
        await NextFrame(f => f.Sprite?.Slot == "TalkLoud");
        Runtime.Muted = true;
        var muted = await NextFrame(f => f.State == BaseState.Muted);
        // Muting goes back to Idle and reports a voice level of 0.
        Assert.Equal(("Idle", 0.0), (muted.Sprite?.Slot, muted.VoiceLevel));
    }

    [Fact]
    public async Task Camera_states_follow_the_face()
    {
        Runtime.SetModel(new AvatarModel { Type = ModelType.Live2D, Live2D = new() });
        // Both flags are set by one chained assignment.
        Runtime.Running = Runtime.UseCamera = true;
        await NextFrame(f => f.State == BaseState.NoCamera);
        // At confidence .9 the face counts as available and the state is Idle, with the mouth
        // following the face at .4.
        var tracked = await NextFrame(f => f.FaceAvailable, () => Face(.4, .9));
        Assert.Equal((BaseState.Idle, .4), (tracked.State, tracked.Mouth));
        // The same mouth at confidence .1 gives TrackingLost, and the face is no longer available.
        var lost = await NextFrame(f => f.State == BaseState.TrackingLost, () => Face(.4, .1));
        Assert.False(lost.FaceAvailable);
    }

    [Fact]
    public async Task A_learned_gesture_plays_its_motion()
    {
        // A one-second mouth opening, as the recorder stores it: channel 3 rising from 0 to 1.
        var gesture = new LearnedGesture { Name = "Open", File = "motions/open.motion3.json", Duration = 1, Channels = [3], Samples = [.. Enumerable.Range(0, 11).Select(i => { var s = new double[12]; s[3] = i / 10.0; return s; })] };
        // The model's motion uses the same File as the gesture, and the renderer command is
        // expected to name that file.
        Runtime.SetModel(new AvatarModel { Type = ModelType.Live2D, Live2D = new() { Motions = [new() { Name = "Open", File = gesture.File }], LearnedGestures = [gesture] } });
        Runtime.Running = Runtime.UseCamera = true;
        var fired = new TaskCompletionSource<(string, object?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        Runtime.RendererCommand += (type, data) => fired.TrySetResult((type, data));
        LearnedGesture? triggered = null;
        Runtime.GestureTriggered += g => triggered = g;
        // The mouth opens over one second of clock time, again every two seconds until it fires.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Math.Min(1, t % 2) opens the mouth over the first second (t = 0.5 gives .5), holds it at
        // 1 until t = 2, then starts again from 0.
        await NextFrame(_ => fired.Task.IsCompleted, () => Face(Math.Min(1, clock.Elapsed.TotalSeconds % 2), .9));
        var (type, data) = await fired.Task;
        Assert.Equal("live2dMotion", type);
        // The command data is a string array holding only the motion file.
        Assert.Equal([gesture.File], (string[])data!);
        Assert.Same(gesture, triggered);
    }

    public void Dispose()
    {
        Runtime.Dispose();
        Directory.Delete(_root, true);
    }
}
