/*
 * Drives a WPF voice changer screen. It holds the working voice settings and the selected voice
 * profile, exposes them as bindable properties, sliders, toggles and commands, and pushes each
 * settings change to the shared audio session. Its commands start or stop live conversion, record
 * and render short audition samples, process whole files, import AI models and set up the AI
 * runtime. The Busy, FileBusy and ImportBusy flags and the audition flag gate one another through
 * the command predicates, which RefreshCommands re-evaluates. App settings live in one shared
 * SettingsState record that is replaced by `with` copies, and a 100 ms dispatcher timer polls
 * levels, recording and playback state until DisposeAsync cancels work, saves settings and
 * releases audio resources.
 */
using AlneVan.Audio;
using AlneVan.Core;
using AlneVan.Recording;
using AlneVan.RVC;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace AlneVan.UI;

public sealed partial class VoiceChangerViewModel : Observable, IAsyncDisposable
{
    private readonly AudioSession _session;
    private readonly IRecordingService _recording;
    private readonly PlaybackService _playback;
    private readonly ISettingsStore _store;
    private readonly SettingsState _state;
    private readonly IVoiceModelService _models;
    private readonly IVoiceEngineFactory _engines;
    private readonly IDialogService _dialogs;
    private readonly IAppLog _log;
    /// <summary>
    /// Calls Tick every 100 ms at background priority on the dispatcher of the thread that built
    /// this view model; OnFaulted and OnMonitorFaulted also use its Dispatcher to get back onto
    /// that thread.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Holds every slider from all groups in build order, so ApplyVoice can re-raise each Value and
    /// RefreshLocalizedText can re-raise each label, whichever group the slider is in.
    /// </summary>
    private readonly List<SliderParameter> _allParameters = new();
    private readonly VoiceModuleOptions _options;
    private readonly IAiRuntimeInstaller? _runtimeInstaller;
    /// <summary>
    /// Non-basic profiles from the model library. PopulateVoices lists only those whose model file
    /// still exists on disk.
    /// </summary>
    private List<VoiceProfile> _aiProfiles = new();
    /// <summary>
    /// Basic profiles stored in the library. In PopulateVoices they replace a built-in catalogue
    /// voice that has the same Id.
    /// </summary>
    private List<VoiceProfile> _customBasic = new();
    /// <summary>
    /// Counts timer ticks, so that every tenth tick (about once a second) re-evaluates every
    /// command's can-execute state.
    /// </summary>
    private int _ticks;
    /// <summary>
    /// The working voice settings. Apart from the initial load, ApplyVoice is the only writer, so
    /// slider, toggle and session updates stay in step.
    /// </summary>
    private VoiceSettings _voice = new();
    private VoiceProfile? _selected;
    private string _search = "";
    private string _category = "All";
    private bool _running;
    private bool _busy;
    private bool _fileBusy;
    private string _message = "";
    /// <summary>
    /// Pairs the playback end of a virtual cable with its capture end. Live output goes to Cable in
    /// hosted routing, and the mic test listens on Receiver.
    /// </summary>
    private (AudioDevice Cable, AudioDevice Receiver)? _streamingCable;
    /// <summary>
    /// The cable pairs found at the last device enumeration. SelectedStreamingMicId accepts only
    /// receivers from this array.
    /// </summary>
    private (AudioDevice Cable, AudioDevice Receiver)[] _streamingCables = Array.Empty<(AudioDevice Cable, AudioDevice Receiver)>();
    private string _streamingMicStatus = "";
    /// <summary>
    /// Cancels a running virtual-mic test. The Running setter cancels it when live conversion
    /// stops.
    /// </summary>
    private CancellationTokenSource? _streamingMicTest;
    /// <summary>
    /// Cancelled only in DisposeAsync. Every long-running operation uses this token or a source
    /// linked to it, so closing the view model stops them all.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource? _fileCancellation;
    /// <summary>
    /// The single preparation loop. QueuePreparation starts a new one only after this one
    /// completes, so preparation requests never overlap.
    /// </summary>
    private Task _prepareTask = Task.CompletedTask;
    private Task? _fileTask;
    private Task _switchTask = Task.CompletedTask;
    private Task? _modelTask;
    /// <summary>
    /// The latest voice asked for by QueuePreparation. PrepareSelectionAsync takes it and clears it
    /// on each pass, so only the newest request is prepared.
    /// </summary>
    private VoiceProfile? _prepareWanted;
    private CancellationTokenSource? _importCancellation;
    private string _importStatus = "";
    private string _importName = "";
    private string _license = "";
    private bool _importBusy;
    private bool _preparingVoice;
    private string? _preparingVoiceId;
    private string _rename = "";
    private string? _recentFile;
    /// <summary>
    /// The model and index files chosen in the import form but not yet imported. Each is null when
    /// nothing is chosen.
    /// </summary>
    private string? _pendingModelPath;
    private string? _pendingIndexPath;
    private string _latency = "— ms";
    private string _recordingTime = "00:00";
    private string _playbackTime = "00:00 / 00:00";
    private double _progress;
    private double _inputLevel;
    private double _outputLevel;
    /// <summary>
    /// True while UpdatePlaybackState copies the player position into PlaybackPosition, so that the
    /// setter does not seek the player back to the position it just reported.
    /// </summary>
    private bool _seeking;
    private double _playbackPosition;
    private bool _modelPermission;
    /// <summary>
    /// When true, the preview is the exported file in RecentFile. When false, it is the recorded or
    /// rendered audition.
    /// </summary>
    private bool _previewFromFile;
    /// <summary>
    /// The IsRecording value seen on the previous tick. Tick compares against it to refresh preview
    /// state once per change.
    /// </summary>
    private bool _lastRecording;
    private bool _auditionActive;
    /// <summary>
    /// The voice that was selected when the audition started. It is kept so the sample is rendered
    /// with that voice even if the selection changes meanwhile.
    /// </summary>
    private VoiceProfile? _auditionVoice;
    /// <summary>
    /// The processed audition. While it is set, PreviewAudio plays and measures it instead of the
    /// raw recording.
    /// </summary>
    private PreviewRecordingService? _renderedAudition;
    /// <summary>
    /// Non-null only while RenderAuditionAsync runs. It backs IsRenderingAudition, and the cancel
    /// command cancels it.
    /// </summary>
    private CancellationTokenSource? _auditionRender;
    private Task _auditionTask = Task.CompletedTask;
    /// <summary>
    /// A fixed 128-bin waveform. A new array is assigned on every update so that bindings see a
    /// changed reference.
    /// </summary>
    private float[] _previewWaveform = new float[128];
    private bool _disposed;
    private const string AiListenHeadphones = "Set headphones as your Windows default output to hear AI voices without speaker feedback.";
    private const string StreamingCableUnavailable = "Install VB-CABLE once to send your changed voice to other apps. Recording and sample playback are available here.";
    /// <summary>
    /// The Id of the voice whose live AI session StartAsync is creating. It counts as loading in
    /// LoadingVoiceIds and StateLabel.
    /// </summary>
    private string? _initializingVoiceId;
    private bool _startingAi;

    public UiText Text { get; } = new();
    /// <summary>
    /// Playback and waveform read from the rendered audition when one exists, and otherwise from
    /// the raw recording.
    /// </summary>
    private IRecordingService PreviewAudio => _renderedAudition ?? _recording;
    private AppSettings Config => _state.Current;
    /// <summary>
    /// Uses a two-language fallback when the host supplies no language list.
    /// </summary>
    public IReadOnlyList<LanguageChoice> Languages => _options.HostLanguages
        ?? new[] { new LanguageChoice("vi", "Tiếng Việt"), new LanguageChoice("en", "English") };
    /// <summary>
    /// With no host delegate, imports are allowed. A host can restrict imports by plan through this
    /// delegate.
    /// </summary>
    public bool CanImportModels => _options.CanImportModels?.Invoke() ?? true;
    public bool UploadRequiresPro => !CanImportModels;

    /// <summary>Re-evaluates host capabilities after login, restore or plan changes.</summary>
    public void RefreshPlan()
    {
        // Both import properties derive from the host delegate, so they are re-raised and the
        // commands re-checked after a plan change.
        Raise(nameof(CanImportModels));
        Raise(nameof(UploadRequiresPro));
        RefreshCommands();
    }

    public void ApplyLanguage(string language)
    {
        // Returns early for the current language, so the settings record is not replaced and the
        // texts are not re-raised needlessly.
        if (Text.Language == language)
        {
            return;
        }
        Text.Language = language;
        // Stores the language in the shared settings so it is saved with the other settings.
        _state.Current = Config with { Language = Text.Language };
        RefreshLocalizedText();
    }

    private bool EnsureModelImport()
    {
        if (CanImportModels)
        {
            return true;
        }
        // Shows the host's plan message when it has one, and otherwise a default one. Callers then
        // stop the import.
        Message = _options.ImportPlanMessage?.Invoke() ?? "Importing voice models requires Pro or Premium.";
        return false;
    }

