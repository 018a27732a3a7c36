/*
 * Keeps the gesture workspace's observable state and the property-change hooks that pass UI edits
 * to Runtime and its settings. The hooks also raise notifications for dependent labels and
 * previews, and restart devices when a setting changes while running. The shared _sync flag marks
 * changes made by code: while it is set, most hooks skip writing settings or restarting devices.
 * Choosing a model closes the panels, may close output, hands the model to Runtime, then works out
 * camera use again under _sync. The commands at the end only forward to helper methods.
 */
using System.Drawing;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HybridVTube.App.Services;
using AlneVan.Core;
using HybridVTube.Core;
using HybridVTube.Tracking;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
namespace HybridVTube.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    public partial bool IsRecordingGesture { get; set; }

    [ObservableProperty]
    public partial bool ManualActions { get; set; }
    [ObservableProperty]
    public partial bool HelpOpen { get; set; }
    [ObservableProperty]
    public partial double FaceConfidence { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so bindings have something to read before
    /// tracking reports.
    /// </summary>
    [ObservableProperty]
    public partial double[] LiveFaceFeatures { get; set; } = [];
    [ObservableProperty]
    public partial double[] LiveUpperBodyFeatures { get; set; } = [];
    [ObservableProperty]
    public partial GestureParts LiveUpperBodyParts { get; set; } = GestureParts.None;

    partial void OnCameraPreviewOpenChanged(bool value) => UpdateCameraPreviewRequest();
    partial void OnSelectedGestureCardChanged(GestureCard? value)
    {
        // The check avoids a redundant set; OnSelectedGestureChanged sets the card in turn, and
        // the two hooks settle after one round because the values already match.
        if (value is not null && SelectedGesture != value.Gesture) SelectedGesture = value.Gesture;
    }

    partial void OnGesturePreviewFeaturesChanged(double[] value)
    {
        // Both preview properties depend on these features, so both are raised together.
        OnPropertyChanged(nameof(BodyPreviewFeatures));
        OnPropertyChanged(nameof(BodyPreviewParts));
    }

    partial void OnReplayPositionChanged(double value) => UpdateGestureReplay();

    partial void OnSelectedModelChanged(AvatarModel? value)
    {
        // A set _sync means the selection came from code. An unsupported or null model leaves all
        // state as it was.
        if (_sync || value is null || !Supported(value)) return;
        // Each assignment runs its own hook; GestureOpen going false also cancels recording and
        // practice.
        GestureOpen = TrackingOpen = CameraPreviewOpen = false;
        _deletedGesture = null;
        CanUndoGestureDelete = false;
        // Output is closed only when it is open and the new model cannot output.
        if (_output is not null && !CanOutput(value))
        {
            _output.Close();
            Message = _outputPlanMessage();
        }
        // Captured before UseCamera is worked out again, so face tracking starts below only when
        // the camera was not already in use.
        var wasFaceRunning = UseCamera;
        // Picture models take no face data, so local face tracking is stopped without awaiting.
        if (value.Type == ModelType.SimplePng) _ = Runtime.Face.StopAsync();
        SpriteCatalog.Migrate(value);
        Runtime.SetModel(value);
        // _sync keeps OnUseCameraChanged from writing CameraEnabled back or restarting devices.
        // The finally block clears the flag even if the assignment throws.
        _sync = true;
        try { UseCamera = IsLive2DModel && Runtime.Settings.Tracking.CameraEnabled; }
        finally { _sync = false; }
        CameraAvailabilityChanged?.Invoke();
        if (Runtime.Running && UseCamera && !wasFaceRunning)
            _ = Runtime.Face.StartAsync(Camera?.Id);
    }
    partial void OnMicrophoneChanged(AudioDevice? value)
    {
        // During _sync the list is being refilled: clearing it makes the picker hand back null,
        // which must not erase the saved device before it is looked up; the refill stores the choice.
        if (!_sync) Runtime.Settings.MicrophoneId = value?.Id;
        if (!_sync && Running) _ = RestartDevices();
    }
    partial void OnCameraChanged(AudioDevice? value)
    {
        // Same pattern as the microphone, but a restart happens only when the camera is in use.
        if (!_sync) Runtime.Settings.CameraId = value?.Id;
        if (!_sync && Running && UseCamera) _ = RestartDevices();
    }

    partial void OnSelectedLanguageChanged(LanguageOption? value)
    {
        // A null selection is ignored, so the current language stays in effect.
        if (value is null) return;
        SetHostLanguage?.Invoke(value.Code);
        Runtime.Settings.Language = value.Code;
        Localization.SetLanguage(value.Code);
    }

    /// <summary>
    /// Null selection gives false; otherwise true only if its file is among the active expressions.
    /// </summary>
    partial void OnSelectedExpressionChanged(Live2DAction? value) => ExpressionActive = value is not null && _activeExpressions.Contains(value.File);

    partial void OnSelectedOutputSizeChanged(OutputSize? value)
    {
        if (value is null) return;
        Runtime.Settings.Output.Width = value.Width;
        Runtime.Settings.Output.Height = value.Height;
    }

    partial void OnUseCameraChanged(bool value)
    {
        // Setting true on a non-Live2D model reverts to false. That re-enters this hook with
        // false, which sets Runtime.UseCamera to false and stops at the next check.
        if (value && !IsLive2DModel) { UseCamera = false; return; }
        Runtime.UseCamera = value;
        // Runtime.UseCamera is updated even under _sync; the saved setting changes only for user
        // edits on Live2D models.
        if (_sync || !IsLive2DModel) return;
        Runtime.Settings.Tracking.CameraEnabled = value;
        Runtime.Touch();
        if (Running) _ = RestartDevices();
    }
    partial void OnRunningChanged(bool value) => OnPropertyChanged(nameof(StartLabel));
    partial void OnMutedChanged(bool value) { Runtime.Muted = value; Runtime.Audio.Muted = value; }
    partial void OnPreviewPausedChanged(bool value) => PreviewPauseChanged?.Invoke(value);
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsIdle));
    partial void OnOutputOpenChanged(bool value) => OnPropertyChanged(nameof(OutputLabel));
    partial void OnExpressionActiveChanged(bool value) => OnPropertyChanged(nameof(ExpressionLabel));
    partial void OnSimulationChanged(bool value) => Runtime.Simulation = value;
    partial void OnVoiceChanged(double value) => Runtime.SimVoice = value;
    partial void OnMouthChanged(double value) => Runtime.SimMouth = value;
    partial void OnTiltChanged(double value) => Runtime.SimRoll = value;
    partial void OnSmileChanged(double value) => Runtime.SimSmile = value;
    partial void OnBlinkChanged(bool value) => Runtime.SimBlink = value;
    partial void OnVoiceMeterChanged(double value) => OnPropertyChanged(nameof(MeterLabel));
    partial void OnLoudThresholdChanged(double value)
    {
        OnPropertyChanged(nameof(LoudLabel));
        if (_sync || Model is null) return;
        // The stored value is clamped while the property keeps its raw value: 50 is stored as 100,
        // and 1500 as 1000.
        Model.SpriteTracking.LoudThreshold = Math.Clamp(value, 100, 1000);
        Runtime.Touch();
    }

    partial void OnEffectIntensityChanged(double value)
    {
        if (_sync || Model is null) return;
        // Clamped to 0–1, so 1.3 is stored as 1.
        Model.Procedural.Intensity = Math.Clamp(value, 0, 1);
        Runtime.Touch();
    }

    partial void OnPlacementScaleChanged(double value)
    {
        if (_sync || Model is null) return;
        // Clamped to 0.1–4; Configure runs after the clamped scale is stored.
        Model.Presentation.Scale = Math.Clamp(value, .1, 4);
        Runtime.Touch();
        Runtime.Configure();
    }
    partial void OnGestureKindChanged(string value)
    {
        OnPropertyChanged(nameof(GestureTargets));
        // The targets depend on the kind, so the first target is picked, or the default when the
        // list is empty.
        GestureTarget = GestureTargets.FirstOrDefault();
    }
    partial void OnSelectedGestureChanged(LearnedGesture? value)
    {
        GestureEditName = value?.Name ?? "";
        // value may be null here (a cleared selection); then no action is bound.
        BoundGestureAction = GestureActionChoices.FirstOrDefault(a => a.Action.File == value?.File && a.Expression == value?.Expression);
        // Matched by reference; null when no card holds this gesture.
        SelectedGestureCard = GestureCards.FirstOrDefault(c => c.Gesture == value);
        if (value is not null) SetRecordParts(value.RequiredParts);
        // Rewinding runs UpdateGestureReplay only if the position was not already 0.
        ReplayPosition = 0;
        OnPropertyChanged(nameof(HasGestureSelection));
    }
    partial void OnGestureOpenChanged(bool value)
    {
        // The workspace and the camera preview are not shown together; the preview request is
        // refreshed either way.
        if (value) CameraPreviewOpen = false;
        UpdateCameraPreviewRequest();
        // Closing ends any recording and practice and clears the replace flag, so reopening starts
        // fresh.
        if (!value) { Runtime.GestureRecorder.Cancel(); Runtime.EndGesturePractice(); ShowGestureModel = false; _replacingGesture = false; }
        GestureWorkspaceRequested?.Invoke(value);
    }
    partial void OnGestureStatusChanged(string value) => OnPropertyChanged(nameof(GestureFooterStatus));
    partial void OnCanSaveGestureChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditGestureSetup));
        // Once a sample can be saved, the live body preview is turned off.
        if (value) ShowLiveBodyPreview = false;
    }
    partial void OnIsRecordingGestureChanged(bool value) => OnPropertyChanged(nameof(CanEditGestureSetup));
    partial void OnGestureSearchChanged(string value) => OnPropertyChanged(nameof(VisibleGestureCards));
    partial void OnMissingPartsHintChanged(string value) => OnPropertyChanged(nameof(GestureFooterStatus));
    partial void OnLiveUpperBodyFeaturesChanged(double[] value) => OnPropertyChanged(nameof(BodyPreviewFeatures));
    partial void OnLiveUpperBodyPartsChanged(GestureParts value)
    {
        OnPropertyChanged(nameof(BodyPreviewParts));
        OnPropertyChanged(nameof(HasLiveTracking));
    }
    partial void OnShowLiveBodyPreviewChanged(bool value)
    {
        OnPropertyChanged(nameof(BodyPreviewFeatures));
        OnPropertyChanged(nameof(BodyPreviewParts));
    }

    /// <summary>
    /// Each command only forwards to a helper method.
    /// </summary>
    [RelayCommand] private void OpenGestureWorkspace() => GestureOpen = true;
    [RelayCommand] private void ToggleGestureReplay() => ToggleGesturePlayback();
    [RelayCommand] private void PracticePendingGesture() => StartGesturePractice();
    [RelayCommand] private void PreviewGestureAction() => PreviewBoundGesture();
    [RelayCommand] private Task ApplyGestureBinding() => ChangeGestureAction();
    [RelayCommand] private void RerecordGesture() => RecordGestureSample();
    [RelayCommand] private Task UndoGestureDelete() => RestoreDeletedGesture();
}
