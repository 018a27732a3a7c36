/*
 * Holds the state the other parts of MainViewModel share and the gesture workspace helpers built
 * on it. Most model-facing properties read Runtime.Model on each access, so they follow whichever
 * model the runtime holds. UpdateGestureWorkspace runs per frame: it sets the recording step, the
 * live face values and the replay position, and UpdateGestureReplay turns that position into the
 * sample to show. Gesture edits reset the recognizer, call Runtime.Touch and rebuild the cards
 * before awaiting Runtime.SaveAsync.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using HybridVTube.App.Controls;
using HybridVTube.App.Services;
using HybridVTube.App.Views;
using HybridVTube.Core;

namespace HybridVTube.App.ViewModels;

/// <summary>The members the other parts of MainViewModel share: runtime, model views, fields and gesture workspace.</summary>
public partial class MainViewModel : ObservableObject
{
    public AppRuntime Runtime { get; }
    public AvatarModel? Model => Runtime.Model;
    /// <summary>
    /// The attribute tells the compiler Model is non-null once IsPng is true, so callers can use
    /// Model without a further null check.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Model))] public bool IsPng => Model?.Type == ModelType.SimplePng;
    public bool IsLive2DModel => Model?.Type == ModelType.Live2D;
    public bool HasModel => Model is not null;
    public List<Live2DAction> Motions => Model?.Live2D?.Motions ?? [];
    public IReadOnlyList<LanguageOption> Languages => Localization.Languages;
    public IReadOnlyList<OutputSize> OutputSizes { get; } = [new(640, 480), new(800, 800), new(1280, 720), new(1920, 1080), new(2560, 1440), new(3840, 2160)];
    public bool IsIdle => !IsBusy;
    public bool HasGestureSelection => SelectedGesture is not null;
    /// <summary>
    /// Setup is locked both while a recording runs and while a finished recording waits to be
    /// saved.
    /// </summary>
    public bool CanEditGestureSetup => !IsRecordingGesture && !CanSaveGesture;
    public List<GestureCard> GestureCards => _gestureCards;
    /// <summary>
    /// A new list is built on every read: all motions first, then all expressions, with the bool
    /// marking expressions and the label made of the localized kind and the action name.
    /// </summary>
    public List<GestureActionChoice> GestureActionChoices => Motions.Select(m => new GestureActionChoice(m, false, Localization.Get("gesture.kind.Motion") + " · " + m.Name))
        .Concat(Expressions.Select(e => new GestureActionChoice(e, true, Localization.Get("gesture.kind.Expression") + " · " + e.Name))).ToList();
    public event Action<bool>? GestureWorkspaceRequested;

    private bool _sync;
    private OutputWindow? _output;
    private PngBrowserOutput? _pngBrowser;
    private string? _faceRigModelId;
    private bool _smirkSupported, _irisSupported;
    private double _lastTelemetry;
    private readonly Func<bool> _canUseLive2DOutput;
    private readonly Func<string> _outputPlanMessage;
    private List<GesturePartChoice>? _partChoices;
    private LearnedGesture? _deletedGesture;
    private bool _replacingGesture;
    private string? _replacementGestureId;

    private void ReceiveCameraPreview(string dataUrl) => CameraImage = DataUrlImage(dataUrl);

    /// <summary>The picture of a data URL (camera preview, expression portrait), decoded at once and frozen.</summary>
    internal static BitmapImage DataUrlImage(string dataUrl)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Everything after the first comma is decoded as base64; OnLoad makes EndInit read the
        // stream fully, and Freeze then lets the image cross threads.
        image.StreamSource = new MemoryStream(Convert.FromBase64String(dataUrl[(dataUrl.IndexOf(',') + 1)..]));
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void RebuildGestureCards()
    {
        // A card names its bound action by matching File in the expression or motion list, falling
        // back to the raw file; gestures with no samples get no thumbnail.
        _gestureCards = LearnedGestures.Select(g => new GestureCard(g, (g.Expression ? Expressions : Motions).FirstOrDefault(a => a.File == g.File)?.Name ?? g.File,
            g.Samples.Count > 0 ? UpperBodyIllustration.Thumbnail(g.Samples, g.RequiredParts) : null)).ToList();
        // The list is replaced rather than changed, so each property that reads it is raised by
        // hand.
        foreach (var name in new[] { nameof(GestureCards), nameof(VisibleGestureCards), nameof(GestureCount) }) OnPropertyChanged(name);
    }

    /// <summary>Runs each frame: body parts in view, the recording step and countdown, the live face values and the replay.</summary>
    private void UpdateGestureWorkspace()
    {
        UpdateUpperBodyWorkspace();
        var recorder = Runtime.GestureRecorder;
        // A pending recording shows the Save step, a busy recorder shows Recording, and anything
        // else shows Pose.
        GestureStep = Localization.Get("gesture.step." + (recorder.Pending is not null ? "Save" : recorder.Busy ? "Recording" : "Pose"));
        RecordingRemaining = recorder.Busy ? recorder.SecondsRemaining : 0;
        var face = Runtime.Face.Latest;
        // The face counts as live only while running with the camera on, confidence at least 0.5
        // and a sample under 350 ms old; a 400 ms old sample zeroes blink, mouth and smile.
        HasLiveFace = Running && UseCamera && face is { Confidence: >= .5 } && (DateTimeOffset.UtcNow - face.Timestamp).TotalMilliseconds < 350;
        LiveBlink = HasLiveFace ? (face!.BlinkLeft + face.BlinkRight) / 2 : 0;
        LiveMouth = HasLiveFace ? face!.Mouth : 0;
        LiveSmile = HasLiveFace ? face!.Smile : 0;
        // Elapsed seconds divided by the duration (at least 1) wrap into 0–1: Duration 4 at 10,000
        // ms gives 2.5, so position 0.5.
        if (GestureOpen && ReplayPlaying && (recorder.Pending ?? SelectedGesture) is { } shown)
            ReplayPosition = Environment.TickCount64 / 1000.0 / Math.Max(1, shown.Duration) % 1;
    }

    /// <summary>The camera page sends pictures only while the camera preview or the gesture workspace is open.</summary>
    private void UpdateCameraPreviewRequest() => Runtime.Face.SetPreview(CameraPreviewOpen || GestureOpen);

    /// <summary>Shows the sample at ReplayPosition (0–1) of the pending recording, else of the selected gesture.</summary>
    private void UpdateGestureReplay()
    {
        var samples = (Runtime.GestureRecorder.Pending ?? SelectedGesture)?.Samples;
        // The index is round(position × (count − 1)): with 11 samples and 0.5 that is sample 5;
        // the clamp keeps it in range.
        GesturePreviewFeatures = samples is { Count: > 0 } ? samples[(int)Math.Round(Math.Clamp(ReplayPosition, 0, 1) * (samples.Count - 1))] : null;
    }

    private void ToggleGesturePlayback() => ReplayPlaying = !ReplayPlaying;

    private void StartGesturePractice()
    {
        // The pending recording wins over the selected gesture, as in the replay.
        if ((Runtime.GestureRecorder.Pending ?? SelectedGesture) is not { } gesture) return;
        Runtime.StartGesturePractice(gesture);
        Message = Localization.Get("gesture.practice");
    }

    private void PreviewBoundGesture()
    {
        // The Expression flag picks the command name, and the action file is its only argument.
        if (BoundGestureAction is { } choice) Runtime.Command(choice.Expression ? "live2dExpression" : "live2dMotion", [choice.Action.File]);
    }

    private Task ChangeGestureAction() => Run(async () =>
    {
        if (SelectedGesture is not { } gesture || BoundGestureAction is not { } choice) return;
        gesture.File = choice.Action.File;
        gesture.Expression = choice.Expression;
        Runtime.GestureRecognizer.Reset(); Runtime.Touch(); RebuildGestureCards();
        await Runtime.SaveAsync();
        Message = Localization.Get("compact.saved");
    });

    private void RecordGestureSample() => BeginGestureRecording(true);

    private Task RestoreDeletedGesture() => Run(async () =>
    {
        // Undo needs both a held deleted gesture and a Live2D section to put it back into.
        if (_deletedGesture is not { } gesture || Model?.Live2D is not { } live) return;
        live.LearnedGestures.Add(gesture);
        // The held gesture is cleared so the same deletion cannot be undone twice.
        _deletedGesture = null; CanUndoGestureDelete = false;
        Runtime.GestureRecognizer.Reset(); Runtime.Touch(); RefreshLearnedGestures();
        SelectedGesture = gesture;
        await Runtime.SaveAsync();
    });
}