    public string Language
    {
        get => Text.Language;
        set
        {
            // The host hears of the change first. ApplyLanguage then skips the work if the
            // language has not changed.
            _options.SetHostLanguage?.Invoke(value);
            ApplyLanguage(value);
        }
    }
    public bool CanSetUpRuntime => _options.AllowRuntimeSetup;
    /// <summary>
    /// Checks the disk on every read: the Python executable file and the runtime root folder must
    /// both exist.
    /// </summary>
    public bool AiRuntimeConfigured => File.Exists(Config.PythonPath) && Directory.Exists(Config.RvcRoot);
    public bool NeedsAiSetup => !AiRuntimeConfigured;
    /// <summary>
    /// The setup panel appears only without a host-provided payload, for an AI voice, with no
    /// runtime configured yet, and when setup is allowed.
    /// </summary>
    public bool ShowAiSetup => _options.PrepareBundledPayload is null && IsAi && NeedsAiSetup && CanSetUpRuntime;
    public string VoicePayloadStatus => _voicePayloadStatus;
    public bool HasVoicePayloadStatus => _voicePayloadStatus.Length > 0;
    public bool VoicePayloadFailed => _voicePayloadFailed;
    public ICommand RetryVoicePayloadCommand { get; }
    public ICollectionView VoiceView { get; }
    /// <summary>
    /// A new array on each read. UpdateCategoryChoices adds the choices that are missing from it.
    /// </summary>
    public string[] Categories => new[] { "All", "Male", "Female" };
    public VoiceCollection<VoiceProfile> Voices { get; } = new VoiceCollection<VoiceProfile>();
    public ObservableCollection<AudioDevice> InputDevices { get; } = new();
    public ObservableCollection<AudioDevice> OutputDevices { get; } = new();
    /// <summary>Microphone choices users can select in the host platform, such as Discord or OBS.</summary>
    public ObservableCollection<AudioDevice> StreamingMicrophones { get; } = new();
    public ObservableCollection<ChoiceItem> CategoryChoices { get; } = new();
    public AiQuality[] QualityProfiles { get; } = Enum.GetValues<AiQuality>();
    public ChoiceItem[] QualityChoices { get; }
    public ChoiceItem[] CleanupChoices { get; }
    public ObservableCollection<SliderParameter> MainParameters { get; } = new();
    public ObservableCollection<SliderParameter> EqParameters { get; } = new();
    public ObservableCollection<SliderParameter> AdvancedEq { get; } = new();
    public ObservableCollection<SliderParameter> NoiseParameters { get; } = new();
    public ObservableCollection<SliderParameter> EffectParameters { get; } = new();
    public ObservableCollection<SliderParameter> AiParameters { get; } = new();
    public ObservableCollection<ToggleParameter> Effects { get; } = new();
    public bool ImportBusy { get => _importBusy; private set { Set(ref _importBusy, value); RefreshCommands(); } }
    public string ImportStatus { get => _importStatus; private set => Set(ref _importStatus, value); }
    /// <summary>
    /// The label is looked up through Text on each read, so it follows the current language.
    /// </summary>
    public string PreparationLabel => Text[_preparingVoice ? "Preparing AI voice…" : "Ready"];
    /// <summary>
    /// Gathers the Ids now loading. The wanted voice counts only while a preparation is running.
    /// For example, preparing "a" with "b" queued and nothing initializing gives ["a", "b"]; "a"
    /// preparing with "a" wanted again gives ["a"] after Distinct.
    /// </summary>
    public string[] LoadingVoiceIds => new[] { _preparingVoiceId, _initializingVoiceId, _preparingVoiceId is not null ? _prepareWanted?.Id : null }
        .OfType<string>().Distinct().ToArray();
    public bool IsSelectedVoiceLoading => SelectedVoice is not null && LoadingVoiceIds.Contains(SelectedVoice.Id);
    public bool IsStartingAi => _startingAi;
    public string SelectedVoiceName => SelectedVoice is null ? Text["Select a voice"] : Text.Translate(SelectedVoice.DisplayName);
    /// <summary>
    /// Counts the voices that pass the current search and category filter, not the whole
    /// collection.
    /// </summary>
    public string VoiceCountLabel => string.Format(Text["{0} voices"], VoiceView.Cast<VoiceProfile>().Count());
    public ICommand EditVoiceCommand { get; }
    public ICommand CancelImportCommand { get; }
    public string CleanupLevel
    {
        // Suppression at 0.95 or above shows as Strong. The setter writes 1.0 for Strong and 0.85
        // for anything else, so a slider value of 0.9 reads back as Standard.
        get => _voice.Suppression >= .95f ? "Strong" : "Standard";
        set
        {
            ApplyVoice(_voice with { Suppression = value == "Strong" ? 1f : .85f });
            Raise(nameof(CleanupLevel));
        }
    }
    public ICommand StartCommand { get; } public ICommand DetailsCommand { get; } public ICommand ResetCommand { get; }
    public ICommand RefreshDevicesCommand { get; } public ICommand ToggleListenCommand { get; } public ICommand GetVirtualCableCommand { get; }
    /// <summary>Verifies that processed audio actually reaches the virtual microphone.</summary>
    public ICommand TestStreamingMicCommand { get; }
    public ICommand RecordCommand { get; } public ICommand StopRecordingCommand { get; } public ICommand ClearPreviewCommand { get; } public ICommand ProcessFileCommand { get; } public ICommand CancelFileCommand { get; }
    public ICommand ImportModelCommand { get; } public ICommand QuickImportModelCommand { get; } public ICommand ChooseModelFileCommand { get; } public ICommand ChooseIndexFileCommand { get; } public ICommand ClearIndexFileCommand { get; } public ICommand FindModelsCommand { get; }
    public ICommand AttachIndexCommand { get; } public ICommand RemoveModelCommand { get; } public ICommand RenameVoiceCommand { get; } public ICommand SaveSettingsCommand { get; }
    public ICommand EqPresetCommand { get; } public ICommand ChooseRuntimeCommand { get; } public ICommand PrepareRuntimeCommand { get; } public ICommand DismissMessageCommand { get; }
    public ICommand PreviewCommand { get; } public ICommand CancelAuditionRenderCommand { get; } public ICommand SaveVoiceTuningCommand { get; }
    /// <summary>
    /// Builds the choice lists and the filtered voice view, wires each command to its action and
    /// can-execute predicate, builds the sliders and toggles, subscribes to session faults and
    /// creates the poll timer. Commands made with Command send their exceptions to HandleError.
    /// </summary>
    public VoiceChangerViewModel(AudioSession session, IRecordingService recording, PlaybackService playback, ISettingsStore store, SettingsState state, IVoiceModelService models, IVoiceEngineFactory engines, IDialogService dialogs, IAppLog log, VoiceModuleOptions? options = null, IAiRuntimeInstaller? runtimeInstaller = null)
    {
        _session = session; _recording = recording; _playback = playback; _store = store; _state = state; _models = models; _engines = engines; _dialogs = dialogs; _log = log; _options = options ?? new(); _runtimeInstaller = runtimeInstaller;
        // Each quality value and each cleanup level becomes a ChoiceItem that looks its label up
        // through Text.
        QualityChoices = QualityProfiles.Select(quality => new ChoiceItem(quality.ToString(), quality, Text)).ToArray();
        CleanupChoices = new[] { "Standard", "Strong" }.Select(level => new ChoiceItem(level, level, Text)).ToArray();
        UpdateCategoryChoices();
        VoiceView = CollectionViewSource.GetDefaultView(Voices);
        // A voice passes when the search is blank or appears, ignoring case, in its translated
        // name, raw name and category joined together, and it also matches the category filter.
        VoiceView.Filter = o => o is VoiceProfile p && (string.IsNullOrWhiteSpace(Search) || (Text.Translate(p.DisplayName) + p.DisplayName + p.Category).Contains(Search, StringComparison.OrdinalIgnoreCase)) && VoiceCatalog.MatchesCategory(p, Category);
        // One command both starts and stops. Starting needs a usable voice and is blocked while
        // busy, processing a file, auditioning or recording. Stopping is allowed whenever Running
        // is true and none of those block it.
        StartCommand = Command(async _ => { if (Running) await StopAsync(); else await StartAsync(); }, () => !Busy && !FileBusy && !_auditionActive && !IsRecording && (Running || (SelectedVoice?.CanUse ?? false)));
        // Opens the details view at the tab number given as the command parameter, or 5 when the
        // parameter is null.
        DetailsCommand = new RelayCommand(p => _dialogs.ShowDetails(this, int.Parse(p?.ToString() ?? "5")));
        // Goes through ApplyPreset, so the user's gains, mutes, bypass and noise settings survive
        // the reset.
        ResetCommand = new RelayCommand(_ => ApplyPreset(SelectedVoice?.RecommendedSettings ?? new VoiceSettings(), true));
        DismissMessageCommand = new RelayCommand(_ => Message = "");
        // Storing the task in _modelTask lets HasBackgroundWork and DisposeAsync see and await it.
        ChooseRuntimeCommand = Command(_ => _modelTask = ChooseRuntimeAsync(), () => CanSetUpRuntime && CanChangeRouting && !FileBusy);
        PrepareRuntimeCommand = Command(_ => _modelTask = PrepareRuntimeAsync(), () => ShowAiSetup && CanChangeRouting && !FileBusy);
        RetryVoicePayloadCommand = Command(_ => StartVoicePayloadAsync(), () => VoicePayloadFailed);
        RefreshDevicesCommand = Command(async _ => await RefreshDevicesAsync(), () => CanChangeRouting && !FileBusy);
        // Flips Monitoring through SetListenAsync. It is blocked during busy work, an audition or
        // a recording.
        ToggleListenCommand = Command(_ => SetListenAsync(!Monitoring), () => !Busy && !_auditionActive && !IsRecording);
        GetVirtualCableCommand = Command(_ => { Process.Start(new ProcessStartInfo("https://vb-audio.com/Cable/") { UseShellExecute = true }); return Task.CompletedTask; });
        TestStreamingMicCommand = Command(_ => TestStreamingMicAsync(), () => HasStreamingMic && Running && !Busy);
        // Begins or finishes an audition depending on IsRecording. In hosted routing recording is
        // disabled while live conversion runs.
        RecordCommand = Command(_ => _auditionTask = IsRecording ? FinishAuditionAsync() : BeginAuditionAsync(), () => !Busy && !FileBusy && (!HostedRouting || !Running) && (IsRecording || (SelectedVoice?.CanUse ?? false)));
        StopRecordingCommand = Command(_ => _auditionTask = FinishAuditionAsync(), () => !Busy && IsRecording);
        PreviewCommand = Command(async _ =>
        {
            // Stops a live session or audition first, then pauses, resumes or starts playback of
            // the sample.
            if (Running || _auditionActive) await StopAsync();
            if (_playback.IsPlaying) _playback.Pause();
            else if (_playback.IsLoaded) _playback.Resume();
            else PlayRecent();
            Raise(nameof(PreviewLabel)); Raise(nameof(PreviewStatus));
        }, () => !Busy && !FileBusy && (!HostedRouting || !Running) && HasPreview);
        // Order matters: the audition stops and the player is released before the rendered and raw
        // samples are deleted, and then the file preview is dropped and the state refreshed.
        ClearPreviewCommand = Command(async _ => { if (_auditionActive) await StopAsync(); _playback.Dispose(); await ClearRenderedAuditionAsync(); await _recording.ClearAsync(); _previewFromFile = false; RecentFile = null; RefreshPreviewState(); }, () => !Busy && !FileBusy && (HasPreview || _recording.HasPreview));
        // Cancels only the render token. RenderAuditionAsync then reports that the original
        // recording is still playable.
        CancelAuditionRenderCommand = new RelayCommand(_ => _auditionRender?.Cancel(), () => IsRenderingAudition);
        SaveVoiceTuningCommand = Command(_ => _modelTask = SaveVoiceTuningAsync(), () => IsAi && (SelectedVoice?.CanUse ?? false) && CanChangeRouting && !FileBusy);
        ProcessFileCommand = Command(_ => _fileTask = ProcessFileAsync(), () => CanChangeRouting && !FileBusy && (SelectedVoice?.CanUse ?? false));
        // Cancellation is cooperative: ProcessFileAsync catches the cancellation and reports it.
        CancelFileCommand = new RelayCommand(_ => _fileCancellation?.Cancel(), () => FileBusy);
        ChooseModelFileCommand = Command(_ => { ChooseModelFile(); return Task.CompletedTask; }, () => CanChangeRouting && !FileBusy);
        ChooseIndexFileCommand = Command(_ => { ChooseIndexFile(); return Task.CompletedTask; }, () => HasPendingModel && CanChangeRouting && !FileBusy);
        ClearIndexFileCommand = new RelayCommand(_ => { _pendingIndexPath = null; RefreshImportSelection(); }, () => HasPendingIndex && CanChangeRouting && !FileBusy);
        ImportModelCommand = Command(_ => _modelTask = ImportModelAsync(), () => HasPendingModel && CanChangeRouting && !FileBusy);
        QuickImportModelCommand = Command(_ => _modelTask = QuickImportModelAsync(), () => CanChangeRouting && !FileBusy);
        CancelImportCommand = new RelayCommand(_ => _importCancellation?.Cancel(), () => ImportBusy);
        EditVoiceCommand = Command(_ => _modelTask = EditVoiceAsync(), () => SelectedVoice is { IsBasic: false, ModelPath: not null } && !Busy && !FileBusy && !Running && !_auditionActive);
        // Opens a model catalogue page in the shell browser. Hosts that supply languages get their
        // own page; otherwise the "community" parameter picks one of two public pages.
        FindModelsCommand = Command(source =>
        {
            Process.Start(new ProcessStartInfo(_options.HostLanguages is not null
                ? "https://voicehub.example/voice"
                : source?.ToString() == "community"
                    ? "https://voice-models.com/"
                    : "https://huggingface.co/models?other=rvc") { UseShellExecute = true });
            return Task.CompletedTask;
        });
        AttachIndexCommand = Command(_ => _modelTask = AttachIndexAsync(), () => IsAi && SelectedVoice?.ModelPath is not null && CanChangeRouting && !FileBusy);
        RemoveModelCommand = Command(async _ =>
        {
            if (SelectedVoice is not { } profile)
            {
                return;
            }
            // Removes the model and its managed artwork, then reloads the library from the
            // service. The rebuilt list reflects what the service kept, not only the local
            // removal.
            await _models.RemoveAsync(profile);
            VoiceArtwork.RemoveManaged(profile.Thumbnail);
            _aiProfiles.RemoveAll(p => p.Id == profile.Id);
            var loaded = await _models.LoadAsync();
            _aiProfiles = loaded.Where(p => !p.IsBasic).ToList();
            // Rebuilding the list reselects the same Id if it is still there, and otherwise the
            // first voice.
            PopulateVoices();
        }, () => IsAi && SelectedVoice?.ModelPath is not null && CanChangeRouting && !FileBusy);
        // Renames with the trimmed text and saves the library. A blank rename does nothing.
        RenameVoiceCommand = Command(async _ => { if (SelectedVoice is not null && !string.IsNullOrWhiteSpace(Rename)) { ReplaceProfile(SelectedVoice with { DisplayName = Rename.Trim() }); await SaveLibraryAsync(); } });
        // Writes the working voice and selection into the settings before saving them.
        SaveSettingsCommand = Command(async _ => { UpdateState(); await _store.SaveAsync(Config); Message = "Settings saved."; });
        EqPresetCommand = new RelayCommand(p => ApplyEqPreset(p?.ToString() ?? "Reset"));
        BuildParameters();
        // Both handlers are removed in DisposeAsync.
        _session.Faulted += OnFaulted;
        _session.MonitorFaulted += OnMonitorFaulted;
        // The handler does nothing after disposal.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, (_, _) => Tick(), Dispatcher.CurrentDispatcher);
    }

    /// <summary>Coalesces rapid selection and settings changes into one AI preparation.</summary>
    private void QueuePreparation()
    {
        // Preparation is skipped when disposed, for basic voices, without a runtime, for unusable
        // voices, when the engine factory cannot prepare, while live, while auditioning or during
        // an import.
        if (_disposed || !IsAi || !AiRuntimeConfigured || SelectedVoice?.CanUse != true || _engines is not IVoicePreparation || Running || _auditionActive || ImportBusy)
        {
            return;
        }
        // If a loop is already running, overwriting the wanted voice is enough. The running loop
        // picks it up on its next pass.
        _prepareWanted = SelectedVoice;
        LoadingChanged();
        if (_prepareTask.IsCompleted)
        {
            _prepareTask = PrepareSelectionAsync();
        }
    }

