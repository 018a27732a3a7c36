/*
 * Derives what the main window shows from runtime tracking data: filtered gesture cards, preview
 * and status labels, face confidence, and which body parts a gesture recording should cover.
 * UpdatePresentationFrame and UpdateUpperBodyWorkspace treat a face frame or gesture snapshot as
 * live only while running with the camera on and the sample under 350 ms old, then write derived
 * values into observable properties. Part selection lives in a lazily built list of
 * GesturePartChoice objects that call NotifyRecordParts back, so RecordParts, its readiness and
 * its label are re-raised together. The quick expression and gesture card commands select an item
 * and then delegate to existing commands.
 */
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlneVan.Core;
using HybridVTube.Core;
using HybridVTube.Models;
using System.Windows;
using HybridVTube.App.Services;

namespace HybridVTube.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// An empty or whitespace search keeps every card; otherwise a card matches on name or target
    /// label, ignoring case under the current culture. The value is recomputed on each read and has
    /// no setter, so RefreshPresentation raises its change notice by hand.
    /// </summary>
    public IEnumerable<GestureCard> VisibleGestureCards => GestureCards.Where(c =>
        string.IsNullOrWhiteSpace(GestureSearch)
        || c.Name.Contains(GestureSearch, StringComparison.CurrentCultureIgnoreCase)
        || c.TargetLabel.Contains(GestureSearch, StringComparison.CurrentCultureIgnoreCase));

    public int GestureCount => LearnedGestures.Count;

    public string PreviewTitle => "Preview Model  (" + (IsLive2DModel ? "Live2D" : "PNG") + ")";

    private void RefreshPresentation()
    {
        // Builds a fresh item list on every call, marking an item active when its File is in
        // _activeExpressions.
        QuickExpressions = Expressions.Select(e => new QuickExpressionItem(e) { Active = _activeExpressions.Contains(e.File) }).ToList();
        // These computed properties cannot notify on their own, so they are raised together after
        // the list is replaced.
        foreach (string property in new[] { nameof(QuickExpressions), nameof(PreviewTitle), nameof(VisibleGestureCards), nameof(GestureCount) })
            OnPropertyChanged(property);
    }

    private void UpdatePresentationFrame()
    {
        FaceFrame? face = Runtime.Face.Latest;
        // A face frame counts only with confidence of at least 0.5 and an age under 350 ms; a
        // frame 400 ms old gives confidence 0 and null features.
        bool fresh = Running && UseCamera && face is not null && face.Confidence >= .5 && (DateTimeOffset.UtcNow - face.Timestamp).TotalMilliseconds < 350;
        // Scales confidence to a percentage, so 0.82 becomes 82.
        FaceConfidence = fresh ? face!.Confidence * 100 : 0;
        LiveFaceFeatures = fresh ? GestureFeatures.From(face!) : null;
        MemoryLabel = $"{Runtime.RamMb:0} MB";
        FpsLabel = IsLive2DModel ? $"FPS: {Runtime.RendererFps:0}" : "PNG · WPF";
    }

    [RelayCommand]
    private void QuickExpression(QuickExpressionItem? item)
    {
        if (item is null) return;
        // The selection is set before the toggle runs so the toggle acts on the clicked item.
        SelectedExpression = item.Action;
        ToggleExpressionCommand.Execute(null);
    }

    [RelayCommand]
    private void OpenGestureCard(GestureCard? card)
    {
        if (card is null) return;
        // Sets the gesture first so the workspace opens on the clicked card.
        SelectedGesture = card.Gesture;
        OpenGestureWorkspaceCommand.Execute(null);
    }
    /// <summary>
    /// Built once on first read, without None and All; each choice gets NotifyRecordParts as its
    /// change callback.
    /// </summary>
    public List<GesturePartChoice> PartChoices => _partChoices ??= Enum.GetValues<GestureParts>()
        .Where(p => p != GestureParts.None && p != GestureParts.All)
        .Select(p => new GesturePartChoice(p, NotifyRecordParts)).ToList();
    /// <summary>
    /// ORs together every selected part, giving None when nothing is selected.
    /// </summary>
    public GestureParts RecordParts => PartChoices.Where(p => p.Selected)
        .Aggregate(GestureParts.None, (a, p) => a | p.Part);
    /// <summary>
    /// Joins the localized names of each flag set in parts with " + ", skipping None and All.
    /// </summary>
    public static string PartsLabel(GestureParts parts) => string.Join(" + ",
        Enum.GetValues<GestureParts>().Where(p => p is not GestureParts.None and not GestureParts.All && (parts & p) != 0)
            .Select(p => Localization.Get("body.part." + p)));
    public bool UpperBodyEnabled
    {
        get => Runtime.Settings.Tracking.UpperBodyEnabled;
        set
        {
            // Turning tracking on or off clears upper-body data, cancels any pending recording and
            // ends practice, so none of them carries over the switch. The save is started without
            // being awaited.
            Runtime.Settings.Tracking.UpperBodyEnabled = value;
            Runtime.Face.SetUpperBody(value);
            Runtime.UpperBody.Clear();
            Runtime.GestureRecorder.Cancel();
            Runtime.EndGesturePractice();
            OnPropertyChanged();
            PersistTrackingAsync();
        }
    }
    /// <summary>
    /// Needs at least one selected part, a snapshot reporting every selected part as available, and
    /// a snapshot age under 350 ms.
    /// </summary>
    public bool RecordPartsReady => RecordParts != GestureParts.None && Runtime.GestureInput is { } input && (input.Available & RecordParts) == RecordParts && DateTimeOffset.UtcNow - input.Timestamp < TimeSpan.FromMilliseconds(350);
    public string RecordScopeLabel => PartsLabel(RecordParts);
    public double[]? BodyPreviewFeatures => ShowLiveBodyPreview ? LiveUpperBodyFeatures : GesturePreviewFeatures;
    /// <summary>
    /// Without the live preview, shows the pending recording's parts, then the selected gesture's,
    /// then Face.
    /// </summary>
    public GestureParts BodyPreviewParts => ShowLiveBodyPreview
        ? LiveUpperBodyParts
        : (Runtime.GestureRecorder.Pending ?? SelectedGesture)?.RequiredParts ?? GestureParts.Face;
    public bool HasLiveTracking => LiveUpperBodyParts != GestureParts.None;
    /// <summary>
    /// The missing-parts hint appears only when idle, not recording and unable to save; otherwise
    /// the gesture status is shown.
    /// </summary>
    public string GestureFooterStatus => !IsRecordingGesture && !CanSaveGesture && Runtime.GestureRecorder.State == "Idle" ? MissingPartsHint : GestureStatus;
    private void RefreshBodyLanguage()
    {
        // Reads the backing field so refreshing labels does not force the list to be built.
        if (_partChoices is not null)
            foreach (GesturePartChoice part in _partChoices)
                part.RefreshLabel();
        NotifyRecordParts();
    }
    private void NotifyRecordParts()
    {
        OnPropertyChanged(nameof(RecordParts));
        OnPropertyChanged(nameof(RecordPartsReady));
        OnPropertyChanged(nameof(RecordScopeLabel));
    }
    public void SetRecordParts(GestureParts parts)
    {
        // Parts absent from the mask are deselected, so this replaces the selection rather than
        // adding to it.
        foreach (GesturePartChoice part in PartChoices)
            part.Selected = (parts & part.Part) != 0;
    }
    /// <summary>
    /// Falls back to Face when there is no gesture input.
    /// </summary>
    [RelayCommand] private void SelectVisibleParts() => SetRecordParts(Runtime.GestureInput?.Available ?? GestureParts.Face);
    [RelayCommand] private void SelectFaceOnly() => SetRecordParts(GestureParts.Face);
    [RelayCommand] private void SelectAllParts() => SetRecordParts(GestureParts.All);
    private void UpdateUpperBodyWorkspace()
    {
        GestureSnapshot? live = Runtime.GestureInput;
        bool fresh = Running && UseCamera && live is not null
                     && (DateTimeOffset.UtcNow - live.Timestamp).TotalMilliseconds < 350;
        LiveUpperBodyParts = fresh ? live!.Available : GestureParts.None;
        LiveUpperBodyFeatures = fresh ? live!.Features : null;
        foreach (GesturePartChoice part in PartChoices)
            part.Present = (LiveUpperBodyParts & part.Part) != 0;
        // Keeps the selected parts that are not live; when every selected part is live the result
        // is None and the hint reads ready.
        GestureParts missing = RecordParts & ~LiveUpperBodyParts;
        MissingPartsHint = RecordParts == GestureParts.None
            ? Localization.Get("body.chooseParts")
            : missing != GestureParts.None
                ? Localization.Format("body.missing", PartsLabel(missing))
                : Localization.Get("body.ready");
        // Uses the "Off" key while upper body is disabled, and appends FPS and inference time only
        // in the "Ready" state.
        BodyStatus = Localization.Get("body.state." +
                                      (UpperBodyEnabled ? Runtime.UpperBody.State : "Off")) +
                     (Runtime.UpperBody.State == "Ready"
                         ? $" · {Runtime.UpperBody.Fps:0} FPS · {Runtime.UpperBody.InferenceMs:0} ms"
                         : "");
        // Readiness depends on snapshot age, so it is re-raised on every update even when the
        // selection is unchanged.
        OnPropertyChanged(nameof(RecordPartsReady));
    }

    /// <summary>
    /// The toolkit generates a notifying public property for each of these fields.
    /// </summary>
    [ObservableProperty] private BitmapSource? cameraImage;
    [ObservableProperty] private bool cameraPreviewOpen;
    [ObservableProperty] private GestureCard? selectedGestureCard;
    [ObservableProperty] private GestureActionChoice? boundGestureAction;
    [ObservableProperty] private double[]? gesturePreviewFeatures;
    [ObservableProperty] private double replayPosition;
    [ObservableProperty] private bool showGestureModel = true;
    [ObservableProperty] private bool canUndoGestureDelete;
    [ObservableProperty] private bool hasLiveFace;
    [ObservableProperty] private double liveBlink;
    [ObservableProperty] private double liveMouth;
    [ObservableProperty] private double liveSmile;
    [ObservableProperty] private double recordingRemaining;
    [ObservableProperty] private AvatarModel? selectedModel;
    [ObservableProperty] private AudioDevice? microphone;
    [ObservableProperty] private AudioDevice? camera;
    [ObservableProperty] private LanguageOption? selectedLanguage;
    [ObservableProperty] private Live2DAction? selectedMotion;
    [ObservableProperty] private Live2DAction? selectedExpression;
    [ObservableProperty] private OutputSize selectedOutputSize = null!;
    [ObservableProperty] private bool useCamera;
}
