/*
 * Connects a compact avatar window to an AppRuntime. It loads supported avatar models, mirrors the
 * selected model's settings into bindable properties, and turns runtime events (notices, frames,
 * Live2D status and placement messages) into localized labels. The constructor subscribes to
 * runtime and language events, and InitializeAsync then fills the model list and the microphones.
 * Starting tracking goes through a one-permit semaphore that stops both devices before restarting
 * them; stopping also clears gesture recording and recognition. The _sync flag is raised while
 * properties are written from model or settings data.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using AlneVan.Core;
using HybridVTube.Core;
using HybridVTube.App.Services;
using HybridVTube.App.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace HybridVTube.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public ObservableCollection<AvatarModel> Models { get; } = [];
    public ObservableCollection<AudioDevice> Microphones { get; } = [];
    public ObservableCollection<AudioDevice> Cameras { get; } = [];
    public ObservableCollection<PngSlotItem> PngSlots { get; } = [];
    /// <summary>
    /// Falls back to an empty list when there is no model or the model has no Live2D data, so
    /// bindings never see null.
    /// </summary>
    public List<Live2DAction> Expressions => Model?.Live2D?.Expressions ?? [];
    /// <summary>
    /// Built again on each read: all motions first, then all expressions.
    /// </summary>
    public IEnumerable<Live2DAction> Actions => Motions.Concat(Expressions);
    public string ModelName => Model?.Name ?? Localization.Get("compact.noModel");
    public string KindLabel => Localization.Get(IsLive2DModel ? "compact.live2d" : "compact.png");
    /// <summary>
    /// With no model or no Live2D data, the lifted comparison of null with 0 is false.
    /// </summary>
    public bool HasWarnings => Model?.Live2D?.ImportWarnings.Count > 0;
    /// <summary>
    /// For example, two warnings from a.json and b.json format as count 2 with the list "a.json,
    /// b.json".
    /// </summary>
    public string WarningText => HasWarnings
        ? Localization.Format("l2d.importWarnings", Model!.Live2D!.ImportWarnings.Count, string.Join(", ", Model.Live2D.ImportWarnings.Select(w => w.File)))
        : "";
    [ObservableProperty] private double loudThreshold = 600;
    [ObservableProperty] private double effectIntensity = 0.5;
    [ObservableProperty] private double placementScale = 1;
    [ObservableProperty] private string message = "";
    [ObservableProperty] private string stateLabel = "";
    [ObservableProperty] private string inputStatus = "";
    [ObservableProperty] private string playbackStatus = "";
    [ObservableProperty] private string telemetry = "";
    public string MeterLabel => Localization.Format("compact.meter", VoiceMeter.ToString("0"));
    public string SpeakThresholdLabel => Localization.Format("compact.speakValue", SpeakThreshold.ToString("0"));
    public double SpeakThreshold
    {
        get => Runtime.Settings.Audio.SpeakThreshold;
        set
        {
            // The value lives in runtime settings and is kept within 10..500, so 700 is stored as
            // 500. An unchanged result returns early, so there is no Touch and no change
            // notification.
            var clamped = Math.Clamp(value, 10, 500);
            if (clamped == Runtime.Settings.Audio.SpeakThreshold) return;
            Runtime.Settings.Audio.SpeakThreshold = clamped;
            Runtime.Touch();
            OnPropertyChanged();
            OnPropertyChanged(nameof(SpeakThresholdLabel));
        }
    }
    public string LoudLabel => Localization.Format("compact.loudValue", LoudThreshold.ToString("0"));
    public string StartLabel => Localization.Get(Running ? "compact.stop" : "compact.start");
    public string OutputLabel => Localization.Get(OutputOpen ? "compact.closeOutput" : "compact.output");
    /// <summary>
    /// Always false for PNG models; true only when a Live2D model is selected and the output-access
    /// delegate refuses.
    /// </summary>
    public bool OutputRequiresPro => !CanOutput(Model);
    public string ExpressionLabel => Localization.Get(ExpressionActive ? "compact.expressionOff" : "compact.expressionOn");
    /// <summary>
    /// Shows the loading text until a live2dParameters message arrives whose modelId matches the
    /// current model.
    /// </summary>
    public string FaceRigStatus => _faceRigModelId is not null && _faceRigModelId == Model?.Id
        ? Localization.Format("tracking.rigStatus", Localization.Get(_smirkSupported ? "tracking.rigAvailable" : "tracking.rigMissing"), Localization.Get(_irisSupported ? "tracking.rigAvailable" : "tracking.rigMissing"))
        : Localization.Get("tracking.rigLoading");
    /// <summary>
    /// Single permit, so only one device restart runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _devicesGate = new(1, 1);
    /// <summary>
    /// Refilled from every live2dStatus message and used to mark the selected expression and the
    /// quick expressions as active.
    /// </summary>
    private readonly HashSet<string> _activeExpressions = [];
    private List<GestureCard> _gestureCards = [];
    [ObservableProperty] private string gestureKind = "Motion";
    [ObservableProperty] private double recordSeconds = 2;
    [ObservableProperty] private string calibrationStatus = "";
    [ObservableProperty] private string gestureStatus = "";
    private string _lastCalibration = "Idle";
    [ObservableProperty] private string gestureSearch = "";
    [ObservableProperty] private string gestureEditName = "";
    [ObservableProperty] private bool replayPlaying = true;
    [ObservableProperty] private string gestureStep = "";
    [ObservableProperty] private string memoryLabel = "";
    [ObservableProperty] private string fpsLabel = "";
    public event Action? CameraAvailabilityChanged;
    public event Action<bool>? PreviewPauseChanged;
    public List<QuickExpressionItem> QuickExpressions { get; private set; } = [];
    [ObservableProperty] private string bodyStatus = "";
    [ObservableProperty] private string missingPartsHint = "";
    [ObservableProperty] private bool showLiveBodyPreview = true;

    public Action<string>? SetHostLanguage { get; set; }

    /// <summary>
    /// A null model has a null type, which is not Live2D, so this also returns true.
    /// </summary>
    private bool CanOutput(AvatarModel? model) => model?.Type != ModelType.Live2D || _canUseLive2DOutput();

    public void RefreshOutputAccess()
    {
        OnPropertyChanged(nameof(OutputRequiresPro));
        // An output that is already open is closed as soon as access is lost, and the plan message
        // is shown.
        if (_output is not null && !CanOutput(Model)) { _output.Close(); Message = _outputPlanMessage(); }
    }

    public void ApplyHostLanguage(string code)
    {
        // An unknown language code leaves the current selection unchanged.
        var target = Languages.FirstOrDefault(item => item.Code == code);
        if (target is not null) SelectedLanguage = target;
    }

    public MainViewModel(AppRuntime runtime, Func<bool>? canUseLive2DOutput = null, Func<string>? outputPlanMessage = null)
    {
        // With no delegate, Live2D output is always allowed.
        _canUseLive2DOutput = canUseLive2DOutput ?? (() => true);
        _outputPlanMessage = outputPlanMessage ?? (() => "Live2D output requires Pro or Premium.");
        Runtime = runtime;
        // The Voice slider starts at 0.3; the runtime simulates what the slider shows.
        Runtime.SimVoice = Voice;
        selectedLanguage = Languages.First(l => l.Code == Localization.Language);
        selectedOutputSize = OutputSizes.FirstOrDefault(s => s.Width == runtime.Settings.Output.Width && s.Height == runtime.Settings.Output.Height) ?? OutputSizes[0];
        // Runtime notices are translated before display; handlers stay attached for the lifetime
        // of the runtime.
        Runtime.Notice += text => Message = Localization.Translate(text);
        Runtime.ModelChanged += RefreshModel;
        Runtime.GestureTriggered += g => Message = Localization.Format("gesture.triggered", g.Name);
        Runtime.EditorMessage += Edit;
        Runtime.Live2DMessage += LiveMessage;
        Runtime.FrameChanged += Frame;
        Runtime.Face.PreviewAvailable += ReceiveCameraPreview;
        Localization.LanguageChanged += RefreshLanguage;
    }

    public async Task InitializeAsync()
    {
        await Run(async () =>
        {
            // Listing runs on a pool thread, while adding to Models happens back on the caller's
            // context.
            var models = await Task.Run(() => Runtime.Repository.ListAsync());
            foreach (var m in models.Where(Supported)) Models.Add(m);
            // When the repository has no supported model, a demo model is created so the list is
            // never empty.
            if (Models.Count == 0) Models.Add(await DemoFactory.CreateCompactAsync(Runtime.Repository));
            // The selection order is the last used model id, then the first PNG model, then the
            // first model.
            SelectedModel = Models.FirstOrDefault(m => m.Id == Runtime.Settings.LastModelId) ?? Models.FirstOrDefault(m => m.Type == ModelType.SimplePng) ?? Models[0];
            RefreshDevices();
            Message = Localization.Get("compact.ready");
        });
    }

    public static bool Supported(AvatarModel m) => m.Type is ModelType.SimplePng or ModelType.Live2D;

    private void RefreshModel()
    {
        _sync = true;
        try
        {
            if (Model is not null)
            {
                // FindIndex works on a List snapshot, and the index is then used to replace the
                // entry in the observable collection.
                var index = Models.ToList().FindIndex(m => m.Id == Model.Id);
                // Only a different instance with the same Id is swapped in, so the list holds the
                // object the runtime now uses.
                if (index >= 0 && !ReferenceEquals(Models[index], Model))
                {
                    Models[index] = Model;
                    SelectedModel = Model;
                }
            }
            // Without a model the defaults match the field initializers: 600, 0.5 and 1.
            LoudThreshold = Model?.SpriteTracking.LoudThreshold ?? 600;
            EffectIntensity = Model?.Procedural.Intensity ?? 0.5;
            PlacementScale = Model?.Presentation.Scale ?? 1;
            // Keeps the same motion selected when its file still exists in the new model;
            // otherwise the first motion, or null.
            SelectedMotion = Motions.FirstOrDefault(m => m.File == SelectedMotion?.File) ?? Motions.FirstOrDefault();
            SelectedExpression = Expressions.FirstOrDefault(m => m.File == SelectedExpression?.File) ?? Expressions.FirstOrDefault();
            // These properties are computed from Model, so each has to be raised by hand.
            foreach (var name in new[] { nameof(Model), nameof(IsPng), nameof(IsLive2DModel), nameof(HasModel), nameof(ModelName), nameof(KindLabel), nameof(Motions), nameof(Expressions), nameof(Actions), nameof(HasWarnings), nameof(WarningText), nameof(FaceRigStatus), nameof(OutputRequiresPro) }) OnPropertyChanged(name);
            RefreshPngSlots();
            RefreshLearnedGestures();
            RefreshPresentation();
        }
        finally { _sync = false; }
    }

    private string _pngSignature = "";
    private void RefreshPngSlots()
    {
        // The key joins the model id, the language and every frame asset path with a unit
        // separator. If nothing changed, the thumbnails are not decoded again; a language change
        // alone still rebuilds them because the slot labels are localized.
        var signature = Model?.Id + Localization.Language + string.Join('\u001f', Model?.Sequences.SelectMany(s => s.Frames).Select(f => f.AssetPath) ?? []);
        if (_pngSignature == signature) return;
        _pngSignature = signature;
        PngSlots.Clear();
        // The slots are cleared first, so a Live2D model shows no PNG slots.
        if (!IsPng) return;
        var required = new[] { SpriteSlot.Idle, SpriteSlot.TalkSoft, SpriteSlot.TalkLoud };
        foreach (var slot in required)
        {
            var path = Model.Sequences.Find(s => s.Slot == slot)?.Frames.FirstOrDefault()?.AssetPath;
            BitmapImage? image = null;
            // Loads the first frame of each slot eagerly through PngDecode.Limit with 140 and
            // freezes it, so the file is not held open. Any decode failure leaves the image null,
            // but the slot is still listed.
            if (path is not null) try { image = new(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; Services.PngDecode.Limit(image, Path.Combine(Runtime.Repository.DirectoryFor(Model.Id), path), 140); image.UriSource = new Uri(Path.Combine(Runtime.Repository.DirectoryFor(Model.Id), path)); image.EndInit(); image.Freeze(); } catch { image = null; }
            PngSlots.Add(new(slot, Localization.Get("slot." + slot), path, image));
        }
    }

    private void RefreshLanguage()
    {
        // These labels read Localization directly, so they are re-raised after a language change.
        foreach (var name in new[] { nameof(ModelName), nameof(KindLabel), nameof(MeterLabel), nameof(SpeakThresholdLabel), nameof(LoudLabel), nameof(StartLabel), nameof(OutputLabel), nameof(ExpressionLabel), nameof(WarningText), nameof(FaceRigStatus) }) OnPropertyChanged(name);
        RefreshPngSlots();
        RefreshLearnedGestures();
        RefreshBodyLanguage();
        // Re-translate notices that may have been composed before the user changed languages.
        Message = Localization.Translate(Message);
    }

    private void Frame(AvatarFrame f)
    {
        UpdateTrackingStatus();
        // A slot is active when its enum name equals the sprite slot string in the frame; with no
        // sprite, none is active.
        foreach (var item in PngSlots) item.IsActive = item.Slot.ToString() == f.Sprite?.Slot;
        VoiceMeter = f.VoiceLevel;
        // For Live2D the order is speaking, then muted, then face detected, then idle. PNG models
        // show the current sprite slot name, or Idle.
        StateLabel = IsLive2DModel
            ? Localization.Get(f.State == BaseState.Speaking ? "compact.speaking" : f.State == BaseState.Muted ? "compact.mute" : (f.FaceAvailable ? "l2d.faceActive" : "slot.Idle"))
            : Localization.Get("slot." + (f.Sprite?.Slot.ToString() ?? "Idle"));
        // Simulation wins over face input, face over microphone; otherwise the input is shown as
        // off.
        InputStatus = Localization.Get(Runtime.Simulation ? "input.simulation" : f.FaceAvailable ? "l2d.faceActive" : f.AudioAvailable ? "compact.micActive" : "compact.inputOff");
        // Throttled: telemetry updates only once f.Time has moved more than 1 past the last
        // update. With a last value of 10.0, frames at 10.5 and 11.0 are skipped and 11.2 updates
        // it.
        if (f.Time - _lastTelemetry > 1) { _lastTelemetry = f.Time; Telemetry = $"{(IsPng ? "PNG" : "Live2D")} · {Runtime.RamMb:0} MB"; UpdatePresentationFrame(); }
    }

    private void LiveMessage(string type, JsonElement p)
    {
        // Parameter reports for any model other than the current one are ignored.
        if (type == "live2dParameters" && p.TryGetProperty("modelId", out var modelElement) && modelElement.GetString() is { } modelId && modelId == Model?.Id)
        {
            _faceRigModelId = modelId;
            // Only a JSON true counts; a missing field, false or a string "true" all read as
            // unsupported.
            _smirkSupported = p.TryGetProperty("smirkSupported", out var smirk) && smirk.ValueKind == JsonValueKind.True;
            _irisSupported = p.TryGetProperty("irisSupported", out var iris) && iris.ValueKind == JsonValueKind.True;
            OnPropertyChanged(nameof(FaceRigStatus));
            return;
        }
        if (type != "live2dStatus") return;
        _activeExpressions.Clear();
        // A status message is expected to carry an expressions array of file names.
        var expressions = p.GetProperty("expressions");
        foreach (var item in expressions.EnumerateArray()) _activeExpressions.Add(item.GetString()!);
        ExpressionActive = SelectedExpression is not null && _activeExpressions.Contains(SelectedExpression.File);
        foreach (var quick in QuickExpressions) quick.Active = _activeExpressions.Contains(quick.Action.File);
        var motion = p.TryGetProperty("motion", out var motionElement) ? motionElement.GetString() : null;
        // The priority is a playing motion (its name, or the raw file when not found), then the
        // active expressions, then tracking.
        PlaybackStatus = !string.IsNullOrEmpty(motion)
            ? Localization.Format("workspace.motionPriority", Motions.FirstOrDefault(m => m.File == motion)?.Name ?? motion)
            : _activeExpressions.Count > 0
                ? Localization.Format("workspace.expressionPriority", string.Join(", ", Expressions.Where(e => _activeExpressions.Contains(e.File)).Select(e => e.Name)))
                : Localization.Get("workspace.trackingPriority");
    }

    private void Edit(string type, JsonElement p)
    {
        if (type == "placement" && Model is not null)
        {
            // Non-finite input becomes 0; otherwise it is clamped, so a scale of 5 becomes 4 and
            // an x of -3 becomes -2.
            double Read(string key, double min, double max)
            {
                var v = p.GetProperty(key).GetDouble();
                return double.IsFinite(v) ? Math.Clamp(v, min, max) : 0;
            }
            Model.Presentation.Scale = Read("scale", .1, 4);
            Model.Presentation.X = Read("x", -2, 2);
            Model.Presentation.Y = Read("y", -2, 2);
            // The scale slider is updated while _sync is raised, because the value came from the
            // editor.
            _sync = true; PlacementScale = Model.Presentation.Scale; _sync = false;
            // Settings are marked changed and then the runtime is reconfigured with the new
            // placement.
            Runtime.Touch(); Runtime.Configure();
        }
    }

    [RelayCommand]
    private void ResetPlacement()
    {
        if (Model is null) return;
        // A fresh Presentation restores default placement, and the slider is set to 1 to match.
        Model.Presentation = new();
        _sync = true; PlacementScale = 1; _sync = false;
        Runtime.Touch(); Runtime.Configure();
    }

    [RelayCommand]
    private void Touch() => Runtime.Touch();

    [RelayCommand]
    private void RefreshDevices()
    {
        _sync = true;
        try
        {
            Microphones.Clear();
            foreach (var d in Runtime.Audio.GetDevices()) Microphones.Add(d);
            // Keeps the saved microphone if it is still present, else the first one, and writes
            // the choice back. With no devices the saved id becomes null.
            Microphone = Microphones.FirstOrDefault(m => m.Id == Runtime.Settings.MicrophoneId) ?? Microphones.FirstOrDefault();
            Runtime.Settings.MicrophoneId = Microphone?.Id;
        }
        finally { _sync = false; }
    }

    public void SetCameras(JsonElement payload)
    {
        _sync = true;
        try
        {
            Cameras.Clear();
            // The payload is expected to hold a cameras array of objects with id and name strings.
            foreach (var camera in payload.GetProperty("cameras").EnumerateArray())
                Cameras.Add(new AudioDevice(camera.GetProperty("id").GetString()!, camera.GetProperty("name").GetString()!));
            Camera = Cameras.FirstOrDefault(c => c.Id == Runtime.Settings.CameraId) ?? Cameras.FirstOrDefault();
            Runtime.Settings.CameraId = Camera?.Id;
        }
        finally { _sync = false; }
    }

    private async Task RestartDevices()
    {
        // Waiting here queues overlapping restarts; errors are reported instead of thrown, and the
        // permit is always released.
        await _devicesGate.WaitAsync();
        try { await StartCore(); }
        catch (Exception exception) { Runtime.Report(exception.Message); }
        finally { _devicesGate.Release(); }
    }

    private async Task StartCore()
    {
        // A picture avatar can start only when Idle, TalkSoft and TalkLoud each have a sequence with
        // exactly one frame; otherwise the user is told three images are needed and nothing is
        // stopped or started.
        if (IsPng && new[] { SpriteSlot.Idle, SpriteSlot.TalkSoft, SpriteSlot.TalkLoud }.Any(slot => !Model!.Sequences.Any(s => s.Slot == slot && s.Frames.Count == 1))) { Message = Localization.Get("compact.needThree"); return; }
        // Both devices are stopped before starting, so a restart also switches to a newly chosen
        // microphone or camera.
        Simulation = false;
        await Runtime.Audio.StopAsync();
        await Runtime.Face.StopAsync();
        Runtime.Running = true;
        Running = true;
        if (Microphone is not null) await Runtime.Audio.StartAsync(Microphone.Id);
        // The camera is used only for Live2D models, and only when it is enabled.
        if (UseCamera && IsLive2DModel) await Runtime.Face.StartAsync(Camera?.Id);
        // Rolls back the running flags if no microphone is capturing and the camera is not wanted.
        // The select-input hint appears only when no microphone is chosen.
        if (!Runtime.Audio.IsCapturing && !UseCamera)
        {
            Running = false; Runtime.Running = false;
            if (Microphone is null) Message = Localization.Get("compact.selectInput");
            return;
        }
        Message = Localization.Get("compact.started");
    }

    [RelayCommand]
    private async Task ToggleTracking() => await Run(async () => { if (Running) await StopCore(); else await RestartDevices(); });

    private async Task StopCore()
    {
        // The flags are cleared before the awaits, so frames arriving during shutdown already see
        // a stopped state.
        Running = false; Runtime.Running = false;
        await Runtime.Face.StopAsync();
        await Runtime.Audio.StopAsync();
        // Any gesture recording in progress and any partial recognition are dropped.
        Runtime.GestureRecorder.Cancel();
        Runtime.GestureRecognizer.Reset();
        Message = Localization.Get("compact.stopped");
    }

    [RelayCommand]
    private void CalibrateFace()
    {
        // Requires tracking to be running, the camera enabled and a latest face sample with
        // confidence of at least 0.5.
        if (!Running || !UseCamera || Runtime.Face.Latest is not { Confidence: >= .5 } || Runtime.Face.Latest is null)
        {
            Message = Localization.Get("track.needCamera");
            return;
        }
        // Gesture state is cleared first, so calibration starts from no pending recording or
        // match.
        Runtime.GestureRecorder.Cancel(); Runtime.GestureRecognizer.Reset();
        Runtime.Face.Calibrate(); Message = Localization.Get("track.lookScreen");
    }

    [RelayCommand]
    private async Task NewPng()
    {
        await Run(async () =>
        {
            // The add menu closes before the prompt; a blank or cancelled name creates nothing.
            AddOpen = false;
            var name = TextPrompt.Show(Localization.Get("compact.pngName"), Localization.Get("compact.defaultPng"));
            if (!string.IsNullOrWhiteSpace(name)) await CreatePngAsync(name);
        });
    }
}