    /// <summary>Lets the host wait for a pending AI preparation.</summary>
    public Task WaitForPreparationAsync() => _prepareTask;

    private async Task PrepareSelectionAsync()
    {
        try
        {
            // The 250 ms delay merges bursts. For example, three selections within 250 ms lead to
            // one PrepareAsync call, for the last voice.
            await Task.Delay(250, _lifetime.Token);
            // Loops while new requests arrived during the previous PrepareAsync, and stops at
            // disposal.
            while (_prepareWanted is { } voice && !_disposed)
            {
                _prepareWanted = null;
                // The request is dropped, not deferred, if live or other work began during the
                // delay.
                if (!IsAi || Running || Busy || _auditionActive || FileBusy)
                {
                    break;
                }
                _preparingVoice = true;
                _preparingVoiceId = voice.Id;
                LoadingChanged();
                Raise(nameof(PreparationLabel));
                Raise(nameof(StateLabel));
                // Prepares with the current working voice and quality, forcing AI mode, so the
                // prepared state matches what StartAsync will ask for.
                var settings = Config with { Mode = VoiceMode.AI, Voice = _voice };
                await ((IVoicePreparation)_engines).PrepareAsync(settings, voice, _lifetime.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!_disposed)
            {
                _log.Error("Prepare selected voice", ex);
                Message = "Unable to prepare AI. Try starting again.";
            }
        }
        finally
        {
            // Clears every loading marker even after failure or cancellation, so no voice stays
            // shown as loading.
            _prepareWanted = null;
            _preparingVoiceId = null;
            _preparingVoice = false;
            LoadingChanged();
            Raise(nameof(PreparationLabel));
            Raise(nameof(StateLabel));
        }
    }

    private void LoadingChanged()
    {
        // StateLabel is raised here and by callers, because its text depends on these same loading
        // fields.
        Raise(nameof(LoadingVoiceIds));
        Raise(nameof(IsSelectedVoiceLoading));
        Raise(nameof(IsStartingAi));
        Raise(nameof(StateLabel));
    }

    /// <summary>
    /// Every async command built here reports its exceptions through HandleError.
    /// </summary>
    private AsyncCommand Command(Func<object?, Task> action, Func<bool>? can = null) => new(action, HandleError, can);
    public async Task InitializeAsync()
    {
        try
        {
            // Loads the stored settings, upgrades their audio settings and seeds the working voice
            // from them.
            _state.Current = (await _store.LoadAsync()).UpgradeAudioSettings(); _voice = Config.Voice;
            // Host-supplied folders and executables override stored ones. Monitoring always starts
            // off and recording source always starts as Original, whatever was saved.
            _state.Current = Config with { ModelFolder = _options.ModelDirectory ?? Config.ModelFolder, RecordingSource = RecordingSource.Original, Monitoring = false, RvcRoot = _options.AiRuntimeDirectory ?? Config.RvcRoot, PythonPath = _options.PythonExecutable ?? Config.PythonPath };
            // With a bundled runtime, stored paths are cleared unless the stored Python is the
            // prepared one under the stored root. DiscoverRuntime then picks the right runtime.
            if (_options.BundledRuntimeDirectory is not null && AiRuntimeConfigured && !string.Equals(RvcRuntimeInstaller.FindPreparedPython(Config.RvcRoot), Config.PythonPath, StringComparison.OrdinalIgnoreCase))
            {
                _state.Current = Config with { RvcRoot = "", PythonPath = "" };
            }
            DiscoverRuntime();
            // Language comes first from the live host, then from the host option, then from the
            // saved settings.
            ApplyLanguage(_options.CurrentHostLanguage?.Invoke() ?? _options.Language ?? Config.Language);
            var loaded = await _models.LoadAsync();
            // Library profiles split by IsBasic: basic ones override catalogue voices, and the
            // others are AI voices.
            _aiProfiles = loaded.Where(p => !p.IsBasic).ToList(); _customBasic = loaded.Where(p => p.IsBasic).ToList();
            PopulateVoices(Config.SelectedVoiceId);
            var selected = SelectedVoice;
            // PopulateVoices has just replaced the working voice with the restored voice's preset,
            // so the saved voice settings are reapplied only when that same voice has no saved
            // tuning of its own.
            if (selected is not null && selected.SavedTuning is null && selected.Id == Config.SelectedVoiceId)
            {
                // Preserve explicit legacy tuning once, without letting a profile's static preset override another voice.
                ApplyVoice(Config.Voice);
            }
            // Device lists are rebuilt, and properties whose values came from the newly loaded
            // settings are re-raised.
            await RefreshDevicesAsync(); foreach (var p in new[] { nameof(RvcRoot), nameof(Quality), nameof(Monitoring), nameof(NeedsAiSetup), nameof(AiRuntimeConfigured), nameof(ShowAiSetup) }) Raise(p);
            if (_options.PrepareBundledPayload is not null)
            {
                // Started without awaiting; the payload status properties report progress and
                // failure.
                _ = StartVoicePayloadAsync();
            }
        }
        catch (Exception ex) { HandleError(ex); }
    }
    /// <summary>
    /// A null from the list, for example while filtering empties it, leaves the selection
    /// unchanged.
    /// </summary>
    public VoiceProfile? SelectedVoice { get => _selected; set { if (value is not null) SelectVoice(value); } }
    private void SelectVoice(VoiceProfile? voice)
    {
        var wasAi = IsAi;
        // Compares Ids, so selecting another instance of the same profile keeps the current
        // tuning.
        var sameVoice = voice?.Id == _selected?.Id;
        if (!Set(ref _selected, voice, nameof(SelectedVoice)))
        {
            return;
        }
        // A live session restarts only for a change of voice where the old or new voice is AI.
        // Changes between basic voices apply live through the session update.
        var switchLive = Running && !sameVoice && (wasAi || IsAi);
        if (voice is not null)
        {
            Rename = voice.DisplayName;
            if (!sameVoice)
            {
                if (!voice.IsBasic && voice.SavedTuning is { } tuning)
                {
                    // With a restart pending, the session is not updated here; StartAsync sends
                    // the working voice after it starts.
                    ApplyTuning(tuning, !switchLive);
                }
                else
                {
                    ApplyPreset(voice.RecommendedSettings, !switchLive);
                }
            }
        }
        // These properties depend on IsAi, so they are raised only when the mode flips.
        if (wasAi != IsAi)
        {
            Raise(nameof(IsAi)); Raise(nameof(ShowAiSetup)); Raise(nameof(IsBasic)); Raise(nameof(StateLabel));
        }
        Raise(nameof(SelectedVoiceName));
        Raise(nameof(IsSelectedVoiceLoading));
        UpdateCapabilities(); Raise(nameof(SelectedDescription)); Raise(nameof(SelectedAvailability)); RefreshCommands();
        // A live voice switch restarts the session. An idle change of voice queues AI preparation.
        if (switchLive)
        {
            _switchTask = SwitchVoiceAsync();
        }
        else if (!sameVoice)
        {
            QueuePreparation();
        }
    }
    public string SelectedDescription => Text.Translate(SelectedVoice?.Description ?? "Select a voice"); public string SelectedAvailability => Text.Translate(SelectedVoice?.CanUse == true ? "Ready" : "Model Not Installed");
    public bool IsAi => SelectedVoice?.IsBasic == false; public bool IsBasic => !IsAi;
    /// <summary>
    /// The selection is re-raised so the list control can re-sync after filtering.
    /// </summary>
    public string Search { get => _search; set { if (Set(ref _search, value)) { VoiceView.Refresh(); Raise(nameof(SelectedVoice)); Raise(nameof(VoiceCountLabel)); } } }
    public string Category { get => _category; set { if (Set(ref _category, value ?? "All")) { VoiceView.Refresh(); Raise(nameof(SelectedVoice)); Raise(nameof(VoiceCountLabel)); } } }
    /// <summary>
    /// Leaving Running cancels any virtual-mic test and clears its status, then updates every label
    /// and command that depends on running state.
    /// </summary>
    public bool Running { get => _running; private set { if (Set(ref _running, value)) { if (!value) { _streamingMicTest?.Cancel(); StreamingMicStatus = ""; } Raise(nameof(StartLabel)); Raise(nameof(StateLabel)); Raise(nameof(CanChangeRouting)); Raise(nameof(StreamingMicStatus)); Raise(nameof(PreviewStatus)); RefreshCommands(); } } }
    public bool Busy { get => _busy; private set { if (Set(ref _busy, value)) { Raise(nameof(StartLabel)); Raise(nameof(CanChangeRouting)); Raise(nameof(CanSelectVoice)); RefreshCommands(); } } }
    /// <summary>
    /// Raises and refreshes even when the value is unchanged.
    /// </summary>
    public bool FileBusy { get => _fileBusy; private set { Set(ref _fileBusy, value); Raise(nameof(CanSelectVoice)); RefreshCommands(); } }
    public bool CanChangeRouting => !Running && !Busy && !_auditionActive;
    public bool CanSelectVoice => !Busy && !FileBusy && !_auditionActive;
    public bool CanMonitorLive => _options.HostLanguages is null;
    /// <summary>Hosted apps route the processed voice into a virtual microphone.</summary>
    public bool HostedRouting => !CanMonitorLive;
    /// <summary>
    /// True while live, busy, recording, playing, or while any tracked task is still running.
    /// </summary>
    public bool HasBackgroundWork => Running || Busy || FileBusy || IsRecording || _playback.IsPlaying
        || !_prepareTask.IsCompleted || _switchTask is not { IsCompleted: true } || _modelTask is { IsCompleted: false }
        || _auditionTask is { IsCompleted: false } || _voicePayloadTask is { IsCompleted: false }
        || ((AsyncCommand)ToggleListenCommand).Execution is { IsCompleted: false };
    // Starting also routes to the chosen physical output.
    private bool StartWillPlayToPhysicalOutput => CanMonitorLive && !Monitoring
        && OutputDevices.Any(device => device.Id == OutputDeviceId && !device.IsVirtual);
    public string StartLabel => Text[Busy ? "Please wait…" : Running ? "Stop voice changer" : StartWillPlayToPhysicalOutput ? "Start & listen" : "Start voice changer"];
    public string StartTooltip => !Running && StartWillPlayToPhysicalOutput
        ? Text["Starts live playback on the selected device. Use headphones to prevent feedback."] : "F5";
    /// <summary>
    /// Recording takes priority over Active, which takes priority over the AI preparing state.
    /// </summary>
    public string StateLabel => Text[IsRecording ? "Recording" : Running ? "Active" : (IsAi && (_preparingVoice || _initializingVoiceId is not null) ? "Preparing AI voice…" : "Ready")];
    /// <summary>
    /// The raw key is stored and translated on each read, so RefreshLocalizedText can re-translate
    /// a message that is already showing.
    /// </summary>
    public string Message { get => Text.Translate(_message); private set { Set(ref _message, value); Raise(nameof(HasMessage)); } }
    public bool HasMessage => !string.IsNullOrWhiteSpace(_message);
    public string Latency { get => _latency; private set => Set(ref _latency, value); }
    public double InputLevel { get => _inputLevel; private set => Set(ref _inputLevel, value); } public double OutputLevel { get => _outputLevel; private set => Set(ref _outputLevel, value); }
    public bool NoiseGate { get => _voice.NoiseGate; set => ApplyVoice(_voice with { NoiseGate = value }); } public bool NoiseReduction { get => _voice.NoiseReduction; set => ApplyVoice(_voice with { NoiseReduction = value }); } public bool Bypass { get => _voice.Bypass; set => ApplyVoice(_voice with { Bypass = value }); }
    public bool MicMute { get => _voice.MicMute; set => ApplyVoice(_voice with { MicMute = value }); } public bool OutputMute { get => _voice.OutputMute; set => ApplyVoice(_voice with { OutputMute = value }); }
    public double InputGain { get => _voice.InputGain; set => ApplyVoice(_voice with { InputGain = (float)value }); } public double OutputGain { get => _voice.OutputGain; set => ApplyVoice(_voice with { OutputGain = (float)value }); }
    /// <summary>
    /// Converts linear gain to dB, with a floor of 0.0630957, which is about -24 dB. Gain 1 gives 0
    /// dB, gain 0 shows -24 dB, and setting 6 dB stores about 1.995.
    /// </summary>
    public double InputGainDb { get => 20 * Math.Log10(Math.Max(.0630957, _voice.InputGain)); set => InputGain = Math.Pow(10, value / 20); }
    public double OutputGainDb { get => 20 * Math.Log10(Math.Max(.0630957, _voice.OutputGain)); set => OutputGain = Math.Pow(10, value / 20); }
    public string InputDeviceId { get => Config.InputDeviceId; set { _state.Current = Config with { InputDeviceId = value! }; Raise(nameof(InputDeviceId)); } }
    /// <summary>
    /// Returns early on an unchanged value, so the start label and tooltip are not raised
    /// needlessly.
    /// </summary>
    public string OutputDeviceId { get => Config.OutputDeviceId; set { if (OutputDeviceId == value) return; _state.Current = Config with { OutputDeviceId = value! }; Raise(nameof(OutputDeviceId)); Raise(nameof(StartLabel)); Raise(nameof(StartTooltip)); } }
    public string MonitoringDeviceId { get => Config.MonitoringDeviceId; set { _state.Current = Config with { MonitoringDeviceId = value! }; Raise(nameof(MonitoringDeviceId)); } }
    /// <summary>
    /// Start label and tooltip depend on Monitoring through StartWillPlayToPhysicalOutput.
    /// </summary>
    public bool Monitoring { get => Config.Monitoring; set { _state.Current = Config with { Monitoring = value }; Raise(nameof(Monitoring)); Raise(nameof(ListenLabel)); Raise(nameof(StartLabel)); Raise(nameof(StartTooltip)); } }
    public string ListenLabel => Text[Monitoring ? "Listen on" : "Listen off"];
    public string RvcRoot { get => Config.RvcRoot; set { _state.Current = Config with { RvcRoot = value }; Raise(nameof(RvcRoot)); } }
    /// <summary>
    /// A quality change restarts a live AI session. Otherwise it queues preparation, which itself
    /// skips basic voices.
    /// </summary>
    public AiQuality Quality { get => Config.AiQuality; set { _state.Current = Config with { AiQuality = value }; Raise(nameof(Quality)); if (Running && IsAi && !Busy) _switchTask = SwitchVoiceAsync(); else QueuePreparation(); } }
    /// <summary>
    /// The record label offers Record again once a preview exists. The preview status explains why
    /// live conversion blocks or stops sample work.
    /// </summary>
    public bool IsRecording => _recording.IsRecording; public float[] PreviewWaveform { get => _previewWaveform; private set => Set(ref _previewWaveform, value); } public string RecordLabel => Text[IsRecording ? "Stop recording" : HasPreview ? "Record again" : "Record sample"]; public string RecordGlyph => IsRecording ? "Stop" : "Record"; public string PreviewStatus => Text[IsRecording ? "Recording… speak into the microphone." : _playback.IsPlaying ? "Playing your sample." : Running ? (HostedRouting ? "Stop live voice change before recording or playing a sample." : "Recording or replaying a sample stops live voice change.") : HasPreview ? "Sample ready. Play it or record again." : "Record a sample without starting live voice change."];
    /// <summary>True only before a VB-CABLE-style receiver has been found for selection.</summary>
    public bool NeedsStreamingCable => HostedRouting && !HasStreamingMic;
    public string? SelectedStreamingMicId
    {
        // Reads null when no cable pair is chosen.
        get => _streamingCable?.Receiver.Id;
        set
        {
            // Ignore changes while routing is locked or to unknown devices.
            if (value is null || !CanChangeRouting || value == SelectedStreamingMicId)
            {
                return;
            }
            // A tuple not found has a null Receiver, so an unknown Id is ignored.
            var cable = _streamingCables.FirstOrDefault(item => item.Receiver.Id == value);
            if (cable.Receiver is null)
            {
                return;
            }

            // Saving the receiver Id lets UpdateStreamingCable restore this choice after
            // re-enumeration.
            _state.Current = Config with { StreamingMicrophoneId = value };
            _streamingCable = cable;
            Raise(nameof(SelectedStreamingMicId));
        }
    }
    public string OutputRoutingHint => Text[HasStreamingMic
        ? "Select this virtual mic in OBS, TikTok LIVE Studio or Discord. Mute any separate physical mic source."
        : StreamingCableUnavailable];
    /// <summary>Live status of whether the selected virtual microphone receives audio.</summary>
    public string StreamingMicStatus
    {
        // An explicit test result takes precedence; otherwise the text follows Running.
        get => Text[_streamingMicStatus.Length > 0 ? _streamingMicStatus
            : Running ? "Voice changer is sending to the virtual mic." : "Press Start voice changer to send your voice."];
        private set { _streamingMicStatus = value; Raise(nameof(StreamingMicStatus)); }
    }
    /// <summary>
    /// A file preview exists only while its exported file exists. An audition preview is hidden
    /// while an audition voice still awaits rendering.
    /// </summary>
    public bool HasPreview => !IsRecording && (_previewFromFile ? File.Exists(RecentFile) : _auditionVoice is null && PreviewAudio.HasPreview); public bool IsRenderingAudition => _auditionRender is not null; public bool HasSampleActivity => IsRecording || HasPreview; public string RecordingTime { get => _recordingTime; private set => Set(ref _recordingTime, value); }
    /// <summary>
    /// A change of path drops the loaded player so the next play loads the new file. Commands
    /// refresh even when the path is unchanged.
    /// </summary>
    private string? RecentFile { get => _recentFile; set { if (Set(ref _recentFile, value)) _playback.Dispose(); RefreshCommands(); } }
    public string PreviewLabel => Text[_playback.IsPlaying ? "Pause" : "Play sample"]; public string PreviewGlyph => _playback.IsPlaying ? "Pause" : "Play";
    public string PlaybackTime { get => _playbackTime; private set => Set(ref _playbackTime, value); }
    /// <summary>
    /// Once playback is loaded its duration wins. An unloaded file preview reports 0 until it
    /// plays.
    /// </summary>
    public double PlaybackDuration => _playback.IsLoaded ? _playback.Duration.TotalSeconds : _previewFromFile ? 0 : PreviewAudio.Duration.TotalSeconds;
    /// <summary>
    /// A user move of the slider seeks the player; timer-driven updates do not.
    /// </summary>
    public double PlaybackPosition { get => _playbackPosition; set { if (Set(ref _playbackPosition, value) && !_seeking) _playback.Position = TimeSpan.FromSeconds(value); } }
    public double PlaybackVolume { get => _playback.Volume; set { _playback.Volume = (float)value; Raise(nameof(PlaybackVolume)); } }
    public string ImportName { get => _importName; set => Set(ref _importName, value); }
    public bool HasPendingModel => _pendingModelPath is not null;
    public bool HasPendingIndex => _pendingIndexPath is not null;
    public string PendingModelName => _pendingModelPath is null ? Text["No model file selected."] : Path.GetFileName(_pendingModelPath);
    public string PendingIndexName => _pendingIndexPath is null ? Text["Optional. The voice can work without an index."] : Path.GetFileName(_pendingIndexPath);
    public string? PendingModelPath => _pendingModelPath; public string? PendingIndexPath => _pendingIndexPath;
    public string License { get => _license; set => Set(ref _license, value); }
    public bool ModelPermissionConfirmed { get => _modelPermission; set => Set(ref _modelPermission, value); }
    public string Rename { get => _rename; set => Set(ref _rename, value); }
    public double FileProgress { get => _progress; private set => Set(ref _progress, value); }

    /// <summary>Captures a brief sample with current settings without changing the output route or performance settings.</summary>
    private async Task BeginAuditionAsync()
    {
        // The voice is captured now; it may change before the recording finishes.
        var voice = SelectedVoice;
        if (voice?.CanUse != true) return;
        // A muted mic would record silence, so the audition is refused.
        if (_voice.MicMute) { Message = "Unmute the microphone before recording a sample."; return; }
        Busy = true;
        try
        {
            // The player is released and live conversion stopped, then both old samples are
            // cleared, before the audition session opens.
            _playback.Dispose();
            await _session.StopAsync(); Running = false;
            await ClearRenderedAuditionAsync();
            // UpdateState pushes the current voice and mode into the settings that the audition
            // session starts with.
            await _recording.ClearAsync(); UpdateState(); _auditionActive = true; _auditionVoice = voice;
            await _session.StartAuditionAsync(Config, _lifetime.Token);
            // Any exported-file preview is replaced by the coming recording.
            _previewFromFile = false; RecentFile = null; Message = "";
        }
        catch
        {
            // A failed start leaves no audition flags set and stops any half-open session before
            // the exception goes on.
            _auditionActive = false; _auditionVoice = null; await _session.StopAsync(); throw;
        }
        finally { Busy = false; RefreshPreviewState(); }
    }

    private async Task FinishAuditionAsync()
    {
        Busy = true;
        try
        {
            // The recorder stops before the session, so the recorded sample ends where capture
            // ended.
            await _recording.StopAsync();
            await _session.StopAsync();
            _auditionActive = false;
            // An RMS below 0.0001 counts as silence. The sample is discarded and the user is asked
            // to record again.
            if (!_recording.HasPreview || _recording.Rms < .0001)
            {
                await _recording.ClearAsync();
                Message = "No audio was captured. Check the selected microphone and record again.";
                return;
            }
            var voice = _auditionVoice;
            if (voice is null) return;
            // Without an AI runtime the raw recording stays playable and no render is tried.
            if (!voice.IsBasic)
            {
                DiscoverRuntime();
                if (!AiRuntimeConfigured)
                {
                    Message = "Original sample saved for playback. Prepare AI to hear the converted voice.";
                    return;
                }
            }

            await RenderAuditionAsync(voice);
            // The render is discarded only when it is both below 0.001 RMS and below a tenth of
            // the original. For example, original 0.05 with render 0.0008 falls back to the
            // original, while a render of 0.002 is kept.
            if (_renderedAudition?.HasPreview == true)
            {
                // Keep the original when the processed sample is far quieter.
                if (_renderedAudition.Rms < .001 && _renderedAudition.Rms < _recording.Rms * .1)
                {
                    await ClearRenderedAuditionAsync();
                    Message = "The voice filters made the sample too quiet. Playback uses the original recording.";
                    return;
                }
                // Once the processed sample is kept the raw one is cleared; PreviewAudio already
                // points at the render.
                await _recording.ClearAsync();
            }
        }
        finally
        {
            // Cleared so HasPreview stops hiding the sample.
            _auditionVoice = null;
            Busy = false;
            RefreshPreviewState();
        }
    }

    /// <summary>
    /// Used when Tick sees recording end by itself. No command wraps this call, so errors go to
    /// HandleError here.
    /// </summary>
    private async Task FinishAutomaticAuditionAsync()
    {
        try
        {
            await FinishAuditionAsync();
        }
        catch (Exception ex)
        {
            HandleError(ex);
        }
    }

    private async Task RenderAuditionAsync(VoiceProfile voice)
    {
        // Linked to the lifetime token, so disposal or the cancel command stops the render.
        using var render = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _auditionRender = render;
        Raise(nameof(IsRenderingAudition));
        RefreshPreviewState();
        try
        {
            // Renders in the voice's own mode with the current tuning.
            var renderSettings = Config with
            {
                Mode = voice.IsBasic ? VoiceMode.Basic : VoiceMode.AI,
                // Preview user-facing DSP/gain only; keep shared microphone and output-device mute policy in real time.
                Voice = _voice with { MicMute = false, OutputMute = false }
            };
                // Renders offline from the raw recording; a successful render clears any earlier
                // message.
                _renderedAudition = await OfflineAudition.RenderAsync(_recording.OpenRead(), _engines, renderSettings, voice, render.Token); Message = "";
        }
        catch (OperationCanceledException) when (render.IsCancellationRequested)
        {
            // Only a cancellation from this render's token is reported as stopped; other
            // exceptions are logged as failures.
            Message = "Sample processing stopped. You can play the original recording.";
        }
        catch (Exception ex)
        {
            _log.Error("Render voice sample", ex);
            Message = "Sample processing failed. You can play the original recording.";
        }
        finally
        {
            // Cleared on every outcome, so IsRenderingAudition and the cancel command turn off.
            _auditionRender = null;
            Raise(nameof(IsRenderingAudition));
        }
    }

    private async Task ClearRenderedAuditionAsync()
    {
        // Disposes the previous render before dropping it and the pending audition voice.
        if (_renderedAudition is not null) await _renderedAudition.DisposeAsync();
        _renderedAudition = null;
        _auditionVoice = null;
    }

    private void ApplyTuning(AiVoiceTuning tuning, bool updateSession = true)
    {
        // A saved tuning also restores the quality it was saved with.
        _state.Current = Config with { AiQuality = tuning.Quality };
        Raise(nameof(Quality));
        // User-level output and input device mutes are shared across voices; do not let a preset overwrite them.
        var voice = tuning.Voice with
        {
            InputGain = _voice.InputGain,
            OutputGain = _voice.OutputGain,
            MicMute = _voice.MicMute,
            OutputMute = _voice.OutputMute,
            Bypass = _voice.Bypass
        };
        // With updateSession false, only the properties update and the session waits for a
        // restart.
        ApplyVoice(voice, updateSession);
    }

    private async Task SaveVoiceTuningAsync()
    {
        var voice = SelectedVoice;
        if (voice is null || voice.IsBasic) return;
        // Snapshots the working voice and quality as the voice's tuning.
        var tuning = new AiVoiceTuning(_voice, Quality);
        Busy = true;
        try
        {
            ReplaceProfile(voice with { SavedTuning = tuning });
            // If saving fails, the profile goes back to its previous tuning before the exception
            // is rethrown.
            try { await SaveLibraryAsync(); }
            catch { ReplaceProfile(voice); throw; }
            Message = "Voice tuning saved.";
        }
        finally { Busy = false; }
    }
    private void PopulateVoices(string? preferredVoiceId = null)
    {
        var selectedId = preferredVoiceId ?? SelectedVoice?.Id;
        // Catalogue voices come first and library basics after, so Last in each Id group lets the
        // library version win.
        var installed = VoiceCatalog.Basic.Concat(_customBasic)
            .GroupBy(p => p.Id)
            .Select(group => group.Last());
        // AI voices whose model file is missing are left out of the list.
        var ai = _aiProfiles.Where(p => p.ModelPath is not null && File.Exists(p.ModelPath));
        // Deferring the view refresh filters once after the replacement rather than per item.
        using (VoiceView.DeferRefresh()) Voices.ReplaceAll(installed.Concat(ai));
        // Keeps the preferred or current Id when present, and otherwise selects the first voice;
        // with an empty list the selection becomes null.
        SelectVoice(Voices.FirstOrDefault(p => p.Id == selectedId) ?? Voices.FirstOrDefault());
        Raise(nameof(VoiceCountLabel));
    }
    /// <summary>Configures audio and RVC completely before exposing Running or listening through monitoring.</summary>
    private async Task StartAsync()
    {
        // Captured once, so the whole start uses the same voice.
        var voice = SelectedVoice;
        if (voice?.CanUse != true) return;
        Busy = true;
        try
        {
            var output = OutputDeviceId;
            if (HostedRouting)
            {
                // Hosted apps receive the processed voice through the virtual microphone, never a physical device.
                var devices = await Task.Run(() => (AudioDevices.Enumerate(input: true), AudioDevices.Enumerate(input: false)), _lifetime.Token);
                // Enumeration runs off the UI thread and refreshes the cable choice before the
                // checks.
                UpdateStreamingCable(devices.Item2, devices.Item1);
                // Hosted routing needs a physical input as the source; a virtual input is refused.
                if (!devices.Item1.Any(device => device.Id == InputDeviceId && !device.IsVirtual))
                {
                    Message = "Choose your physical microphone as the voice source.";
                    return;
                }
                if (_streamingCable is not { } cable)
                {
                    Message = StreamingCableUnavailable;
                    return;
                }
                // The live output becomes the cable's playback end instead of the selected output
                // device.
                output = cable.Cable.Id;
            }
            string? monitor = MonitoringDeviceId;
            var monitoringUnavailable = false;
            if (HostedRouting)
            {
                // Hosted listening uses only the Windows default output, which must be headphones
                // for AI voices. If none fits, Listen is turned off and start continues.
                monitor = Monitoring ? await GetWindowsMonitorAsync(requireHeadphones: !voice.IsBasic) : null;
                monitoringUnavailable = Monitoring && monitor is null;
                if (monitoringUnavailable)
                {
                    Monitoring = false;
                }
            }
            if (!voice.IsBasic)
            {
                DiscoverRuntime();
                // The runtime may have appeared since launch, so discovery runs first. Without it
                // the start stops here, and the finally block still clears flags.
                if (!AiRuntimeConfigured) { Message = "Prepare AI before starting this voice."; return; }
                _initializingVoiceId = voice.Id;
                _startingAi = true;
                LoadingChanged();
            }
            // The sample player is released so it does not hold the device during live conversion.
            _playback.Dispose();
            UpdateState();
            // Standalone with Listen off and a physical output: the output doubles as the monitor,
            // so monitoring turns on for that same device with no second stream. Otherwise the
            // chosen output and monitor are used.
            var session = StartWillPlayToPhysicalOutput
                ? Config with
                {
                    // No hidden second route, and never a second stream to the same physical monitor.
                    Monitoring = true,
                    MonitoringDeviceId = OutputDeviceId
                }
                : Config with
                {
                    OutputDeviceId = output,
                    MonitoringDeviceId = monitor!
                };
            // The engine is created from the same settings passed to the session, so both agree on
            // mode and quality.
            await _session.StartAsync(_engines.Create(session, voice), session, _lifetime.Token);
            _session.Update(_voice);
            // Running becomes true only after the session started and received the working voice.
            Running = true;
            // The listen warning shows only if Listen had to be turned off during this start.
            Message = monitoringUnavailable
                ? (voice.IsBasic ? "Set a default playback device in Windows to use Listen." : AiListenHeadphones)
                : "";
        }
        finally
        {
            // Clears AI start markers and Busy on every outcome, including the early returns
            // above.
            _initializingVoiceId = null;
            _startingAi = false;
            LoadingChanged();
            Busy = false;
        }
    }

    private async Task SetListenAsync(bool enabled)
    {
        // Standalone listening uses the selected monitoring device.
        var monitor = MonitoringDeviceId;
        if (enabled && HostedRouting)
        {
            // Hosted routing listens on the Windows default output.
            monitor = await GetWindowsMonitorAsync(SelectedVoice?.IsBasic == false);
            if (monitor is null)
            {
                // The message depends on whether the voice is AI, which needs headphones, or
                // basic, which needs any default output.
                Message = SelectedVoice?.IsBasic == false
                    ? AiListenHeadphones
                    : "Set a default playback device in Windows to use Listen.";
                // Re-raising resets a toggle control that already flipped.
                Raise(nameof(Monitoring));
                return;
            }
        }
        // The main output may be a virtual cable for host apps. Listening must be an explicit physical device.
        else if (enabled && !OutputDevices.Any(device => device.Id == monitor && !device.IsVirtual))
        {
            // A virtual or unknown monitoring device cannot be used for standalone listening.
            Message = "Select physical headphones or speakers for Listen.";
            Raise(nameof(Monitoring));
            return;
        }

        try
        {
            // A live session switches monitoring in place; when idle only the setting changes, for
            // use at the next start.
            if (Running) await _session.SetMonitoringAsync(enabled, monitor, _lifetime.Token);
            Monitoring = enabled;
            if (enabled) Message = "";
        }
        catch
        {
            // Re-raising puts the toggle back to the unchanged setting before the exception goes
            // on.
            Raise(nameof(Monitoring));
            throw;
        }
    }
    /// <summary>Listens on the selected virtual microphone to confirm that processed audio reaches it.</summary>
    private async Task TestStreamingMicAsync()
    {
        if (_streamingCable is not { } cable)
        {
            return;
        }

        // Stops any earlier test so only one receiver listens at a time.
        _streamingMicTest?.Cancel();
        _streamingMicTest?.Dispose();
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _streamingMicTest = cancellation;
        // Continuations run asynchronously, so the capture callback thread does not run the rest
        // of this method.
        var signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var receiver = new WasapiCaptureService();
        // The first finite sample at or above 0.0001 in absolute value counts as signal.
        receiver.Samples += samples =>
        {
            foreach (var sample in samples)
            {
                // Ignore non-finite and near-silent samples.
                if (float.IsFinite(sample) && MathF.Abs(sample) >= .0001f)
                {
                    signal.TrySetResult(true);
                    break;
                }
            }
        };
        // A capture fault completes the signal with false, which reports that the mic stopped.
        receiver.Stopped += _ => signal.TrySetResult(false);

        try
        {
            // Open the receiver off the UI thread.
            await Task.Run(() => receiver.Start(cable.Receiver.Id, 48000));
            // The test waits up to 1.2 s for signal on the receiver.
            StreamingMicStatus = "Speak now to test the virtual mic…";
            // True means signal arrived; false means the capture stopped first.
            StreamingMicStatus = await signal.Task.WaitAsync(TimeSpan.FromSeconds(1.2), cancellation.Token)
                ? "Signal detected at the virtual mic."
                : "The virtual mic stopped during the test. Refresh devices and try again.";
        }
        catch (TimeoutException)
        {
            // A timeout while live means nothing reached the cable; when not live, the user is
            // asked to start first.
            StreamingMicStatus = Running
                ? "No signal at the virtual mic. Speak into the selected mic and check that it is unmuted."
                : "Press Start voice changer to send your voice.";
        }
        catch (OperationCanceledException)
        {
            StreamingMicStatus = "Press Start voice changer to send your voice.";
        }
        catch (Exception ex)
        {
            _log.Error("Test virtual mic", ex);
            StreamingMicStatus = "Cannot test the virtual mic. Refresh devices and try again.";
        }
        finally
        {
            // The receiver is always stopped. The field is cleared only if a newer test has not
            // replaced it.
            receiver.Stop();
            if (_streamingMicTest == cancellation) _streamingMicTest = null;
            Raise(nameof(StreamingMicStatus));
        }
    }

    /// <summary>Uses only the Windows default output, never a previously selected device.</summary>
    private Task<string?> GetWindowsMonitorAsync(bool requireHeadphones)
    {
        // Enumerates off the UI thread. For example, a virtual default output, or speakers when
        // headphones are required, gives null.
        return Task.Run(() =>
        {
            var output = AudioDevices.DefaultOutputId();
            return AudioDevices.Enumerate(input: false)
                .FirstOrDefault(device => device.Id == output && !device.IsVirtual
                    && (!requireHeadphones || device.IsHeadphones))?.Id;
        }, _lifetime.Token);
    }

    /// <summary>
    /// Session events may come from audio threads, so the handling is marshalled onto the timer's
    /// dispatcher.
    /// </summary>
    private void OnMonitorFaulted() => _timer.Dispatcher.BeginInvoke(new Action(() =>
    {
        if (_disposed) return;
        Monitoring = false;
        Message = "Cannot open the monitoring device. Select another device or turn off monitoring.";
    }));
    /// <summary>Stops the active audio session and resets runtime state.</summary>
    private async Task StopAsync() { Busy = true; try { await _session.StopAsync(); Running = false; _auditionActive = false; RefreshPreviewState(); } finally { Busy = false; } }
    /// <summary>
    /// Restarts with the current selection; if it became unusable the session stays stopped with a
    /// hint. Errors go to HandleError because callers do not await this task.
    /// </summary>
    private async Task SwitchVoiceAsync() { try { await StopAsync(); if (_disposed) return; if (SelectedVoice?.CanUse == true) await StartAsync(); else Message = "Import a model to use AI voices."; } catch (Exception ex) { HandleError(ex); } }
    /// <summary>
    /// During an audition the session always gets OutputMute off, while the stored setting keeps
    /// the user's value. Every dependent property is re-raised afterwards.
    /// </summary>
    private void ApplyVoice(VoiceSettings value, bool updateSession = true) { _voice = value; if (updateSession) _session.Update(_auditionActive ? (_voice with { OutputMute = false }) : _voice); foreach (var p in _allParameters) p.Raise(nameof(SliderParameter.Value)); foreach (var t in Effects) t.Raise(nameof(ToggleParameter.Enabled)); foreach (var p in new[] { nameof(NoiseGate), nameof(NoiseReduction), nameof(CleanupLevel), nameof(Bypass), nameof(MicMute), nameof(OutputMute), nameof(InputGain), nameof(OutputGain), nameof(InputGainDb), nameof(OutputGainDb) }) Raise(p); }
    /// <summary>
    /// A preset replaces tone and effects but keeps the user's gains, mutes, bypass, gate and noise
    /// reduction settings.
    /// </summary>
    private void ApplyPreset(VoiceSettings preset, bool updateSession = true) => ApplyVoice(preset with { InputGain = _voice.InputGain, OutputGain = _voice.OutputGain, MicMute = _voice.MicMute, OutputMute = _voice.OutputMute, Bypass = _voice.Bypass, NoiseReduction = _voice.NoiseReduction, Suppression = _voice.Suppression, NoiseGate = _voice.NoiseGate }, updateSession);
    /// <summary>
    /// Copies mode, selected Id and working voice into the shared settings; with no selection the
    /// Id falls back to "natural".
    /// </summary>
    private void UpdateState() => _state.Current = Config with { Mode = IsAi ? VoiceMode.AI : VoiceMode.Basic, SelectedVoiceId = SelectedVoice?.Id ?? "natural", Voice = _voice };
    private void ReplaceProfile(VoiceProfile profile)
    {
        // The selected Id is taken before the replacement, because the replacement may be the
        // selected profile.
        var selectedId = _selected?.Id;
        var collection = profile.IsBasic ? _customBasic : _aiProfiles;
        var index = collection.FindIndex(p => p.Id == profile.Id);
        // Updates the profile in place, or adds it to the matching library list when it is new.
        if (index >= 0) collection[index] = profile; else collection.Add(profile);
        index = Voices.ToList().FindIndex(p => p.Id == profile.Id);
        // Only an entry already shown in Voices is replaced; a profile that is not listed is not
        // added.
        if (index >= 0) Voices[index] = profile;
        if (selectedId == profile.Id)
        {
            // Sets the field directly rather than through SelectVoice, so a rename or edit does
            // not reapply presets or restart live conversion.
            _selected = profile; Raise(nameof(SelectedVoice)); Raise(nameof(SelectedVoiceName)); Raise(nameof(SelectedDescription)); UpdateCapabilities(); Raise(nameof(SelectedAvailability));
        }
        UpdateCategoryChoices(); Raise(nameof(Categories));
    }
    private Task SaveLibraryAsync() => _models.SaveAsync(_aiProfiles.Concat(_customBasic));
    private void UpdateCategoryChoices()
    {
        foreach (var key in Categories)
        {
            // Only missing keys are added, so existing ChoiceItems keep their identity.
            if (!CategoryChoices.Any(choice => Equals(choice.Value, key)))
            {
                CategoryChoices.Add(new ChoiceItem(key, key, Text));
            }
        }
    }
    private async Task RefreshDevicesAsync()
    {
        // The old selections are read before the lists are rebuilt, then used as the first choice
        // for each new selection.
        var input = InputDeviceId; var output = OutputDeviceId; var monitor = MonitoringDeviceId;
        // The third value is the default input in hosted routing and the default output otherwise.
        var devices = await Task.Run(() => (AudioDevices.Enumerate(input: true), AudioDevices.Enumerate(input: false),
            HostedRouting ? AudioDevices.DefaultInputId() : AudioDevices.DefaultOutputId()), _lifetime.Token);
        InputDevices.Clear();
        // Hosted routing lists only physical inputs, since the virtual cable carries output.
        foreach (var device in devices.Item1.Where(device => !HostedRouting || !device.IsVirtual)) InputDevices.Add(device);
        // Input keeps its previous device, then takes the default input in hosted routing or the
        // first physical device otherwise, then the first device.
        InputDeviceId = InputDevices.FirstOrDefault(d => d.Id == input)?.Id
            ?? InputDevices.FirstOrDefault(d => HostedRouting ? d.Id == devices.Item3 : !d.IsVirtual)?.Id
            ?? InputDevices.FirstOrDefault()?.Id;
        if (HostedRouting)
        {
            // In hosted routing the output list is not rebuilt; the output is the cable pair.
            UpdateStreamingCable(devices.Item2, devices.Item1);
        }
        else
        {
            OutputDevices.Clear(); foreach (var device in devices.Item2) OutputDevices.Add(device);
            // Output keeps its previous device, then prefers a virtual device, then takes the
            // first device.
            OutputDeviceId = OutputDevices.FirstOrDefault(d => d.Id == output)?.Id
                ?? OutputDevices.FirstOrDefault(d => d.IsVirtual)?.Id
                ?? OutputDevices.FirstOrDefault()?.Id;
            // The monitor must be physical: the previous one, then the default output, then the
            // first physical output.
            MonitoringDeviceId = OutputDevices.FirstOrDefault(d => d.Id == monitor && !d.IsVirtual)?.Id
                ?? OutputDevices.FirstOrDefault(d => d.Id == devices.Item3 && !d.IsVirtual)?.Id
                ?? OutputDevices.FirstOrDefault(d => !d.IsVirtual)?.Id;
        }
        // A missing device list is reported before a missing selection.
        if (InputDevices.Count == 0 || (!HostedRouting && OutputDevices.Count == 0)) Message = "No audio device found. Connect a device, then refresh.";
        else if (!InputDevices.Any(d => d.Id == InputDeviceId) || (!HostedRouting && !OutputDevices.Any(d => d.Id == OutputDeviceId))) Message = "Selected device is unavailable. Choose another device.";
    }
    private void UpdateStreamingCable(IEnumerable<AudioDevice> outputs, IEnumerable<AudioDevice> inputs)
    {
        // Taken before the rescan, so the message below clears only when a cable newly appears.
        var required = NeedsStreamingCable;
        _streamingCables = AudioDevices.FindStreamingCables(outputs, inputs).ToArray();
        // The saved receiver is kept if still present; otherwise the first pair found, or none.
        var previous = _streamingCables.FirstOrDefault(cable => cable.Receiver.Id == Config.StreamingMicrophoneId);
        _streamingCable = previous.Receiver is null
            ? _streamingCables.Length == 0 ? null : _streamingCables[0]
            : previous;
        StreamingMicrophones.Clear();
        foreach (var cable in _streamingCables) StreamingMicrophones.Add(cable.Receiver);
        Raise(nameof(HasStreamingMic));
        Raise(nameof(NeedsStreamingCable));
        Raise(nameof(SelectedStreamingMicId));
        Raise(nameof(OutputRoutingHint));
        RefreshCommands();
        // Clears only the no-cable message, not other messages.
        if (required && !NeedsStreamingCable && _message == StreamingCableUnavailable) Message = "";
    }
    /// <summary>
    /// Re-raises all preview properties, redraws the waveform only for a live or recorded sample,
    /// not a file preview, and updates the timer labels.
    /// </summary>
    private void RefreshPreviewState() { foreach (var p in new[] { nameof(IsRecording), nameof(StateLabel), nameof(HasPreview), nameof(HasSampleActivity), nameof(PlaybackDuration), nameof(PreviewLabel), nameof(PreviewGlyph), nameof(RecordLabel), nameof(RecordGlyph), nameof(PreviewStatus), nameof(CanChangeRouting), nameof(CanSelectVoice) }) Raise(p); var waveform = new float[128]; if (!_previewFromFile && (IsRecording || HasPreview)) PreviewAudio.CopyWaveform(waveform); PreviewWaveform = waveform; RecordingTime = PreviewAudio.Duration.ToString(@"mm\:ss"); RefreshCommands(); UpdatePlaybackState(); }
    /// <summary>
    /// Hosted routing plays samples through the default output by passing null; standalone uses the
    /// monitoring device.
    /// </summary>
    private void PlayRecent() { if (!HasPreview) return; var output = HostedRouting ? null : MonitoringDeviceId; if (_previewFromFile && RecentFile is not null) _playback.Play(RecentFile, output); else _playback.Play(PreviewAudio.OpenRead(), output); Raise(nameof(PlaybackDuration)); }
    private async Task ProcessFileAsync()
    {
        // An AI voice needs a runtime before any file is chosen.
        if (IsAi) { DiscoverRuntime(); if (!AiRuntimeConfigured) { Message = "Prepare AI before starting this voice."; return; } }
        var input = _dialogs.OpenFile(Text["Process audio file"], Text["Audio files"] + "|*.wav;*.mp3;*.flac;*.m4a;*.aac"); if (input is null || SelectedVoice is null) return;
        // The default export name is the input name with a fixed suffix and the .wav extension.
        var output = _dialogs.SaveFile(Text["Export processed audio"], "PCM WAV|*.wav", Path.GetFileNameWithoutExtension(input) + "-DORVEVIA.wav"); if (output is null) return;
        _playback.Dispose(); FileBusy = true; _fileCancellation = new CancellationTokenSource(); FileProgress = 0;
        // Progress arrives from 0 to 1 and is shown as 0 to 100. The export becomes the preview
        // only after success.
        try { UpdateState(); await new AudioFileProcessor().ProcessAsync(input, output, _engines.Create(Config, SelectedVoice), new Progress<double>(v => FileProgress = v * 100), _fileCancellation.Token); _previewFromFile = true; RecentFile = output; Message = "Audio exported."; }
        catch (OperationCanceledException) { Message = "Conversion cancelled."; }
        finally { _fileCancellation.Dispose(); _fileCancellation = null; FileBusy = false; RefreshPreviewState(); }
    }
    private async Task QuickImportModelAsync()
    {
        if (!EnsureModelImport()) return;
        // Several files can be chosen; an empty selection does nothing.
        var paths = _dialogs.OpenFiles(Text["Upload voice"], Text["RVC model files"] + " (*.pth; *.zip)|*.pth;*.zip|" + Text["All files"] + " (*.*)|*.*");
        if (paths.Length == 0) return;
        // Linked to the lifetime token, so disposal also stops the import.
        Busy = true; ImportBusy = true; _importCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var failures = new List<string>(); var added = 0; var duplicate = 0; VoiceProfile? first = null;
        try
        {
            ImportStatus = Text["Checking model files…"];
            var valid = new List<string>();
            // Paths that differ only in case are checked once.
            foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                _importCancellation.Token.ThrowIfCancellationRequested();
                // Only I/O, data, access and argument errors mark a file as failed; other
                // exceptions end the whole import.
                try { await Task.Run(() => VoiceModelService.ValidateImportSource(path), _importCancellation.Token); valid.Add(path); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
                { _log.Error("Check voice archive", ex); failures.Add(Path.GetFileName(path)); }
            }
            if (valid.Count == 0) { Message = "No valid RVC models found in the selected files."; return; }
            // With no runtime the method returns after validation; the finally block still resets
            // state.
            if (!await EnsureRuntimeAsync(_importCancellation.Token)) return;
            UpdateState();
            for (var i = 0; i < valid.Count; i++)
            {
                _importCancellation.Token.ThrowIfCancellationRequested(); var path = valid[i];
                ImportStatus = string.Format(Text["Importing {0}/{1}: {2}"], i + 1, valid.Count, Path.GetFileName(path));
                try
                {
                    // Plan access is checked again per file, so a plan change stops the remaining
                    // imports.
                    if (!EnsureModelImport()) break;
                    var model = await _models.ImportAsync(path, "", "User-selected model. Refer to the original publisher's license.", _importCancellation.Token, ModelCompanionFiles.FindIndex(path));
                    // Skip models whose content is already in the library.
                    if (!string.IsNullOrEmpty(model.Sha256) && _aiProfiles.Any(p => p.ModelPath is not null && p.Sha256 == model.Sha256 && p.CanUse))
                    {
                        // The copy just imported is removed, and the existing voice stays.
                        await _models.RemoveAsync(model);
                        duplicate++;
                        continue;
                    }
                    // The library is saved after each model, so earlier imports survive a later
                    // failure or cancellation.
                    _aiProfiles.Add(model); await SaveLibraryAsync(); first ??= model; added++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { _log.Error("Import " + Path.GetFileName(path), ex); failures.Add(Path.GetFileName(path)); }
            }
            // For example, 3 added, 1 duplicate and one failure gives "Added 3 voices · 1 already
            // in library · 1 failed." followed by the failed file name.
            Message = string.Format(Text["Added {0} voices · {1} already in library · {2} failed."], added, duplicate, failures.Count) + (failures.Count == 0 ? "" : " " + string.Join(", ", failures));
        }
        catch (OperationCanceledException) { Message = string.Format(Text["Import stopped. {0} voices added."], added); }
        finally { if (first is not null) RevealImportedVoice(first.Id); _pendingModelPath = _pendingIndexPath = null; RefreshImportSelection(); _importCancellation.Dispose(); _importCancellation = null; ImportBusy = false; ImportStatus = ""; Busy = false; QueuePreparation(); }
    }
    private async Task EditVoiceAsync()
    {
        var voice = SelectedVoice; if (voice is null) return;
        // A dialog result with a blank name cancels the edit.
        var edits = _dialogs.EditVoice(voice, Language); if (edits is null || string.IsNullOrWhiteSpace(edits.Name)) return;
        var image = edits.ImagePath; string? importedImage = null;
        // A newly chosen image is stored as managed artwork off the UI thread; an unchanged image
        // is kept.
        if (image != voice.Thumbnail && image is not null)
        {
            image = importedImage = await Task.Run(() => VoiceArtwork.Store(image));
        }
        // Category changes only for Male or Female; any other answer keeps the old category.
        var profile = voice with { DisplayName = edits.Name.Trim(), Category = edits.Gender is "Male" or "Female" ? edits.Gender : voice.Category, Thumbnail = image };
        ReplaceProfile(profile);
        try { await SaveLibraryAsync(); }
        catch { ReplaceProfile(voice); VoiceArtwork.RemoveManaged(importedImage); throw; }
        // The old managed image is removed only after a successful save.
        if (image != voice.Thumbnail) VoiceArtwork.RemoveManaged(voice.Thumbnail);
        VoiceView.Refresh(); Raise(nameof(VoiceCountLabel)); Message = "Voice updated.";
    }

    /// <summary>
    /// The one host payload download. StartVoicePayloadAsync reuses it while it runs or after it
    /// succeeds.
    /// </summary>
    private Task<bool>? _voicePayloadTask;
    private string _voicePayloadStatus = "";
    private bool _voicePayloadFailed;
    /// <summary>Configures or prepares AI once before model analysis. A chosen existing runtime remains user-owned.</summary>
    private async Task<bool> EnsureRuntimeAsync(CancellationToken? token = null)
    {
        // Host application path: large model payload is fetched lazily, with the first user action.
        if (_options.PrepareBundledPayload is not null)
        {
            // Waits for the payload download, then reports whether it produced a configured
            // runtime.
            await StartVoicePayloadAsync().WaitAsync(token ?? _lifetime.Token);
            DiscoverRuntime();
            return AiRuntimeConfigured;
        }
        DiscoverRuntime();
        if (AiRuntimeConfigured) return true;
        // A host that fixes the runtime folder, or disallows setup, gets no install here.
        if (!CanSetUpRuntime || _options.AiRuntimeDirectory is not null) { Message = "Your host application manages AI setup."; return false; }
        SetRuntimeProgress("Preparing AI for first use. This may download several GB; keep the app open.");
        if (_runtimeInstaller is null) throw new IOException("AI runtime installer is unavailable.");
        // Installs into the host's install folder, or into a "runtime" folder next to the app.
        var destination = _options.RuntimeInstallDirectory ?? Path.Combine(AppContext.BaseDirectory, "runtime");
        // Cancellation propagates to the caller; any other install failure is logged and returns
        // false.
        try { await _runtimeInstaller.InstallAsync(destination, new Progress<string>(SetRuntimeProgress), token ?? _lifetime.Token); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _log.Error("Install voice AI runtime", ex); Message = "AI setup failed. Check your connection or choose an existing AI runtime."; return false; }
        // An install that finished but left no prepared Python is treated as an error.
        if (!TryConfigureRuntime(destination)) throw new IOException("RVC setup did not produce a usable runtime.");
        await _store.SaveAsync(Config);
        return true;
    }
    private void SetRuntimeProgress(string stage)
    {
        // A "label\nprogress" pair translates only its label.
        var parts = stage.Split('\n', 2);
        // During an import or runtime setup the stage shows in ImportStatus. For example,
        // "Downloading\n45%" becomes the translated "Downloading" plus " 45%". Otherwise the stage
        // becomes the message.
        if (ImportBusy)
        {
            ImportStatus = parts.Length == 2 ? Text[parts[0]] + " " + parts[1] : Text[stage];
            return;
        }

        Message = stage;
    }
    private Task<bool> StartVoicePayloadAsync()
    {
        // A running download, or one that returned true, is reused. A finished false or failed one
        // is replaced by a new attempt, which is how Retry works.
        if (_voicePayloadTask is { IsCompleted: false } or { IsCompletedSuccessfully: true, Result: true }) return _voicePayloadTask;
        return _voicePayloadTask = LoadVoicePayloadAsync();
    }
    private async Task<bool> LoadVoicePayloadAsync()
    {
        // Without a host payload there is nothing to fetch, and success is reported.
        if (_options.PrepareBundledPayload is not { } prepare) return true;
        SetVoicePayloadStatus("Downloading Voice AI…");
        try
        {
            // Late progress is ignored after disposal, after a failure, or once the status has
            // been cleared.
            var progress = new Progress<string>(stage => { if (!_disposed && !VoicePayloadFailed && HasVoicePayloadStatus) SetVoicePayloadStatus(stage); });
            // The host download runs on a worker thread.
            await Task.Run(() => prepare(progress, _lifetime.Token));
            if (_disposed) return false;
            DiscoverRuntime();
            // The payload may bring AI models, so the library is reloaded and the list rebuilt
            // with the same selection.
            var loaded = await _models.LoadAsync();
            if (_disposed) return false;
            _aiProfiles = loaded.Where(profile => !profile.IsBasic).ToList();
            PopulateVoices(SelectedVoice?.Id);
            QueuePreparation();
            SetVoicePayloadStatus("");
            return true;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return false; }
        catch (Exception ex)
        {
            _log.Error("Download Voice AI", ex);
            SetVoicePayloadStatus("Voice AI download failed. Retry to continue.", failed: true);
            return false;
        }
    }
    private void SetVoicePayloadStatus(string status, bool failed = false)
    {
        // A "label\nprogress" pair translates only its label.
        var parts = status.Split('\n', 2);
        // A status with a progress part translates only its label; a plain status is translated
        // whole.
        _voicePayloadStatus = parts.Length == 2 ? Text[parts[0]] + " " + parts[1] : Text[status];
        _voicePayloadFailed = failed;
        Raise(nameof(VoicePayloadStatus)); Raise(nameof(HasVoicePayloadStatus)); Raise(nameof(VoicePayloadFailed)); RefreshCommands();
    }
    private async Task PrepareRuntimeAsync()
    {
        // ImportBusy routes runtime progress into ImportStatus and enables the cancel command,
        // which cancels this linked source.
        Busy = true; ImportBusy = true; using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token); _importCancellation = cancellation;
        // Cancellation is reported only when this source was cancelled.
        try { if (await EnsureRuntimeAsync(cancellation.Token)) Message = "AI runtime selected."; }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { Message = "AI setup cancelled. You can try again."; }
        finally { _importCancellation = null; ImportStatus = ""; ImportBusy = false; Busy = false; QueuePreparation(); }
    }
    private async Task ChooseRuntimeAsync()
    {
        var path = _dialogs.SelectFolder(Text["Select the installed AI runtime folder."], RvcRoot);
        if (path is null) return;
        // The folder must contain a prepared Python; otherwise nothing is stored.
        if (!TryConfigureRuntime(path)) { Message = "Choose a verified AI runtime folder or use Prepare AI."; return; }
        // The chosen runtime is saved at once, then preparation is queued.
        await _store.SaveAsync(Config); Message = "AI runtime selected."; QueuePreparation();
    }
    private bool ChooseModelFile()
    {
        if (!EnsureModelImport()) return false;
        // The dialog opens in the folder of the last chosen model when there is one.
        var path = _dialogs.OpenFile(Text["Choose .pth or .zip"], Text["RVC model files"] + " (*.pth; *.zip)|*.pth;*.zip|" + Text["All files"] + " (*.*)|*.*", _pendingModelPath is null ? null : Path.GetDirectoryName(_pendingModelPath));
        if (path is null)
            return false;
        // Only an existing .pth or .zip file is accepted, ignoring case.
        if (!File.Exists(path) || Path.GetExtension(path).ToLowerInvariant() is not ".pth" and not ".zip")
        {
            Message = "Choose an existing .pth or .zip model file.";
            return false;
        }
        _pendingModelPath = path;
        // A matching index found next to the model is selected at once; choosing a new model drops
        // an index chosen earlier.
        _pendingIndexPath = ModelCompanionFiles.FindIndex(path);
        // Files can be chosen before the runtime exists; a hint says the runtime is still needed.
        Message = NeedsAiSetup ? "Files can be selected now. Install or select the AI runtime before adding the voice." : "";
        RefreshImportSelection();
        return true;
    }

    private void ChooseIndexFile()
    {
        var path = _dialogs.OpenFile(Text["Choose .index (optional)"], Text["RVC index files"] + " (*.index)|*.index|" + Text["All files"] + " (*.*)|*.*", _pendingModelPath is null ? null : Path.GetDirectoryName(_pendingModelPath));
        if (path is null)
            return;
        // Only an existing file with the .index extension is accepted, ignoring case.
        if (!File.Exists(path) || !Path.GetExtension(path).Equals(".index", StringComparison.OrdinalIgnoreCase))
        {
            Message = "Choose an existing .index file.";
            return;
        }
        _pendingIndexPath = path;
        RefreshImportSelection();
    }

    private void RefreshImportSelection()
    {
        foreach (var p in new[] { nameof(HasPendingModel), nameof(HasPendingIndex), nameof(PendingModelName), nameof(PendingIndexName), nameof(PendingModelPath), nameof(PendingIndexPath) }) Raise(p);
        RefreshCommands();
    }
    private async Task ImportModelAsync()
    {
        if (!EnsureModelImport()) return;
        if (_pendingModelPath is not { } path) return; Busy = true;
        try {
            // Validate the source file off the UI thread before importing it.
            await Task.Run(() => VoiceModelService.ValidateImportSource(path), _lifetime.Token);
            // Validation comes before the runtime check, so a bad file is rejected before any
            // runtime download.
            if (!await EnsureRuntimeAsync()) return; UpdateState(); Message = "Validating model…";
            // A blank license becomes the default notice. A model whose Id already exists replaces
            // the old entry.
            var model = await _models.ImportAsync(path, ImportName, string.IsNullOrWhiteSpace(License) ? "User-selected model. Refer to the original publisher's license." : License, _lifetime.Token, _pendingIndexPath); var index = _aiProfiles.FindIndex(p => p.Id == model.Id);
            if (index >= 0) _aiProfiles[index] = model; else _aiProfiles.Add(model);
            // The pending selection is cleared only after a successful save.
            await SaveLibraryAsync(); RevealImportedVoice(model.Id); Message = "Model imported."; _pendingModelPath = _pendingIndexPath = null; RefreshImportSelection();
        } finally { Busy = false; QueuePreparation(); }
    }

    private void RevealImportedVoice(string id)
    {
        // A successful import otherwise disappears behind the previous list filters.
        Search = "";
        Category = "All";
        // Rebuilding with the imported Id selects it.
        PopulateVoices(id);
    }
    private async Task AttachIndexAsync()
    {
        if (SelectedVoice is null) return; var path = _dialogs.OpenFile(Text["Attach .index"], "FAISS|*.index"); if (path is null) return;
        // The updated profile is shown before the library is saved.
        Busy = true; try { ReplaceProfile(await _models.AttachIndexAsync(SelectedVoice, path, _lifetime.Token)); await SaveLibraryAsync(); } finally { Busy = false; }
    }
    private void UpdateCapabilities()
    {
        // Formant applies only to basic voices. Pitch works for basic voices and for AI voices
        // with F0.
        foreach (var p in MainParameters) p.Enabled = p.Name == "Formant / timbre" ? !IsAi : !IsAi || SelectedVoice?.HasF0 == true;
        // AI sliders need a usable AI voice. Index rate also needs an index, pitch and protection
        // need F0, and RMS mix needs nothing more.
        foreach (var p in AiParameters) p.Enabled = (SelectedVoice?.CanUse ?? false) && IsAi && p.Name switch { "Index rate" => SelectedVoice?.IndexPath is not null, "Pitch / F0" or "Consonant protection" => SelectedVoice?.HasF0 == true, _ => true };
    }
    private void BuildParameters()
    {
        // Each slider reads the working voice through a closure and writes back through
        // ApplyVoice, so a move reaches the session at once.
        Add(MainParameters, "Pitch", -12, 12, "st", "Pitch changes while speech duration stays constant.", s => s.Pitch, (s,v) => s with { Pitch = v });
        Add(MainParameters, "Formant / timbre", -6, 6, "st", "Moves the spectral envelope independently of pitch. Basic DSP only.", s => s.Timbre, (s,v) => s with { Timbre = v });
        Add(EqParameters, "Bass", -12, 12, "dB", "150 Hz", s => s.Bass, (s,v) => s with { Bass = v });
        Add(EqParameters, "Mid", -12, 12, "dB", "1 kHz", s => s.Mid, (s,v) => s with { Mid = v });
        Add(EqParameters, "Treble", -12, 12, "dB", "7 kHz", s => s.Treble, (s,v) => s with { Treble = v });
        Add(AdvancedEq, "125 Hz", -12, 12, "dB", "Low body", s => s.Eq125, (s,v) => s with { Eq125 = v });
        Add(AdvancedEq, "500 Hz", -12, 12, "dB", "Warmth", s => s.Eq500, (s,v) => s with { Eq500 = v });
        Add(AdvancedEq, "2 kHz", -12, 12, "dB", "Presence", s => s.Eq2000, (s,v) => s with { Eq2000 = v });
        Add(AdvancedEq, "4 kHz", -12, 12, "dB", "Definition", s => s.Eq4000, (s,v) => s with { Eq4000 = v });
        Add(AdvancedEq, "8 kHz", -12, 12, "dB", "Air", s => s.Eq8000, (s,v) => s with { Eq8000 = v });
        Add(NoiseParameters, "Gate threshold", -72, -12, "dB", "Hysteresis closes 4.4 dB below the opening threshold.", s => s.GateThresholdDb, (s,v) => s with { GateThresholdDb = v });
        Add(NoiseParameters, "Gate attack", .5, 20, "ms", "Short attack preserves speech onsets.", s => s.GateAttackMs, (s,v) => s with { GateAttackMs = v });
        Add(NoiseParameters, "Gate release", 20, 400, "ms", "Smooths word endings.", s => s.GateReleaseMs, (s,v) => s with { GateReleaseMs = v });
        Add(NoiseParameters, "Gate hold", 0, 250, "ms", "Keeps the gate open between syllables.", s => s.GateHoldMs, (s,v) => s with { GateHoldMs = v });
        Add(NoiseParameters, "Suppression", .1, 1, "", "Speech-focused noise reduction. Light 0.5 / Standard 0.85 / Strong 1.0.", s => s.Suppression, (s,v) => s with { Suppression = v });
        Add(EffectParameters, "Echo mix", 0, .6, "", "230 ms delay with bounded feedback.", s => s.EchoMix, (s,v) => s with { EchoMix = v });
        Add(EffectParameters, "Reverb mix", 0, .6, "", "Lightweight room network.", s => s.ReverbMix, (s,v) => s with { ReverbMix = v });
        Add(EffectParameters, "Chorus mix", 0, .6, "", "Modulated 12–20 ms doubling.", s => s.ChorusMix, (s,v) => s with { ChorusMix = v });
        Add(EffectParameters, "Robot frequency", 20, 160, "Hz", "Ring modulation carrier.", s => s.RobotHz, (s,v) => s with { RobotHz = v });
        Add(EffectParameters, "Distortion drive", 1, 8, "×", "Soft saturation before the output limiter.", s => s.Drive, (s,v) => s with { Drive = v });
        Add(AiParameters, "Pitch / F0", -12, 12, "st", "Requires an F0-enabled RVC model.", s => s.Pitch, (s,v) => s with { Pitch = v });
        Add(AiParameters, "Index rate", 0, 1, "", "Requires a compatible .index. Disabled when not installed.", s => s.IndexRate, (s,v) => s with { IndexRate = v });
        Add(AiParameters, "Consonant protection", 0, .5, "", "Unvoiced feature protection; requires F0. 0.5 disables protection.", s => s.Protect, (s,v) => s with { Protect = v });
        Add(AiParameters, "RMS mix", 0, 1, "", "0 follows input loudness; 1 keeps model loudness.", s => s.RmsMix, (s,v) => s with { RmsMix = v });

        // Effect switches apply to the session immediately.
        void Toggle(string name, Func<VoiceSettings, bool> get, Func<VoiceSettings, bool, VoiceSettings> set) => Effects.Add(new ToggleParameter(name, () => get(_voice), v => ApplyVoice(set(_voice, v)), Text.Translate));
        Toggle("Reverb", s => s.Reverb, (s,v) => s with { Reverb = v });
        Toggle("Echo", s => s.Echo, (s,v) => s with { Echo = v });
        Toggle("Chorus", s => s.Chorus, (s,v) => s with { Chorus = v });
        Toggle("Robot", s => s.Robot, (s,v) => s with { Robot = v });
        Toggle("Distortion", s => s.Distortion, (s,v) => s with { Distortion = v });
        Toggle("Radio / telephone", s => s.Telephone, (s,v) => s with { Telephone = v });
        Toggle("Compressor", s => s.Compressor, (s,v) => s with { Compressor = v });
        Toggle("Limiter", s => s.Limiter, (s,v) => s with { Limiter = v });
    }
    /// <summary>
    /// Registers the slider both in its display group and in the full list used for re-raising.
    /// </summary>
    private void Add(ObservableCollection<SliderParameter> group, string name, double min, double max, string unit, string hint, Func<VoiceSettings, float> get, Func<VoiceSettings, float, VoiceSettings> set) { var p = new SliderParameter(name, min, max, unit, hint, () => get(_voice), v => ApplyVoice(set(_voice, (float)v)), Text.Translate); group.Add(p); _allParameters.Add(p); }
    private void ApplyEqPreset(string preset)
    {
        // Each preset changes only EQ, leaving pitch formant, gate, gain and effects alone.
        var baseline = _voice with { Bass=0,Mid=0,Treble=0,Eq125=0,Eq500=0,Eq2000=0,Eq4000=0,Eq8000=0 };
        // For example, "Radio" sets Eq125 and Eq8000 to -12 dB and Mid to +3 dB, with the other
        // bands at 0. An unknown name resets all bands.
        var voice = preset switch
        {
            "Warm" => baseline with { Bass=3,Treble=-2 },
            "Bright" => baseline with { Treble=4,Bass=-2 },
            "Clear Voice" => baseline with { Mid=2,Eq4000=2,Bass=-2 },
            "Deep" => baseline with { Bass=5,Treble=-3 },
            "Radio" => baseline with { Eq125=-12,Eq8000=-12,Mid=3 },
            _ => baseline
        };
        // Goes through ApplyVoice, so a live session hears the new EQ at once.
        ApplyVoice(voice);
    }
    private void Tick()
    {
        // Peaks are scaled to 0–100 for the meters. Latency shows only while live or recording.
        if (_disposed) return; var snapshot = _session.Snapshot(); InputLevel = snapshot.InputPeak * 100f; OutputLevel = snapshot.OutputPeak * 100f; Latency = Running || IsRecording ? $"≈ {snapshot.EstimatedMs:0} ms" : "— ms"; RecordingTime = PreviewAudio.Duration.ToString(@"mm\:ss");
        // Preview state refreshes once per change in recording state, not on every tick.
        if (_lastRecording != IsRecording) { _lastRecording = IsRecording; RefreshPreviewState(); }
        if (IsRecording) { var waveform = new float[128]; _recording.CopyWaveform(waveform); PreviewWaveform = waveform; }
        // An audition whose recording ended by itself is finished here, once, when no other task
        // runs.
        if (_auditionActive && !IsRecording && !Busy && _auditionTask.IsCompleted)
        {
            _auditionTask = FinishAutomaticAuditionAsync();
        }
        // Command states are re-checked only every tenth tick.
        Raise(nameof(PreviewLabel)); Raise(nameof(PreviewGlyph)); Raise(nameof(PreviewStatus)); UpdatePlaybackState(); if (++_ticks % 10 == 0) RefreshCommands();
    }
    private void UpdatePlaybackState()
    {
        // The seeking flag stops the setter from seeking back. For example, 75 s formats as
        // "01:15", and minutes are not capped at 59.
        _seeking = true; PlaybackPosition = _playback.Position.TotalSeconds; _seeking = false; var duration = TimeSpan.FromSeconds(PlaybackDuration); var position = _playback.Position; PlaybackTime = $"{(int)position.TotalMinutes:00}:{position.Seconds:00} / {(int)duration.TotalMinutes:00}:{duration.Seconds:00}";
    }
    /// <summary>
    /// Logs the fault and shows a device message. An active audition is finished so its sample is
    /// kept; otherwise the session stops.
    /// </summary>
    private void OnFaulted(string message) => _timer.Dispatcher.BeginInvoke(async () => { if (_disposed) return; _log.Error("Audio stopped", new IOException(message)); Message = "Audio stopped. Check your devices and start again."; try { if (_auditionActive && !Busy) { await FinishAuditionAsync(); return; } await StopAsync(); } catch (Exception ex) { HandleError(ex); } });
    /// <summary>
    /// Device start failures map to a message for their role. Messages mentioning RVC or Python map
    /// to an AI message, and anything else to a generic one.
    /// </summary>
    private void HandleError(Exception ex) { _log.Error("Application operation", ex); Message = ex is AudioStartException start ? start.Role switch { AudioDeviceRole.Input => "Cannot open the microphone. Select an available microphone and try again.", AudioDeviceRole.Monitoring => "Cannot open the monitoring device. Select another device or turn off monitoring.", _ => "Cannot open the voice output. Select an available output device and try again." } : ex.Message.Contains("RVC", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("Python", StringComparison.OrdinalIgnoreCase) ? "Unable to start AI. Check the runtime and model." : "Unable to complete this action. Check the file or device and try again."; RefreshCommands(); }
    public PerformanceSnapshot GetPerformanceSnapshot() => _session.Snapshot();
    private void RefreshLocalizedText()
    {
        Raise(nameof(VoiceCountLabel)); Raise(nameof(SelectedVoiceName)); Raise(nameof(PreparationLabel));
        // Every translated property is re-raised after a language change.
        foreach (var p in new[] { nameof(Language), nameof(StartLabel), nameof(StartTooltip), nameof(ListenLabel), nameof(StateLabel), nameof(SelectedDescription), nameof(SelectedAvailability), nameof(Message), nameof(PreviewLabel), nameof(RecordLabel), nameof(PreviewStatus), nameof(OutputRoutingHint), nameof(StreamingMicStatus) }) Raise(p);
        foreach (var parameter in _allParameters) { parameter.Raise(nameof(SliderParameter.Label)); parameter.Raise(nameof(SliderParameter.Description)); }
        foreach (var effect in Effects) effect.Raise(nameof(ToggleParameter.Label));
        foreach (var item in CategoryChoices.Concat(QualityChoices).Concat(CleanupChoices)) item.Raise(nameof(ChoiceItem.Label));
        Raise(nameof(PendingModelName)); Raise(nameof(PendingIndexName));
        // Refreshing the view re-applies the search filter, which matches translated names.
        VoiceView.Refresh();
    }
    private bool TryConfigureRuntime(string directory)
    {
        // A folder counts as a runtime only if it holds a prepared Python.
        var python = RvcRuntimeInstaller.FindPreparedPython(directory);
        if (python is null) return false;
        _state.Current = Config with { RvcRoot = directory, PythonPath = python };
        // Raises every property that depends on the runtime paths.
        Raise(nameof(RvcRoot)); Raise(nameof(AiRuntimeConfigured)); Raise(nameof(NeedsAiSetup)); Raise(nameof(ShowAiSetup)); RefreshCommands();
        return true;
    }
    private void DiscoverRuntime()
    {
        // Existing paths are kept as long as both still exist.
        if (AiRuntimeConfigured) return;
        // Persisted paths are application state, but a newly installed or migrated bundle has a different root.
        if (_options.RuntimeInstallDirectory is { } persisted)
        {
            // An install folder takes precedence, then an existing runtime folder, then the
            // bundled one.
            if (TryConfigureRuntime(persisted)
                || (_options.ExistingRuntimeDirectory is { } existing && TryConfigureRuntime(existing))) return;
            // Otherwise adopt the bundled runtime, which resets a CUDA preference to automatic.
            if (_options.BundledRuntimeDirectory is { } bundled && TryConfigureRuntime(bundled)
                && Config.RuntimePreference == "cuda")
            {
                // Only a bundled runtime adopted here resets a cuda preference to auto.
                _state.Current = Config with { RuntimePreference = "auto" };
            }
            return;
        }
        // A host-fixed folder is tried alone, with no fallback search.
        if (_options.AiRuntimeDirectory is { } host) { TryConfigureRuntime(host); return; }
        var home = new DirectoryInfo(AppContext.BaseDirectory);
        // Search a few parent folders of the app for a runtime without scanning the whole disk.
        for (var depth = 0; home is not null && depth < 7; depth++, home = home.Parent)
        {
            // The app folder and up to six parents are searched, with three folder names each, for
            // at most 21 checks.
            foreach (var folder in new[] { "runtime", "rvc", Path.Combine(".tools", "rvc") })
            {
                if (TryConfigureRuntime(Path.Combine(home.FullName, folder))) return;
            }
        }
    }
    /// <summary>
    /// Finds every ICommand property by reflection and refreshes each async or relay command.
    /// </summary>
    private void RefreshCommands() { foreach (var property in GetType().GetProperties().Where(p => typeof(ICommand).IsAssignableFrom(p.PropertyType))) { switch (property.GetValue(this)) { case AsyncCommand async: async.Refresh(); break; case RelayCommand relay: relay.Refresh(); break; } } }
    public async ValueTask DisposeAsync()
    {
        // Marks disposal first, so handlers and loops stop, then stops the timer and cancels file,
        // import and lifetime tokens.
        if (_disposed) return; _disposed = true; _timer.Stop(); _fileCancellation?.Cancel(); _importCancellation?.Cancel(); _lifetime.Cancel();
        _session.Faulted -= OnFaulted;
        _session.MonitorFaulted -= OnMonitorFaulted;
        // Cancellation from the preparation loop is expected and ignored here.
        try { await _prepareTask; } catch (OperationCanceledException) { }
        if (_voicePayloadTask is not null) await _voicePayloadTask;
        // Each remaining task is awaited and its failure only logged, so one failure does not stop
        // shutdown.
        foreach (var task in new[] { _fileTask, _modelTask, _auditionTask, _switchTask, ((AsyncCommand)StartCommand).Execution, ((AsyncCommand)ToggleListenCommand).Execution, ((AsyncCommand)TestStreamingMicCommand).Execution }) if (task is not null) try { await task; } catch (Exception ex) { _log.Error("Cancel background operation", ex); }
        try
        {
            // Settings are saved after work ends, so the last voice and selection are kept.
            try { UpdateState(); await _store.SaveAsync(Config); } catch (Exception ex) { _log.Error("Save settings on shutdown", ex); }
        }
        finally
        {
            // Audio and engine resources are released even if saving failed, and the lifetime
            // source is disposed last.
            await _session.DisposeAsync(); if (_engines is IAsyncDisposable disposableEngine) await disposableEngine.DisposeAsync(); _playback.Dispose(); await ClearRenderedAuditionAsync(); await _recording.DisposeAsync(); _lifetime.Dispose();
        }
    }
}
