using System.Diagnostics;
using System.Text.Json;
using HybridVTube.Core;
using HybridVTube.Models;

namespace HybridVTube.App.Services;

/// <summary>
/// The studio engine: holds the model and settings, the audio, face and upper-body inputs, and a
/// frame loop (RenderFps) that turns them into an AvatarFrame for the views and the renderer. It
/// also feeds the face processor, the gesture recorder and recogniser, and relays renderer messages.
/// Created on the UI thread, the loop raises FrameChanged on it.
/// </summary>
public sealed class AppRuntime : IDisposable
{
    readonly CancellationTokenSource _stop = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly SpriteAnimationController _sprites = new();
    readonly SemaphoreSlim _saveGate = new(1, 1);
    bool _dirty, _previewBranding;
    double _touchedAt;

    public AppRuntime(ModelRepository repository, AppSettings settings, IAudioTrackingService audio)
    {
        Repository = repository;
        Settings = settings;
        Audio = audio;
        Face = new FaceTrackingService(settings.Tracking);
        _ = LoopAsync();
    }

    public ModelRepository Repository { get; }
    public AppSettings Settings { get; }
    public IAudioTrackingService Audio { get; }
    public FaceTrackingService Face { get; }
    public UpperBodyTrackingService UpperBody { get; } = new();
    public GestureRecorder GestureRecorder { get; } = new();
    public GestureRecognizer GestureRecognizer { get; } = new();
    public AvatarModel? Model { get; private set; }
    public AvatarFrame? Frame { get; private set; }
    /// <summary>The face (recognition values) and upper body of the last frame; null without either.</summary>
    public GestureSnapshot? GestureInput { get; private set; }
    /// <summary>While set, only this gesture is recognised, so a new recording can be tried before saving.</summary>
    public LearnedGesture? PracticeGesture { get; private set; }

    public bool Running { get; set; }
    public bool UseCamera { get; set; }
    public bool Muted { get; set; }
    public bool Simulation { get; set; }
    public double SimVoice { get; set; }
    public double SimMouth { get; set; }
    public double SimRoll { get; set; }
    public double SimSmile { get; set; }
    public bool SimBlink { get; set; }
    /// <summary>The camera page shows a selfie (mirrored) picture.</summary>
    public bool Mirror => true;
    public bool PreviewBranding { get => _previewBranding; set { _previewBranding = value; Configure(); } }
    public int DesiredCameraFps => Math.Clamp(Settings.TrackingFps, 5, 60);
    public double RamMb => Environment.WorkingSet / 1048576.0;
    public double RendererFps { get; private set; }

    public event Action? ModelChanged;
    public event Action<AvatarFrame>? FrameChanged;
    public event Action? ConfigChanged;
    public event Action<string, object?>? RendererCommand;
    public event Action<int>? OutputMoveRequested;
    public event Action<string>? Notice;
    public event Action<LearnedGesture>? GestureTriggered;
    public event Action<string, JsonElement>? EditorMessage;
    public event Action<string, JsonElement>? Live2DMessage;

    public void SetModel(AvatarModel model)
    {
        Model = model;
        Settings.LastModelId = model.Id;
        EndGesturePractice();
        ModelChanged?.Invoke();
        Configure();
    }

    public void Report(string message) => Notice?.Invoke(message);
    /// <summary>Marks model and settings as changed; with Autosave they are saved two seconds after the last touch.</summary>
    public void Touch() { _dirty = true; _touchedAt = _clock.Elapsed.TotalSeconds; }
    public void Changed() { Touch(); ModelChanged?.Invoke(); }
    public void Configure() => ConfigChanged?.Invoke();
    public void Command(string type, string[]? args) => RendererCommand?.Invoke(type, args);
    public void Edit(string type, JsonElement payload) => EditorMessage?.Invoke(type, payload);

    public async Task SaveAsync()
    {
        await _saveGate.WaitAsync();
        try
        {
            _dirty = false;
            if (Model is not null) await Repository.SaveAsync(Model);
            await Settings.SaveAsync(Repository.Root);
        }
        finally { _saveGate.Release(); }
    }

    public void StartGesturePractice(LearnedGesture gesture) { PracticeGesture = gesture; GestureRecognizer.Reset(); }
    public void EndGesturePractice() { PracticeGesture = null; GestureRecognizer.Reset(); }

    /// <summary>
    /// Messages from the renderer and camera pages: face (FaceFrame values), body (features,
    /// available), bodyState {state}, preview {image: data URL}, live2dStatus {motion, expressions},
    /// live2dParameters {modelId, smirkSupported, irisSupported}, placement {scale, x, y},
    /// outputMove {hit}, fps {fps}, error {message}.
    /// </summary>
    public void Receive(string type, JsonElement payload)
    {
        switch (type)
        {
            case "face": Face.Accept(payload); break;
            case "body": UpperBody.Accept(payload); break;
            case "bodyState": UpperBody.SetState(payload.GetProperty("state").GetString() ?? "Off"); break;
            case "preview": Face.AcceptPreview(payload.GetProperty("image").GetString() ?? ""); break;
            case "live2dStatus" or "live2dParameters": Live2DMessage?.Invoke(type, payload); break;
            case "placement": Edit(type, payload); break;
            case "outputMove": OutputMoveRequested?.Invoke(payload.GetProperty("hit").GetInt32()); break;
            case "fps": RendererFps = payload.GetProperty("fps").GetDouble(); break;
            case "error": Report(payload.GetProperty("message").GetString() ?? ""); break;
        }
    }

    async Task LoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / Math.Clamp(Settings.RenderFps, 5, 60)));
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token))
                try { Step(DateTimeOffset.UtcNow); }
                catch (Exception exception) { Report(exception.Message); }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// One frame. The state is Muted when muted; with the camera in use it is NoCamera before the
    /// first face and TrackingLost once the face is older than 350 ms or under 0.5 confidence;
    /// otherwise Speaking or Idle from the microphone (or the simulation sliders).
    /// </summary>
    void Step(DateTimeOffset now)
    {
        var time = _clock.Elapsed.TotalSeconds;
        var audio = Audio.Latest;
        var face = Running && UseCamera ? Face.Latest : null;
        var faceFresh = face is { Confidence: >= .5 } && (now - face.Timestamp).TotalMilliseconds <= 350;
        Face.Processor.Tick(now);
        var body = UpperBody.Latest is { } b && (now - b.Timestamp).TotalMilliseconds <= 350 ? b : null;
        GestureInput = faceFresh || body is not null ? GestureSnapshot.From(faceFresh ? Face.Processor.RecognitionFrame : null, body) : null;
        if (GestureInput is not null) GestureRecorder.Push(GestureInput);
        GestureRecorder.Tick(now);
        Recognise();

        AvatarFrame frame;
        if (Simulation)
        {
            var level = Math.Clamp(SimVoice, 0, 1) * 1000;
            frame = new AvatarFrame
            {
                Time = time, Roll = SimRoll, Mouth = SimMouth, Smile = SimSmile, BlinkLeft = SimBlink ? 1 : 0, BlinkRight = SimBlink ? 1 : 0,
                VoiceLevel = Muted ? 0 : level, FaceAvailable = true, AudioAvailable = true,
                State = Muted ? BaseState.Muted : level >= Settings.Audio.SpeakThreshold ? BaseState.Speaking : BaseState.Idle
            };
        }
        else
        {
            var state = Muted ? BaseState.Muted
                : Running && UseCamera && face is null ? BaseState.NoCamera
                : Running && UseCamera && !faceFresh ? BaseState.TrackingLost
                : Running && audio.Speaking ? BaseState.Speaking : BaseState.Idle;
            frame = new AvatarFrame
            {
                Time = time, FaceAvailable = faceFresh, AudioAvailable = Running && audio.Available && Audio.IsCapturing,
                VoiceLevel = Running && !Muted ? audio.Level : 0, State = state,
                Pitch = faceFresh ? face!.Pitch : 0, Yaw = faceFresh ? face!.Yaw : 0, Roll = faceFresh ? face!.Roll : 0,
                BlinkLeft = faceFresh ? face!.BlinkLeft : 0, BlinkRight = faceFresh ? face!.BlinkRight : 0,
                Smile = faceFresh ? face!.Smile : 0, Mouth = faceFresh ? face!.Mouth : 0, Brow = faceFresh ? face!.Brow : 0
            };
        }
        if (Model is { Type: ModelType.SimplePng or ModelType.FramePng } model) frame = frame with { Sprite = _sprites.Update(model, frame) };
        Frame = frame;
        FrameChanged?.Invoke(frame);
        if (_dirty && Settings.Autosave && time - _touchedAt >= 2) _ = AutosaveAsync();
    }

    /// <summary>
    /// Learned gestures are recognised while running with the camera, not while one is being
    /// recorded; a recognised gesture plays its motion or expression.
    /// </summary>
    void Recognise()
    {
        if (!Running || !UseCamera || GestureRecorder.Busy || Model?.Live2D is not { GesturesEnabled: true } live) return;
        if (GestureInput is null) { GestureRecognizer.LostFace(); return; }
        var gesture = GestureRecognizer.Push(GestureInput, PracticeGesture is { } practice ? [practice] : live.LearnedGestures);
        if (gesture is null) return;
        Command(gesture.Expression ? "live2dExpression" : "live2dMotion", [gesture.File]);
        GestureTriggered?.Invoke(gesture);
    }

    async Task AutosaveAsync()
    {
        _dirty = false;
        try { await SaveAsync(); }
        catch (Exception exception) { Report(exception.Message); }
    }

    public void Dispose()
    {
        _stop.Cancel();
        Audio.Dispose();
    }
}
