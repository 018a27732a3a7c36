/*
 * Backs the main dashboard screen by exposing settings from the shared AppRuntime state as
 * bindable properties. Most setters start a save with SaveAsync without awaiting it, and runtime
 * service events (connection status, server status, activity lines) reach the UI thread through
 * Dispatch. The active preset drives the event-row list, the overlay settings and the gacha widget
 * selection; switching presets or editing events goes through RefreshEvents, which either diffs
 * rows in place or, in deferred mode, clears them and refills them in timed batches. In deferred
 * mode, voice and row loading waits until EnsurePresentationLoadedAsync is called, and
 * SetPresentationActiveAsync pauses or resumes that loading through a generation counter. Plan
 * limits from CurrentPlan gate presets, events, speech features and overlay choices, and guard
 * flags keep list rebuilds from triggering setter side effects.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CybeRia.Core;
using CybeRia.Infrastructure;
using CybeRia.Wpf.Services;
using CybeRia.Wpf.Views;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// Derives from LocalizedViewModel, whose Set, Raise, SetLocalized and ObserveLocalization members
/// are used throughout; several setters use the bool result of Set to decide whether follow-up
/// raises or work run.
/// </summary>
public sealed class DashboardViewModel : LocalizedViewModel
{
    private readonly AppRuntime _runtime;
    private readonly Action<DialogViewModel> _showDialog;
    /// <summary>
    /// Raw status words, not display text; the status label properties map them to localization
    /// keys. TikTokStatus is only ever given "Connecting", "Connected" or "Disconnected" here,
    /// because OnTikTokStatus folds "Ended" into "Disconnected".
    /// </summary>
    private string _tikTokStatus = "Disconnected";
    private string _minecraftStatus = "Stopped";
    private string _statusMessage = string.Empty;
    /// <summary>
    /// Localization keys for the busy labels. ToggleTikTokAsync and OnTikTokStatus swap the TikTok
    /// key; ToggleMinecraftAsync and InstallMinecraftAsync swap the server key.
    /// </summary>
    private string _tikTokBusyKey = "Connecting";
    private string _minecraftBusyKey = "StartingServer";
    private PresetState _activePreset;
    private int _playQuantity = 1;
    private int _viewerCount;
    /// <summary>
    /// The busy flags drive labels and command availability, while each "OperationInProgress" flag
    /// is true only while a toggle or install method is awaiting. Status event handlers check it so
    /// an incoming event does not clear the busy flag in the middle of that operation.
    /// </summary>
    private bool _isTikTokBusy;
    private bool _tikTokOperationInProgress;
    private bool _isMinecraftBusy;
    private bool _minecraftOperationInProgress;
    private string _speechDemoText;
    private GiftRegionOption _selectedGiftRegion;
    /// <summary>
    /// True only inside BuildGiftRegionOptions, so a selection the bound list pushes back while it
    /// is cleared and refilled does not start a region change.
    /// </summary>
    private bool _buildingGiftRegionOptions;
    private readonly RelayCommand _addEventCommand;
    private readonly RelayCommand _cancelRepeatsCommand;
    /// <summary>
    /// Set once in the constructor. When true, voice options and event rows are not built up front:
    /// they load after EnsurePresentationLoadedAsync, and RefreshEvents refills rows in batches
    /// instead of diffing them.
    /// </summary>
    private readonly bool _deferPresentation;
    /// <summary>
    /// _presentationStarted flips to true once and stays there; _presentationActive toggles as the
    /// view is shown or hidden, and the batch loader stops while it is false.
    /// </summary>
    private bool _presentationStarted;
    private bool _presentationActive;
    private bool _isLoadingEvents;
    /// <summary>
    /// Bumped by every RefreshEvents call and by deactivation. A batch load captures the value when
    /// it starts and quits once the value differs, so a stale load never appends rows for an older
    /// event list.
    /// </summary>
    private int _eventRowsGeneration;
    /// <summary>
    /// The most recent batch-load task, returned to callers that ask for loading while a load is
    /// already active.
    /// </summary>
    private Task _presentationLoad;
    /// <summary>
    /// True between the deferred clearing of rows and the first batch that refills them;
    /// LoadEventRowsAsync clears it.
    /// </summary>
    private bool _isPreviewDeferred;


    public event EventHandler AccountChanged;

    public string ServerVersionLabel => _runtime.State.Settings.ServerVersion;
    /// <summary>
    /// Returns a new command object on every read; each one opens the game-rules dialog.
    /// </summary>
    public ICommand OpenGameRulesCommand => new RelayCommand(_ => _showDialog(new GameRulesDialogViewModel(_runtime)));

    public bool CanUseAdvancedChatSpeech => _runtime.CurrentPlan.CanUseAdvancedChatSpeech;
    public bool ChatSpeechAdvancedEnabled
    {
        // Reads false whenever the plan lacks advanced chat speech, whatever the stored flag says.
        // Writes are ignored in that case, both here and again inside ChangeSpeech.
        get => CanUseAdvancedChatSpeech && _runtime.State.Settings.ChatSpeech.Enabled;
        set { if(CanUseAdvancedChatSpeech) ChangeSpeech(s => s.Enabled = value, nameof(ChatSpeechAdvancedEnabled)); }
    }
    public IReadOnlyList<LocalizedOption> SpeechAudienceOptions => SpeechOptions(("Everyone","SpeechEveryone"),("Followers","SpeechFollowers"),("Subscribers","SpeechSubscribers"));
    public IReadOnlyList<LocalizedOption> SpeechContentOptions => SpeechOptions(("TextAndNumbers","SpeechTextAndNumbers"),("LettersOnly","SpeechLettersOnly"));
    public IReadOnlyList<LocalizedOption> SpeechLinkOptions => SpeechOptions(("Keep","SpeechReadLinks"),("Remove","SpeechRemoveLinks"),("SkipMessage","SpeechSkipLinks"));
    /// <summary>
    /// Builds a fresh array on each read of the three option properties; each tuple is (stored
    /// value, localization key for its label).
    /// </summary>
    private IReadOnlyList<LocalizedOption> SpeechOptions(params (string, string)[] items) => items.Select(item => new LocalizedOption(item.Item1, item.Item2, Localization, "")).ToArray();
    public string SpeechAudience { get => _runtime.State.Settings.ChatSpeech.Audience; set => ChangeSpeech(s => s.Audience = value, nameof(SpeechAudience)); }
    public string SpeechContent { get => _runtime.State.Settings.ChatSpeech.Content; set => ChangeSpeech(s => s.Content = value, nameof(SpeechContent)); }
    public string SpeechLinks { get => _runtime.State.Settings.ChatSpeech.Links; set => ChangeSpeech(s => s.Links = value, nameof(SpeechLinks)); }
    public bool SpeechRemoveEmoji { get => _runtime.State.Settings.ChatSpeech.RemoveEmoji; set => ChangeSpeech(s => s.RemoveEmoji = value, nameof(SpeechRemoveEmoji)); }
    public bool SpeechRemoveSymbols { get => _runtime.State.Settings.ChatSpeech.RemoveSymbols; set => ChangeSpeech(s => s.RemoveSymbols = value, nameof(SpeechRemoveSymbols)); }
    public bool SpeechPreventSpam { get => _runtime.State.Settings.ChatSpeech.PreventSpam; set => ChangeSpeech(s => s.PreventSpam = value, nameof(SpeechPreventSpam)); }
    /// <summary>
    /// Stored ranges are cooldown 0–60 seconds, character limit 1–1000, queue length 1–50 and queue
    /// age 1–120 seconds; for example, setting a cooldown of 75 stores 60.
    /// </summary>
    public int SpeechCooldown { get => _runtime.State.Settings.ChatSpeech.CooldownSeconds; set => ChangeSpeech(s => s.CooldownSeconds = Math.Clamp(value,0,60), nameof(SpeechCooldown)); }
    public int SpeechCharacterLimit { get => _runtime.State.Settings.ChatSpeech.MaximumCharacters; set => ChangeSpeech(s => s.MaximumCharacters = Math.Clamp(value,1,1000), nameof(SpeechCharacterLimit)); }
    public int SpeechQueueLength { get => _runtime.State.Settings.ChatSpeech.QueueLength; set => ChangeSpeech(s => s.QueueLength = Math.Clamp(value,1,50), nameof(SpeechQueueLength)); }
    public int SpeechQueueAge { get => _runtime.State.Settings.ChatSpeech.QueueAgeSeconds; set => ChangeSpeech(s => s.QueueAgeSeconds = Math.Clamp(value,1,120), nameof(SpeechQueueAge)); }
    public bool SpeechDropOldest { get => _runtime.State.Settings.ChatSpeech.DropOldest; set => ChangeSpeech(s => s.DropOldest = value, nameof(SpeechDropOldest)); }
    /// <summary>
    /// Shared write path for the chat-speech settings. Without the plan capability nothing changes.
    /// Otherwise the mutation is applied to the live settings object, the named property is raised
    /// and a save is started without awaiting it, so save errors are not seen here.
    /// </summary>
    private void ChangeSpeech(Action<ChatSpeechSettings> change,string property) {
        if(!CanUseAdvancedChatSpeech) return;
        change(_runtime.State.Settings.ChatSpeech); Raise(property); _=_runtime.SaveAsync();
    }

    public bool IsPreviewDeferred
    {
        get => _isPreviewDeferred;
        private set => Set(ref _isPreviewDeferred,value);
    }

    public bool IsLoadingEvents
    {
        get => _isLoadingEvents;
        private set => Set(ref _isLoadingEvents,value);
    }

    public ObservableCollection<PresetState> PresetItems { get; }
    public ObservableCollection<EventRowViewModel> DisplayEventRows => Events;

    public IReadOnlyList<LanguageOption> Languages => Localization.Languages;
    private SpeechLanguageOption _selectedSpeechLanguage;
    private bool _buildingVoiceOptions;

    public SpeechLanguageOption SelectedSpeechLanguage
    {
        get => _selectedSpeechLanguage;
        set
        {
            // Ignored during BuildVoiceOptions, for null, and when the value is unchanged.
            // Otherwise VoiceOptions is narrowed to the new language and its first voice is
            // selected through SelectedVoice, which saves it. The demo text is replaced with that
            // language's greeting, even if the user had typed their own.
            if(_buildingVoiceOptions || value is null || !Set(ref _selectedSpeechLanguage,value)) return;
            FilterVoiceOptions();
            if(VoiceOptions.Count > 0) SelectedVoice = VoiceOptions[0];
            SpeechDemoText = SpeechDemoDefault(value.Code);
        }
    }

    public PresetState ActivePreset
    {
        get => _activePreset;
        set
        {
            // Selecting the preset that is already active does nothing: no raise and no save.
            if (value is null || ReferenceEquals(_activePreset, value))
            {
                return;
            }

            // The runtime ids, gacha widget and the preset's custom colours are all updated before
            // any property is raised. This way, bindings that re-read the overlay selections find
            // matching entries.
            _activePreset = value;
            _runtime.State.ActivePresetId = value.Id;
            _runtime.TrackPresetActivation();
            _runtime.State.LastDashboardPresetId = value.Id;
            EnsureGachaSelectionForActivePreset();
            EnsureOverlayOptions();
            Raise();
            Raise(nameof(ActivePresetName));
            Raise(nameof(ActivePresetIconSource));
            RaiseOverlaySettings();
            Raise(nameof(OverlayUrl));
            Raise(nameof(OverlayPreviewUrl));
            // Passing true makes RefreshEvents rebind existing rows to the new preset's events by
            // position instead of rebuilding them; in deferred mode it clears the rows and reloads
            // them in batches.
            RefreshEvents(true);
            _ = _runtime.SaveAsync();
        }
    }

    public string ActivePresetName => ActivePreset.Name;
    /// <summary>
    /// Falls back to a packaged default icon when the preset has no icon path.
    /// </summary>
    public string ActivePresetIconSource => string.IsNullOrWhiteSpace(ActivePreset.IconPath)
        ? "pack://application:,,,/WELVINEX;component/Assets/SystemIcons/dirt-block.png"
        : ActivePreset.IconPath;

    public string TikTokId
    {
        get => _runtime.State.Settings.TikTokId;
        // Updates only the in-memory setting and does not save; SaveSettingsCommand persists it.
        set { _runtime.State.Settings.TikTokId = value; Raise(); Raise(nameof(IsTikTokIdMissing)); }
    }

    public string MinecraftPlayerName
    {
        get => _runtime.State.Settings.MinecraftPlayerName;
        set { _runtime.State.Settings.MinecraftPlayerName = value; Raise(); Raise(nameof(IsMinecraftPlayerMissing)); }
    }

    public bool IsTikTokIdMissing => string.IsNullOrWhiteSpace(TikTokId);
    public bool IsMinecraftPlayerMissing => string.IsNullOrWhiteSpace(MinecraftPlayerName);
    public string AccountEmail => _runtime.Account.Current.Email;
    public string AccountPlan => _runtime.Account.Current.Plan;

    public LanguageOption SelectedLanguage
    {
        // Matches against Localization.Selection, which the setter also compares with, so choosing
        // the current selection again does nothing.
        get => Languages.First(item => item.Code == Localization.Selection);
        set
        {
            if (value is null || value.Code == Localization.Selection)
            {
                return;
            }

            Localization.Language = value.Code;
            Raise();
            // When the new selection is automatic, the resolved language is refreshed without
            // awaiting it; failures show in StatusMessage instead of escaping the setter.
            if (Localization.IsAutomatic)
            {
                _ = UpdateAutomaticLanguageAsync();
            }
        }
    }

    private async Task UpdateAutomaticLanguageAsync()
    {
        try { await _runtime.RefreshAutomaticLanguageAsync(); }
        catch (Exception exception) { StatusMessage = exception.Message; }
    }

    public GiftRegionOption SelectedGiftRegion
    {
        get => _selectedGiftRegion;
        set
        {
            // Set runs first, so the field takes the value even during a rebuild; only the region
            // change is skipped then. A null or unchanged value never starts a change either.
            if (!Set(ref _selectedGiftRegion, value) || value is null || _buildingGiftRegionOptions)
            {
                return;
            }

            _ = ChangeGiftRegionAsync(value);
        }
    }

    public int PlayQuantity
    {
        get => _playQuantity;
        // Clamped to 1–200, which matches the largest entry in PlayQuantityOptions; PlayEventAsync
        // passes this value to manual playback.
        set => Set(ref _playQuantity, Math.Clamp(value, 1, 200));
    }
    public IReadOnlyList<int> PlayQuantityOptions { get; } = [1,2,3,5,10,20,50,100,200];

    public bool HasRepeatingEvents => _runtime.ManualPlayback.HasRepeatingRuns;
    public bool RunEventsWithoutMinecraft
    {
        get => _runtime.State.Settings.RunEventsWithoutMinecraft;
        set { _runtime.State.Settings.RunEventsWithoutMinecraft = value; Raise(); _ = _runtime.SaveAsync(); }
    }
    public bool TikTokAutoReconnect
    {
        get => _runtime.State.Settings.TikTokAutoReconnect;
        set
        {
            _runtime.State.Settings.TikTokAutoReconnect = value;
            Raise();
            (_runtime.TikTok as RecoveringTikTokService)?.AutoReconnectChanged();
            _ = _runtime.SaveAsync();
        }
    }
    public bool TextToSpeechEnabled
    {
        // Reads false whenever the plan lacks text-to-speech. Writes are dropped in that case, so
        // the stored flag stays as it was.
        get => CanUseTextToSpeech && _runtime.State.Settings.TextToSpeechEnabled;
        set
        {
            if (!CanUseTextToSpeech) return;
            _runtime.State.Settings.TextToSpeechEnabled = value;
            Raise();
            _ = _runtime.SaveAsync();
        }
    }
    public bool CanUseTextToSpeech => _runtime.CurrentPlan.CanUseTextToSpeech;
    public int SpeechRate
    {
        get => _runtime.State.Settings.SpeechRate;
        set
        {
            // Rate and pitch are both clamped to -10..10; for example, 15 is stored as 10.
            _runtime.State.Settings.SpeechRate = Math.Clamp(value, -10, 10);
            Raise();
            _ = _runtime.SaveAsync();
        }
    }
    public int SpeechPitch
    {
        get => _runtime.State.Settings.SpeechPitch;
        set
        {
            _runtime.State.Settings.SpeechPitch = Math.Clamp(value, -10, 10);
            Raise();
            _ = _runtime.SaveAsync();
        }
    }
    public int SpeechVolume
    {
        get => _runtime.State.Settings.SpeechVolume;
        set
        {
            var next = Math.Clamp(value, 0, 100);
            // Skips the raise and the save when the clamped value equals the stored one. For
            // example, with 100 stored, setting 140 clamps to 100 and nothing happens.
            if (_runtime.State.Settings.SpeechVolume == next) return;
            _runtime.State.Settings.SpeechVolume = next;
            Raise();
            _ = _runtime.SaveAsync();
        }
    }
    public string TextToSpeechRequiredPlan =>
        PlanPolicy.RequiredForCapability(plan => plan.CanUseTextToSpeech);
    public string TextToSpeechPlanAccent =>
        PlanPolicy.ForCode(TextToSpeechRequiredPlan).Accent;
    /// <summary>
    /// Fills the localized usage format with the active preset's event count and the plan's
    /// per-preset maximum.
    /// </summary>
    public string EventUsageText =>
        string.Format(Localization["UsageFormat"], ActivePreset.Events.Count, _runtime.CurrentPlan.MaxEventsPerPreset);
    public bool IsEventLimitReached => ActivePreset.Events.Count >= _runtime.CurrentPlan.MaxEventsPerPreset;
    public string EventPlanAccent => _runtime.CurrentPlan.Accent;
    /// <summary>
    /// Plan code needed for one more event than the preset has now; with 10 events it asks
    /// PlanPolicy which plan allows 11.
    /// </summary>
    public string EventRequiredPlan => PlanPolicy.RequiredForEventCount(ActivePreset.Events.Count + 1);
    public string EventRequiredPlanAccent => PlanPolicy.ForCode(EventRequiredPlan).Accent;

    public SpeechVoiceOption SelectedVoice
    {
        get
        {
            // The stored voice may hold either a voice id or a display name. It is first matched
            // to an installed voice, and that voice's id is then looked up in the filtered
            // VoiceOptions. If nothing matches, for example when the filter shows only the
            // system-default entry, the first option is returned.
            var stored = _runtime.State.Settings.SpeechVoice;
            var info = _runtime.Speech.Voices.FirstOrDefault(voice =>
                voice.Id.Equals(stored, StringComparison.OrdinalIgnoreCase) ||
                voice.DisplayName.Equals(stored, StringComparison.CurrentCultureIgnoreCase));
            return VoiceOptions.FirstOrDefault(item => item.Value.Equals(info?.Id ?? stored, StringComparison.OrdinalIgnoreCase))
                ?? VoiceOptions.FirstOrDefault();
        }
        set
        {
            // Writes are ignored during rebuilds, for null, and for options marked unavailable.
            // What gets stored is the option's value: an id, or empty for the system-default
            // entry.
            if (_buildingVoiceOptions || value is null || !value.IsAvailable)
            {
                return;
            }

            _runtime.State.Settings.SpeechVoice = value.Value;
            Raise();
            _ = _runtime.SaveAsync();
        }
    }

    public string SpeechDemoText
    {
        get => _speechDemoText;
        set
        {
            // Re-evaluates TestSpeechCommand, whose CanExecute needs non-blank demo text.
            if (Set(ref _speechDemoText, value))
                (TestSpeechCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        }
    }

    public string TikTokStatus
    {
        get => _tikTokStatus;
        private set
        {
            // The dependent flags and labels are raised only when the raw status actually changed.
            if (Set(ref _tikTokStatus, value))
            {
                Raise(nameof(IsTikTokConnected));
                Raise(nameof(TikTokActionLabel));
                Raise(nameof(TikTokStatusLabel));
            }
        }
    }

    public string MinecraftStatus
    {
        get => _minecraftStatus;
        private set
        {
            if (Set(ref _minecraftStatus, value))
            {
                Raise(nameof(IsMinecraftInstalled));
                Raise(nameof(IsMinecraftRunning));
                Raise(nameof(MinecraftActionLabel));
                Raise(nameof(MinecraftStatusLabel));
            }
        }
    }

    public bool IsTikTokConnected => TikTokStatus == "Connected";
    /// <summary>
    /// True if the last status event said "Running" or the runtime reports the server running, so a
    /// server already running before any event arrives still shows as running.
    /// </summary>
    public bool IsMinecraftRunning => MinecraftStatus == "Running" || _runtime.Minecraft.IsRunning;
    public bool IsMinecraftInstalled => _runtime.Minecraft.IsInstalled;
    public bool IsTikTokBusy
    {
        get => _isTikTokBusy;
        private set
        {
            // Besides the label, the connect command's CanExecute depends on this flag, so it is
            // re-evaluated here.
            if (!Set(ref _isTikTokBusy, value))
            {
                return;
            }

            Raise(nameof(TikTokActionLabel));
            (ConnectTikTokCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        }
    }

    public bool IsMinecraftBusy
    {
        get => _isMinecraftBusy;
        private set => Set(ref _isMinecraftBusy, value);
    }
    public string TikTokActionLabel => IsTikTokBusy
        ? TikTokBusyLabel
        : Localization[IsTikTokConnected ? "DisconnectTikTok" : "ConnectTikTok"];
    public string MinecraftActionLabel => Localization[IsMinecraftRunning ? "StopServer" : "StartServer"];
    /// <summary>
    /// Appends an ellipsis only to the connecting label; the "Disconnecting" key gets no suffix.
    /// </summary>
    public string TikTokBusyLabel =>
        Localization[_tikTokBusyKey] + (_tikTokBusyKey == "Connecting" ? "…" : string.Empty);
    public string MinecraftBusyLabel => Localization[_minecraftBusyKey];
    /// <summary>
    /// Any raw status other than "Connected" or "Connecting" shows the disconnected label.
    /// </summary>
    public string TikTokStatusLabel => Localization[TikTokStatus == "Connected" ? "Connected" : TikTokStatus == "Connecting" ? "Connecting" : "Disconnected"];
    /// <summary>
    /// Statuses with no mapping, such as "Installing" or "Resetting", fall through to the stopped
    /// label.
    /// </summary>
    public string MinecraftStatusLabel => Localization[MinecraftStatus switch
    {
        "Running" => "ServerRunning",
        "Starting" => "StartingServer",
        "Stopping" => "StoppingServer",
        "Ready" => "ServerReady",
        _ => "ServerStopped"
    }];
    public string PauseLabel => Localization["PauseEvents"];
    public string StatusMessage
    {
        // The stored message is passed through TranslateText on every read, not once when it is
        // set.
        get => Localization.TranslateText(_statusMessage);
        private set => SetLocalized(ref _statusMessage, value);
    }
    public int ViewerCount { get => _viewerCount; private set => Set(ref _viewerCount, value); }
    /// <summary>
    /// Both URLs come from the local alerts service for the "trigger-actions" widget; the preview
    /// variant passes true.
    /// </summary>
    public string OverlayUrl => _runtime.LocalAlerts.GetWidgetUri("trigger-actions").ToString();
    public string OverlayPreviewUrl => _runtime.LocalAlerts.GetWidgetUri("trigger-actions", true).ToString();
    public AppRuntime PreviewRuntime => _runtime;
    public string AlertsUrl => _runtime.LocalAlerts.BrowserUrl;
    public int EffectsVolume
    {
        get => _runtime.State.Settings.EffectsVolume;
        set
        {
            _runtime.State.Settings.EffectsVolume = Math.Clamp(value, 0, 100);
            Raise();
            _ = _runtime.SaveAsync();
        }
    }
    /// <summary>
    /// Constant true; RefreshAccount still raises it along with the other plan-dependent flags.
    /// </summary>
    public bool CanCustomizeTriggerOverlay => true;
    public int OverlayColumns
    {
        get => ActivePreset.OverlayColumns;
        set
        {
            // Ignored without the plan capability. The value is clamped to 4–15, the same range
            // OverlayColumnOptions lists, because Range(4, 12) yields 4 through 15. An unchanged
            // value skips the raise and the save.
            if (!_runtime.CurrentPlan.CanAdjustOverlayColumns)
                return;
            var columns = Math.Clamp(value, 4, 15);
            if (ActivePreset.OverlayColumns == columns) return;
            ActivePreset.OverlayColumns = columns;
            RaiseOverlaySettings();
            _ = _runtime.SaveAsync();
        }
    }
    public bool OverlayShowChatValue
    {
        get => ActivePreset.OverlayShowChatValue;
        set
        {
            // Each overlay flag setter is ignored when the plan cannot toggle overlay flags or
            // when the value is unchanged.
            if (!_runtime.CurrentPlan.CanToggleOverlayFlags || ActivePreset.OverlayShowChatValue == value) return;
            ActivePreset.OverlayShowChatValue = value;
            RaiseOverlaySettings();
            _ = _runtime.SaveAsync();
        }
    }
    public bool OverlayShowLikesRequired
    {
        get => ActivePreset.OverlayShowLikesRequired;
        set
        {
            if (!_runtime.CurrentPlan.CanToggleOverlayFlags || ActivePreset.OverlayShowLikesRequired == value) return;
            ActivePreset.OverlayShowLikesRequired = value;
            RaiseOverlaySettings();
            _ = _runtime.SaveAsync();
        }
    }
    public bool OverlayShowAllLikesRequired
    {
        get => ActivePreset.OverlayShowAllLikesRequired;
        set
        {
            if (!_runtime.CurrentPlan.CanToggleOverlayFlags || ActivePreset.OverlayShowAllLikesRequired == value) return;
            ActivePreset.OverlayShowAllLikesRequired = value;
            RaiseOverlaySettings();
            _ = _runtime.SaveAsync();
        }
    }
    public ObservableCollection<OverlayColorOption> OverlayBackgroundOptions { get; } = [];
    public ObservableCollection<OverlayColorOption> OverlayCardOptions { get; } = [];
    public IReadOnlyList<int> OverlayColumnOptions { get; } = Enumerable.Range(4, 12).ToArray();
    public ObservableCollection<OverlayLayoutOption> OverlayLayoutOptions { get; } = [];
    public ObservableCollection<GiftRegionOption> GiftRegionOptions { get; } = [];
    public OverlayColorOption SelectedOverlayBackground
    {
        // Returns null when the preset's colour matches no option; EnsureOverlayOptions adds the
        // preset's colours to both lists so that a match exists.
        get => OverlayBackgroundOptions.FirstOrDefault(item => item.Value.Equals(ActivePreset.OverlayBackgroundColor, StringComparison.OrdinalIgnoreCase));
        set
        {
            // Colours compare case-insensitively, so "#ffffff" against a stored "#FFFFFF" counts
            // as unchanged and nothing is saved.
            if (!_runtime.CurrentPlan.CanChooseOverlayColors || value is null || ActivePreset.OverlayBackgroundColor.Equals(value.Value, StringComparison.OrdinalIgnoreCase)) return;
            ActivePreset.OverlayBackgroundColor = value.Value;
            RaiseOverlaySettings();
            _ = _runtime.SaveAsync();
        }
    }
    public OverlayColorOption SelectedOverlayCard
    {
        get => OverlayCardOptions.FirstOrDefault(item => item.Value.Equals(ActivePreset.OverlayCardColor, StringComparison.OrdinalIgnoreCase));
        set
        {
            if (!_runtime.CurrentPlan.CanChooseOverlayColors || value is null || ActivePreset.OverlayCardColor.Equals(value.Value, StringComparison.OrdinalIgnoreCase)) return;
            ActivePreset.OverlayCardColor = value.Value;
            RaiseOverlaySettings();
            _ = _runtime.SaveAsync();
        }
    }
    public OverlayLayoutOption SelectedOverlayLayout
    {
        // The stored layout is clamped to 1..MaxOverlayLayouts before matching. A preset saved
        // with layout 7 under a plan allowing 5 therefore shows layout 5, while the stored value
        // stays 7.
        get => OverlayLayoutOptions.FirstOrDefault(item => item.Id == Math.Clamp(ActivePreset.OverlayLayout,1,_runtime.CurrentPlan.MaxOverlayLayouts));
        set
        {
            // Layouts marked unavailable by AddLayout cannot be chosen.
            if (value is null || !value.IsAvailable || ActivePreset.OverlayLayout == value.Id) return;
            ActivePreset.OverlayLayout = value.Id;
            RaiseOverlaySettings();
            _ = _runtime.SaveAsync();
        }
    }

    public ICommand SaveSettingsCommand { get; }
    public ICommand ConnectTikTokCommand { get; }
    public ICommand ToggleMinecraftCommand { get; }
    public ICommand InstallMinecraftCommand { get; }
    public ICommand OpenServerSettingsCommand { get; }
    public ICommand OpenPluginsCommand { get; }
    public ICommand OpenWorldSettingsCommand { get; }
    public ICommand OpenMinecraftChatSettingsCommand { get; }
    public ICommand AddEventCommand => _addEventCommand;
    public ICommand EditActivePresetCommand { get; }
    public ICommand ToggleEventsPausedCommand { get; }
    public ICommand CopyOverlayCommand { get; }
    public ICommand CustomizeOverlayCommand { get; }
    public ICommand CopyAlertsCommand { get; }
    public ICommand TestSpeechCommand { get; }
    public ICommand SelectPresetCommand { get; }
    public ICommand OpenServerFolderCommand { get; }
    public ICommand OpenTerminalCommand { get; }
    public ICommand InstallVoicesCommand { get; }
    public ICommand RefreshVoicesCommand { get; }
    /// <summary>
    /// All installed voices as options, sorted by shortened name; VoiceOptions holds only the
    /// subset for the selected language.
    /// </summary>
    private IReadOnlyList<SpeechVoiceOption> _installedVoiceOptions = [];
    public ObservableCollection<EventRowViewModel> Events { get; } = [];
    public ObservableCollection<string> ActivityItems { get; } = [];
    public ObservableCollection<SpeechVoiceOption> VoiceOptions { get; } = [];
    public ObservableCollection<SpeechLanguageOption> SpeechLanguages { get; } = [];

    /// <summary>
    /// Restores the preferred preset and syncs the gacha widget first, because the option builders
    /// and commands below read ActivePreset. Outside deferred mode it waits synchronously for the
    /// speech service before listing voices; in deferred mode that happens later in
    /// LoadVoiceOptionsAsync. The closing RefreshEvents builds every row now, or in deferred mode
    /// only clears the rows and marks them as loading.
    /// </summary>
    public DashboardViewModel(AppRuntime runtime, Action<DialogViewModel> showDialog, bool deferPresentation = false) : base(runtime.Localization)
    {
        _runtime = runtime;
        _deferPresentation = deferPresentation;
        _showDialog = showDialog;
        // Seeds the server status from the runtime's current running state instead of the field's
        // default.
        _minecraftStatus = runtime.Minecraft.IsRunning ? "Running" : "Stopped";
        _activePreset = RestorePreferredPreset(runtime);
        EnsureGachaSelectionForActivePreset();
        _speechDemoText = Localization["SpeechDemoDefault"];
        // Only the first MaxPresets presets are listed; RefreshPreset keeps this collection in
        // step afterwards.
        PresetItems = new ObservableCollection<PresetState>(
            runtime.State.Presets.Take(runtime.CurrentPlan.MaxPresets));
        if (!deferPresentation)
        {
            (_runtime.Speech as WindowsSpeechService)?.WaitForInitialization();
            BuildVoiceOptions();
            SpeechDemoText = SpeechDemoDefault(_selectedSpeechLanguage?.Code);
        }
        BuildOverlayOptions();
        BuildGiftRegionOptions();
        SaveSettingsCommand = new AsyncRelayCommand(_ => SaveSettingsAsync());
        ConnectTikTokCommand = new AsyncRelayCommand(_ => ToggleTikTokAsync(), _ => !IsTikTokBusy);
        ToggleMinecraftCommand = new AsyncRelayCommand(_ => ToggleMinecraftAsync());
        InstallMinecraftCommand = new AsyncRelayCommand(_ => InstallMinecraftAsync());
        OpenServerSettingsCommand = new RelayCommand(_ => _showDialog(new ServerSettingsDialogViewModel(runtime, _showDialog)));
        OpenPluginsCommand = new RelayCommand(_ => _showDialog(new PluginsDialogViewModel(runtime)));
        OpenMinecraftChatSettingsCommand = new RelayCommand(_ => _showDialog(new MinecraftChatSettingsViewModel(runtime)));
        OpenWorldSettingsCommand = new RelayCommand(_ => _showDialog(new WorldSettingsDialogViewModel(runtime)));
        // Adding is disabled once IsEventLimitReached; NotifyEventUsage re-evaluates this after
        // each event change.
        _addEventCommand = new RelayCommand(_ => OpenEventEditor(null), _ => !IsEventLimitReached);
        // ToggleEventsPausedCommand is this same instance, so it cancels repeating manual runs and
        // is enabled only while any exist.
        _cancelRepeatsCommand = new RelayCommand(_ => _runtime.ManualPlayback.CancelRepeatingRuns(),
            _ => HasRepeatingEvents);
        ToggleEventsPausedCommand = _cancelRepeatsCommand;
        // Routed through Dispatch so the raise and the CanExecute refresh run on the UI thread,
        // whichever thread raises Changed.
        runtime.ManualPlayback.Changed += (_, _) => Dispatch(() =>
        {
            Raise(nameof(HasRepeatingEvents));
            _cancelRepeatsCommand.NotifyCanExecuteChanged();
        });
        // The rename dialog receives the preset itself; its callback only refreshes the name and
        // icon bindings and saves.
        EditActivePresetCommand = new RelayCommand(_ =>
        {
            _showDialog(new RenamePresetDialogViewModel(
                _runtime, ActivePreset,
                () =>
                {
                    Raise(nameof(ActivePresetName));
                    Raise(nameof(ActivePresetIconSource));
                    _ = _runtime.SaveAsync();
                }));
        });
        CustomizeOverlayCommand = new RelayCommand(_ => _showDialog(new OverlaySettingsDialogViewModel(
            runtime, ActivePreset,
            () => { RaiseOverlaySettings(); Raise(nameof(OverlayUrl)); Raise(nameof(OverlayPreviewUrl)); }, _showDialog)));
        CopyOverlayCommand = new RelayCommand(_ =>
        {
            // The local alerts service is started before its URL is copied; if TryStart fails,
            // nothing is copied and a message is shown instead.
            if (!_runtime.LocalAlerts.TryStart())
            {
                StatusMessage = Localization["LocalAlertsUnavailable"];
                return;
            }
            if (!string.IsNullOrWhiteSpace(OverlayUrl))
            {
                Clipboard.SetText(OverlayUrl);
                StatusMessage = Localization["OverlayUrlCopied"];
            }
        });
        CopyAlertsCommand = new RelayCommand(_ =>
        {
            if (!_runtime.LocalAlerts.TryStart())
            {
                StatusMessage = Localization["LocalAlertsUnavailable"];
                return;
            }
            Clipboard.SetText(AlertsUrl);
            StatusMessage = Localization["AlertsUrlCopied"];
        });
        TestSpeechCommand = new AsyncRelayCommand(
            _ => TestSpeechAsync(),
            _ => !string.IsNullOrWhiteSpace(SpeechDemoText));
        SelectPresetCommand = new RelayCommand(value =>
        {
            if (value is PresetState preset)
            {
                ActivePreset = preset;
            }
        });
        OpenServerFolderCommand = new RelayCommand(_ => OpenServerFolder());
        OpenTerminalCommand = new RelayCommand(_ => _showDialog(new ServerConsoleDialogViewModel(runtime)));
        InstallVoicesCommand = new RelayCommand(_ => OpenVoiceSettings());
        // Asks the speech service to re-enumerate voices, then rebuilds both speech lists; the
        // stored voice stays selected if it is still present.
        RefreshVoicesCommand = new RelayCommand(_ =>
        {
            _runtime.Speech.RefreshVoices();
            BuildVoiceOptions();
            StatusMessage = Localization["VoiceListRefreshed"];
        });

        runtime.TikTok.StatusChanged += OnTikTokStatus;
        runtime.TikTok.EventReceived += OnTikTokEvent;
        // Profile data replaces the TikTok id with the profile's username and stores the avatar
        // URL without saving, then notifies AccountChanged listeners.
        runtime.TikTok.ProfileReceived += (_, profile) => Dispatch(() =>
        {
            TikTokId = profile.Username;
            runtime.State.Settings.TikTokAvatarUrl = profile.AvatarUrl;
            AccountChanged?.Invoke(this, EventArgs.Empty);
        });
        // Transitional states mark the server busy. Any other state clears busy only when no
        // start, stop or install command is awaiting. A "Running" event during
        // ToggleMinecraftAsync therefore leaves clearing to that method's finally block.
        runtime.Minecraft.StatusChanged += (_, status) => Dispatch(() =>
        {
            MinecraftStatus = status.State;
            Raise(nameof(IsMinecraftInstalled));
            Raise(nameof(ServerVersionLabel));
            if (status.State is "Installing" or "Resetting" or "Starting" or "Stopping") IsMinecraftBusy = true;
            else if (!_minecraftOperationInProgress) IsMinecraftBusy = false;
        });
        // Server output, pipeline, chat and overlay activity all feed the same capped list through
        // AddActivity.
        runtime.Minecraft.OutputReceived += (_, line) => AddActivity(line);
        runtime.LivePipeline.Activity += (_, message) => AddActivity(message);
        runtime.MinecraftChat.Activity += (_, message) => AddActivity(message);
        runtime.OverlayHub.Activity += (_, message) => AddActivity(message);
        runtime.GiftRegionChanged += (_, _) => Dispatch(BuildGiftRegionOptions);
        // On a language change the labels are raised and the localized option lists rebuilt. In
        // deferred mode, voices are rebuilt only once presentation has started, so a language
        // switch does not load them early.
        ObserveLocalization((_, _) =>
        {
            Raise(nameof(TikTokActionLabel));
            Raise(nameof(MinecraftActionLabel));
            Raise(nameof(TikTokBusyLabel));
            Raise(nameof(MinecraftBusyLabel));
            Raise(nameof(PauseLabel));
            Raise(nameof(TikTokStatusLabel));
            Raise(nameof(MinecraftStatusLabel));
            if (!_deferPresentation || _presentationStarted)
            {
                BuildVoiceOptions();
            }
            BuildOverlayOptions();
            BuildGiftRegionOptions();
            RaiseOverlaySettings();
        });
        RefreshEvents();
    }

    /// <summary>
    /// Returns a completed task outside deferred mode. The first call marks presentation as started
    /// and active, starts batching rows with the current generation, and loads voices without
    /// awaiting them, so the returned task covers rows only. Later calls return the running load
    /// while active, or reactivate through SetPresentationActiveAsync.
    /// </summary>
    public Task EnsurePresentationLoadedAsync()
    {
        if (!_deferPresentation) return Task.CompletedTask;
        if (_presentationStarted)
        {
            return _presentationActive
                ? _presentationLoad ?? Task.CompletedTask
                : SetPresentationActiveAsync(true);
        }

        _presentationStarted = true;
        _presentationActive = true;
        _presentationLoad = LoadEventRowsAsync(_eventRowsGeneration);
        _ = LoadVoiceOptionsAsync();
        return _presentationLoad;
    }
    /// <summary>
    /// Deactivating bumps the generation, so a running batch load stops at its next check while the
    /// rows it added stay. Reactivating resumes from the current row count only if rows were still
    /// loading; for example, hidden after 6 of 20 rows, loading resumes with the seventh.
    /// Activation before the first start goes through EnsurePresentationLoadedAsync.
    /// </summary>
    public Task SetPresentationActiveAsync(bool active)
    {
        if (!_deferPresentation) return Task.CompletedTask;
        if (!active)
        {
            if (_presentationActive)
            {
                _presentationActive = false;
                _eventRowsGeneration++;
            }
            return Task.CompletedTask;
        }
        if (!_presentationStarted) return EnsurePresentationLoadedAsync();
        if (_presentationActive) return _presentationLoad ?? Task.CompletedTask;
        _presentationActive = true;
        return IsLoadingEvents
            ? _presentationLoad = LoadEventRowsAsync(_eventRowsGeneration)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Yields at ContextIdle priority so pending UI work runs before the voice list is built, then
    /// waits for speech initialization without blocking. The demo text is replaced with the
    /// selected language's greeting only if it still equals the localized default, so text typed in
    /// the meantime is kept.
    /// </summary>
    private async Task LoadVoiceOptionsAsync()
    {
        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
        if (_runtime.Speech is WindowsSpeechService speech)
            await speech.WaitForInitializationAsync();
        BuildVoiceOptions();
        if (SpeechDemoText == Localization["SpeechDemoDefault"])
            SpeechDemoText = SpeechDemoDefault(_selectedSpeechLanguage?.Code);
    }
    /// <summary>
    /// Appends rows for ActivePreset.Events starting from the current row count, one batch at a
    /// time with a background-priority yield between batches. It stops when every row exists, the
    /// generation changes or presentation goes inactive. IsPreviewDeferred is cleared before the
    /// first batch; IsLoadingEvents is cleared only on completion.
    /// </summary>
    private async Task LoadEventRowsAsync(int generation)
    {
        await Dispatcher.Yield(DispatcherPriority.Background);
        if (generation != _eventRowsGeneration || !_presentationActive) return;
        IsPreviewDeferred = false;
        var batchSize = 2;
        while (generation == _eventRowsGeneration && _presentationActive)
        {
            var started = Stopwatch.GetTimestamp();
            var target = Math.Min(Events.Count + batchSize, ActivePreset.Events.Count);
            while (Events.Count < target)
            {
                var index = Events.Count;
                Events.Add(CreateEventRow(ActivePreset.Events[index], index));
            }
            if (Events.Count == ActivePreset.Events.Count)
            {
                IsLoadingEvents = false;
                return;
            }
            await Dispatcher.Yield(DispatcherPriority.Background);
            // Batch size adapts to the time taken by the last batch plus its yield: above 40 ms it
            // halves (minimum 1), below 16 ms it grows by one (maximum 8). For 20 fast rows the
            // batches are 2, 3, 4, 5 and 6.
            var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if (elapsed > 40)
                batchSize = Math.Max(1, batchSize / 2);
            else if (elapsed < 16)
                batchSize = Math.Min(8, batchSize + 1);
        }
    }

    /// <summary>
    /// Re-syncs after outside changes to presets or plan. It clamps the active preset to the plan,
    /// restores the preferred preset, and reconciles PresetItems in place so existing entries keep
    /// their identity. Whether the active preset changed is passed on as the reuseRows flag.
    /// </summary>
    public void RefreshPreset()
    {
        _runtime.EnsureActivePresetWithinPlan();
        var preferred = RestorePreferredPreset(_runtime);
        var visiblePresets = _runtime.State.Presets.Take(_runtime.CurrentPlan.MaxPresets).ToArray();
        // Removes presets that are no longer visible, walking backwards so indices stay valid,
        // then moves or inserts each visible preset into its slot. For example, [A, C] against [A,
        // B, C] keeps A, inserts B at index 1, and finds C already in place.
        for (var i = PresetItems.Count - 1; i >= 0; i--)
            if (!visiblePresets.Contains(PresetItems[i]))
                PresetItems.RemoveAt(i);
        for (var target = 0; target < visiblePresets.Length; target++)
        {
            if (target < PresetItems.Count && ReferenceEquals(PresetItems[target], visiblePresets[target]))
                continue;
            var existing = PresetItems.IndexOf(visiblePresets[target]);
            if (existing >= 0) PresetItems.Move(existing, target);
            else PresetItems.Insert(target, visiblePresets[target]);
        }
        // Unlike the ActivePreset setter, this assigns the field directly and neither saves nor
        // tracks activation.
        var changed = !ReferenceEquals(_activePreset, preferred);
        _activePreset = preferred;
        EnsureGachaSelectionForActivePreset();
        EnsureOverlayOptions();
        Raise(nameof(ActivePreset));
        Raise(nameof(ActivePresetName));
        Raise(nameof(ActivePresetIconSource));
        RaiseOverlaySettings();
        Raise(nameof(OverlayUrl));
        Raise(nameof(OverlayPreviewUrl));
        RefreshEvents(changed);
    }

    /// <summary>
    /// Picks the dashboard's remembered preset if it is among those the plan allows and makes it
    /// the runtime's active preset; otherwise the result is whatever EnsureActivePreset settles on.
    /// The remembered id is overwritten only when it matches no preset at all, so an id that exists
    /// beyond the plan limit is left as it is.
    /// </summary>
    private static PresetState RestorePreferredPreset(AppRuntime runtime)
    {
        runtime.State.EnsureActivePreset();
        runtime.EnsureActivePresetWithinPlan();
        var preferred = runtime.State.Presets
            .Take(runtime.CurrentPlan.MaxPresets)
            .FirstOrDefault(preset => preset.Id == runtime.State.LastDashboardPresetId);
        if (preferred is not null) runtime.State.ActivePresetId = preferred.Id;
        var active = runtime.State.EnsureActivePreset();
        if (runtime.State.Presets.All(preset => preset.Id != runtime.State.LastDashboardPresetId))
            runtime.State.LastDashboardPresetId = active.Id;
        return active;
    }

    /// <summary>
    /// Raises the plan-dependent properties, rebuilds the overlay options so layout availability
    /// follows the current plan, then re-syncs presets and rows. TextToSpeechEnabled is raised only
    /// when the plan lacks text-to-speech, the case in which its getter now reads false.
    /// </summary>
    public void RefreshAccount()
    {
        Raise(nameof(AccountEmail));
        Raise(nameof(AccountPlan));
        Raise(nameof(CanUseTextToSpeech));
        Raise(nameof(CanCustomizeTriggerOverlay));
        Raise(nameof(CanUseAdvancedChatSpeech));
        Raise(nameof(ChatSpeechAdvancedEnabled));
        Raise(nameof(ServerVersionLabel));
        if (!CanUseTextToSpeech)
        {
            Raise(nameof(TextToSpeechEnabled));
        }
        BuildOverlayOptions();
        RefreshPreset();
    }

    /// <summary>
    /// Cancels anything still speaking, then speaks the trimmed demo text with the stored voice,
    /// rate, volume and pitch; errors become the status message instead of escaping the command.
    /// </summary>
    private async Task TestSpeechAsync()
    {
        if (string.IsNullOrWhiteSpace(SpeechDemoText))
        {
            return;
        }

        try
        {
            _runtime.Speech.Cancel();
            await _runtime.Speech.SpeakAsync(
                SpeechDemoText.Trim(),
                _runtime.State.Settings.SpeechVoice,
                _runtime.State.Settings.SpeechRate,
                _runtime.State.Settings.SpeechVolume,
                pitch: _runtime.State.Settings.SpeechPitch);
            StatusMessage = Localization["SpeechTestCompleted"];
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }

    /// <summary>
    /// Rebuilds the language and voice lists with the guard flag set, so setters pushed by bindings
    /// during Clear and Add neither save nor reset anything. Voices without a display name are
    /// dropped, and duplicate ids (compared case-insensitively) keep the first. The language list
    /// starts with the system-default entry, which has an empty code. The language is set through
    /// the field rather than the setter, so the stored voice is not replaced.
    /// </summary>
    private void BuildVoiceOptions()
    {
        _buildingVoiceOptions = true;
        try
        {
            var selected = _runtime.State.Settings.SpeechVoice;
            _installedVoiceOptions = _runtime.Speech.Voices
                .Where(voice => !string.IsNullOrWhiteSpace(voice.DisplayName))
                .DistinctBy(voice => voice.Id, StringComparer.OrdinalIgnoreCase)
                .Select(voice => new SpeechVoiceOption(voice.Id, ShortVoiceName(voice.DisplayName), voice.Language, true))
                .OrderBy(voice => voice.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            var selectedVoice = _runtime.Speech.Voices.FirstOrDefault(voice =>
                voice.Id.Equals(selected, StringComparison.OrdinalIgnoreCase) ||
                voice.DisplayName.Equals(selected, StringComparison.CurrentCultureIgnoreCase));
            SpeechLanguages.Clear(); SpeechLanguages.Add(new(string.Empty, Localization["SystemDefaultVoice"]));
            foreach (var group in _installedVoiceOptions.GroupBy(voice => SpeechLanguageCode(voice.Culture))
                         .OrderBy(group => SpeechLanguageLabel(group.Key), StringComparer.CurrentCultureIgnoreCase))
                SpeechLanguages.Add(new(group.Key, SpeechLanguageLabel(group.Key)));
            // A stored voice that is not installed gives an empty code, which selects the
            // system-default entry.
            var code = selectedVoice is null ? string.Empty : SpeechLanguageCode(selectedVoice.Language);
            _selectedSpeechLanguage = SpeechLanguages.FirstOrDefault(language => language.Code == code) ?? SpeechLanguages[0];
            FilterVoiceOptions();
            Raise(nameof(SelectedSpeechLanguage));
            Raise(nameof(SelectedVoice));
        }
        finally
        {
            _buildingVoiceOptions = false;
        }
    }

    /// <summary>
    /// Saves and restores the guard flag instead of clearing it, because it runs both inside
    /// BuildVoiceOptions (flag already set) and from the SelectedSpeechLanguage setter (flag
    /// clear); clearing it would end the build's guard early. An empty code yields a single
    /// system-default option with an empty value; any other code yields the installed voices whose
    /// culture maps to it.
    /// </summary>
    private void FilterVoiceOptions()
    {
        var building = _buildingVoiceOptions;
        _buildingVoiceOptions = true;
        try
        {
            VoiceOptions.Clear();
            var code = _selectedSpeechLanguage?.Code ?? string.Empty;
            if (code.Length == 0) VoiceOptions.Add(new(string.Empty, Localization["SystemDefaultVoice"], string.Empty, true));
            else foreach (var option in _installedVoiceOptions.Where(voice => SpeechLanguageCode(voice.Culture) == code))
                VoiceOptions.Add(option);
            Raise(nameof(SelectedVoice));
        }
        finally { _buildingVoiceOptions = building; }
    }

    /// <summary>
    /// Maps a two-letter language code to the greeting used as demo text; unknown codes and null
    /// take the last arm.
    /// </summary>
    private static string SpeechDemoDefault(string language) => language switch
    {
        "ja" => "こんにちは", "vi" => "Xin chào", "ko" => "안녕하세요", "zh" => "你好",
        "da" => "Hej", "de" => "Hallo", "fr" => "Bonjour", "es" => "Hola", "pt" => "Olá",
        "it" => "Ciao", "nl" => "Hallo", "sv" => "Hej", "nb" or "nn" or "no" => "Hei",
        "fi" => "Hei", "pl" => "Cześć", "ru" => "Привет", "th" => "สวัสดี",
        "id" or "ms" => "Halo", "tr" => "Merhaba", "ar" => "مرحبا", "hi" => "नमस्ते",
        _ => "hello"
    };
    /// <summary>
    /// Returns the two-letter ISO code of a culture name, or "other" when the runtime does not know
    /// the culture. The same function groups and filters voices, so both always agree.
    /// </summary>
    private static string SpeechLanguageCode(string culture)
    {
        try { return CultureInfo.GetCultureInfo(culture).TwoLetterISOLanguageName; }
        catch (CultureNotFoundException) { return "other"; }
    }
    /// <summary>
    /// Returns the English display name for a language code, or "Other" for an unknown one; it
    /// serves as both label and sort key in the language list.
    /// </summary>
    private static string SpeechLanguageLabel(string culture)
    {
        try { return CultureInfo.GetCultureInfo(culture).EnglishName; }
        catch (CultureNotFoundException) { return "Other"; }
    }

    /// <summary>
    /// Cuts the name at the first " - ", removes the vendor prefix wherever it occurs, and turns "
    /// Desktop" into " (Desktop)". For example, "Voice Desktop - English" becomes "Voice
    /// (Desktop)".
    /// </summary>
    private static string ShortVoiceName(string name)
    {
        var dash = name.IndexOf(" - ", StringComparison.Ordinal);
        var base_ = dash < 0 ? name : name[..dash];
        return base_.Replace("Microsoft ", string.Empty, StringComparison.OrdinalIgnoreCase)
             .Replace(" Desktop", " (Desktop)", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds the region list with the guard flag set. It starts with an automatic entry labelled
    /// with the currently resolved country, or with the global-catalog label when no country
    /// matches the code. A manual entry follows for GLOBAL and for each country that has gifts. The
    /// automatic entry is selected when the normalized mode is "AUTO"; otherwise the manual entry
    /// for the stored country is, falling back to automatic if that country is not listed.
    /// </summary>
    private void BuildGiftRegionOptions()
    {
        _buildingGiftRegionOptions = true;
        try
        {
            var settings = _runtime.State.Settings;
            var countryName = _runtime.GiftCountries
                .FirstOrDefault(item => item.Code.Equals(
                    settings.GiftCountryCode,
                    StringComparison.OrdinalIgnoreCase))?.Name ??
                Localization["GlobalCatalog"];
            GiftRegionOptions.Clear();
            var auto = new GiftRegionOption(
                "AUTO",
                settings.GiftCountryCode,
                string.Format(
                    Localization["GiftRegionAutomaticFormat"],
                    countryName));
            GiftRegionOptions.Add(auto);
            foreach (var country in _runtime.GiftCountries.Where(
                item => item.Code.Equals(
                    "GLOBAL",
                    StringComparison.OrdinalIgnoreCase) || item.HasGifts))
            {
                GiftRegionOptions.Add(new GiftRegionOption(
                    "MANUAL", country.Code, country.DisplayName));
            }
            _selectedGiftRegion = GiftRegionModes.Normalize(
                settings.GiftRegionMode) == "AUTO"
                ? auto
                : GiftRegionOptions.FirstOrDefault(item =>
                    item.Mode == "MANUAL" &&
                    item.CountryCode.Equals(
                        settings.GiftCountryCode,
                        StringComparison.OrdinalIgnoreCase)) ?? auto;
            Raise(nameof(SelectedGiftRegion));
        }
        finally
        {
            _buildingGiftRegionOptions = false;
        }
    }

    /// <summary>
    /// Applies the chosen mode through the runtime and reports success. On failure the list is
    /// rebuilt from the stored settings, which moves the selection back to what is actually in
    /// effect.
    /// </summary>
    private async Task ChangeGiftRegionAsync(GiftRegionOption option)
    {
        try
        {
            if (option.IsAutomatic)
            {
                await _runtime.SelectAutomaticGiftRegionAsync();
            }
            else
            {
                await _runtime.SelectGiftCountryAsync(option.CountryCode);
            }

            StatusMessage = Localization["GiftRegionUpdated"];
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
            BuildGiftRegionOptions();
        }
    }

    /// <summary>
    /// Opens the Windows speech settings page through the shell and shows a hint; a launch failure
    /// only sets the status message. The voice list is refreshed separately by
    /// RefreshVoicesCommand.
    /// </summary>
    private void OpenVoiceSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo("ms-settings:speech")
            {
                UseShellExecute = true
            });
            StatusMessage = Localization["InstallVoicesHint"];
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }

    private static string VoiceLanguageLabel(string cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
        {
            return string.Empty;
        }

        try
        {
            return CultureInfo.GetCultureInfo(cultureName).NativeName;
        }
        catch (CultureNotFoundException)
        {
            return cultureName;
        }
    }

    /// <summary>
    /// Rebuilds the ten layouts and the shared colour palette with current labels and plan
    /// availability; the background and card lists receive the same option instances.
    /// EnsureOverlayOptions then re-adds the active preset's custom colours, which Clear removed,
    /// before the selections are raised.
    /// </summary>
    private void BuildOverlayOptions()
    {
        OverlayLayoutOptions.Clear();
        AddLayout(1, "OverlayLayoutVerticalTotem");
        AddLayout(2, "OverlayLayoutGiftToFunction");
        AddLayout(3, "OverlayLayoutDarkSplit");
        AddLayout(4, "OverlayLayoutArcadeFrame");
        AddLayout(5, "OverlayLayoutPastelDuo");
        AddLayout(6, "OverlayLayoutCurrencyBadge");
        AddLayout(7, "OverlayLayoutNamedSplit");
        AddLayout(8, "OverlayLayoutIconLabel");
        AddLayout(9, "OverlayLayoutGoldenLabel");
        AddLayout(10, "OverlayLayoutGiftBadge");
        OverlayColorOption[] colors =
        [
            new("Transparent", Localization["ColorTransparent"]),
            new("#000000", Localization["ColorBlack"]),
            new("#111923", Localization["ColorDark"]),
            new("#FFFFFF", Localization["ColorWhite"]),
            new("#F4515F", Localization["ColorRed"]),
            new("#30AFFF", Localization["ColorBlue"]),
            new("#20D68A", Localization["ColorGreen"]),
            new("#414141", Localization["ColorGraphite"]),
            new("#92EEFF", Localization["ColorCyan"]),
            new("#D8FFC5", Localization["ColorMint"]),
            new("#C4F7CA", Localization["ColorSoftGreen"]),
            new("#07182B", Localization["ColorNavy"]),
            new("#26384A", Localization["ColorSlate"]),
            new("#6C4BFF", Localization["ColorPurple"]),
            new("#FF4FCB", Localization["ColorMagenta"]),
            new("#FF8A30", Localization["ColorOrange"]),
            new("#FFD34D", Localization["ColorGold"]),
            new("#00A99D", Localization["ColorTeal"]),
            new("#5A1024", Localization["ColorBurgundy"])
        ];
        OverlayBackgroundOptions.Clear();
        OverlayCardOptions.Clear();
        foreach (var color in colors)
        {
            OverlayBackgroundOptions.Add(color);
            OverlayCardOptions.Add(color);
        }
        EnsureOverlayOptions();
        Raise(nameof(SelectedOverlayLayout));
        Raise(nameof(SelectedOverlayBackground));
        Raise(nameof(SelectedOverlayCard));
    }
    private void AddLayout(int id, string labelKey)
    {
        // A layout is available only if the plan allows layout selection at all and its id is
        // within MaxOverlayLayouts. With a maximum of 3, for example, layouts 4–10 instead show
        // the plan that unlocks them.
        var available = _runtime.CurrentPlan.CanSelectOverlayLayout && id <= _runtime.CurrentPlan.MaxOverlayLayouts;
        OverlayLayoutOptions.Add(new(
            id,
            Localization[labelKey],
            available,
            available ? string.Empty : PlanPolicy.RequiredForOverlayLayout(id)));
    }

    private void EnsureOverlayOptions()
    {
        AddCustomColor(OverlayBackgroundOptions, ActivePreset.OverlayBackgroundColor);
        AddCustomColor(OverlayCardOptions, ActivePreset.OverlayCardColor);
    }

    /// <summary>
    /// Adds a colour missing from the palette as its own option, labelled with the raw value, so
    /// the selection can display it; a case-insensitive check prevents duplicates. Entries added
    /// for earlier presets stay until the next rebuild.
    /// </summary>
    private static void AddCustomColor(ObservableCollection<OverlayColorOption> target, string value)
    {
        if (!target.Any(item => item.Value.Equals(value, StringComparison.OrdinalIgnoreCase)))
        {
            target.Add(new OverlayColorOption(value, value));
        }
    }

    /// <summary>
    /// Raised together after any preset switch or overlay change, because every one of these
    /// getters reads the active preset.
    /// </summary>
    private void RaiseOverlaySettings()
    {
        foreach (var name in new[]
                 {
                     nameof(OverlayColumns),
                     nameof(OverlayShowChatValue),
                     nameof(OverlayShowLikesRequired),
                     nameof(OverlayShowAllLikesRequired),
                     nameof(SelectedOverlayBackground),
                     nameof(SelectedOverlayCard),
                     nameof(SelectedOverlayLayout)
                 })
        {
            Raise(name);
        }
    }

    /// <summary>
    /// Keeps Events aligned with ActivePreset.Events, and bumps the generation first, which stops
    /// any older batch load. In deferred mode, the rows are cleared and batch loading restarts if
    /// presentation is active; this happens before presentation starts, when reusing rows, or while
    /// a batch load is running. Otherwise it diffs in place: optional positional rebinding, removal
    /// of rows whose id is gone, then reuse, move or insert for each index.
    /// </summary>
    private void RefreshEvents(bool reuseRows = false)
    {
        var generation = ++_eventRowsGeneration;
        if (_deferPresentation && (!_presentationStarted || reuseRows || IsLoadingEvents))
        {
            Events.Clear();
            IsLoadingEvents = true;
            IsPreviewDeferred = true;
            NotifyEventUsage();
            // Loading starts only when presentation has started and is active; otherwise the rows
            // stay empty until EnsurePresentationLoadedAsync or SetPresentationActiveAsync runs.
            if (_presentationStarted && _presentationActive)
                _presentationLoad = LoadEventRowsAsync(generation);
            return;
        }
        IsLoadingEvents = false;
        var models = ActivePreset.Events;
        if (reuseRows)
        {
            // Positional rebinding after a preset switch: row i takes model i and surplus rows are
            // dropped. For example, 5 rows against 3 events rebind rows 0–2 and remove rows 3 and
            // 4.
            for (int count = Math.Min(Events.Count, models.Count), index = 0; index < count; index++)
                Events[index].ReplaceModel(models[index]);
            while (Events.Count > models.Count) Events.RemoveAt(Events.Count - 1);
        }
        // Rows whose model id is absent from the preset are removed back to front so indices stay
        // valid.
        var ids = models.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        for (var i = Events.Count - 1; i >= 0; i--)
            if (!ids.Contains(Events[i].Model.Id))
                Events.RemoveAt(i);
        var existing = Events.ToDictionary(row => row.Model.Id, StringComparer.Ordinal);
        for (var i = 0; i < ActivePreset.Events.Count; i++)
        {
            var item = ActivePreset.Events[i];
            // A row is reused only when its id matches and it still holds the same model object;
            // an edited event stored as a new object gets a fresh row.
            var row = existing.TryGetValue(item.Id, out var current) && ReferenceEquals(current.Model, item)
                ? current
                : CreateEventRow(item, i);
            // Each row's lock flag, required plan and move-up/move-down availability depend on its
            // index, so they are recomputed for reused rows too. With a limit of 10, for example,
            // index 10 is locked and reports the plan for 11 events.
            row.RefreshPosition(i >= _runtime.CurrentPlan.MaxEventsPerPreset,
                PlanPolicy.RequiredForEventCount(i + 1), i > 0, i < models.Count - 1);
            if (i >= Events.Count || !ReferenceEquals(Events[i], row))
            {
                // A different row object for the same id at this slot is swapped out; otherwise
                // the row is moved from where it sits or inserted as new.
                if (i < Events.Count && Events[i].Model.Id == item.Id) Events[i] = row;
                else
                {
                    var oldIndex = Events.IndexOf(row);
                    if (oldIndex >= 0) Events.Move(oldIndex, i);
                    else Events.Insert(i, row);
                }
            }
        }
        NotifyEventUsage();
    }

    /// <summary>
    /// Hands each row the editor, delete, duplicate, move and play callbacks, plus its plan lock
    /// and position flags, computed the same way RefreshEvents does.
    /// </summary>
    private EventRowViewModel CreateEventRow(PresetEventState item, int index)
        => new(item, _runtime, index >= _runtime.CurrentPlan.MaxEventsPerPreset,
        PlanPolicy.RequiredForEventCount(index + 1), NotifyOverlayChanged,
        OpenEventEditor, OpenFunctionEditor, OpenAlertEditor, OpenOverlayEventEditor,
        OpenAudioEditor,
        DeleteEvent, DuplicateEvent, MoveEvent, index > 0, index < ActivePreset.Events.Count - 1,
        PlayEventAsync);

    /// <summary>
    /// Runs after every change to the event count so the usage text, limit flag and add command's
    /// availability stay current.
    /// </summary>
    private void NotifyEventUsage()
    {
        Raise(nameof(EventUsageText));
        Raise(nameof(IsEventLimitReached));
        Raise(nameof(EventPlanAccent));
        Raise(nameof(EventRequiredPlan));
        Raise(nameof(EventRequiredPlanAccent));
        _addEventCommand.NotifyCanExecuteChanged();
    }
    private void NotifyOverlayChanged() =>
        _runtime.OverlayHub.NotifyConfigurationChanged();
    /// <summary>
    /// Plays the event as many times as PlayQuantity says; failures go to the status message.
    /// </summary>
    private async Task PlayEventAsync(PresetEventState item)
    {
        try { await _runtime.ManualPlayback.PlayAsync(item, PlayQuantity); }
        catch (Exception exception) { StatusMessage = exception.Message; }
    }
    /// <summary>
    /// Points the gacha overlay widget at the active preset. When the widget was tied to another
    /// preset, its gacha events and selected ids are cleared and the overlay hub is notified; when
    /// it already matches, nothing changes.
    /// </summary>
    private void EnsureGachaSelectionForActivePreset()
    {
        var widget = _runtime.State.EnsureOverlayWidget("gacha");
        if (widget.GachaPresetId.Equals(ActivePreset.Id, StringComparison.OrdinalIgnoreCase)) return;
        widget.GachaPresetId = ActivePreset.Id;
        widget.GachaEvents.Clear();
        widget.SelectedEventIds.Clear();
        _runtime.OverlayHub.NotifyConfigurationChanged();
    }

    /// <summary>
    /// Trims and captures the TikTok id before any await, saves locally, then pushes the id to a
    /// signed-in account with a 6-second timeout. The listed network, state, cancellation and JSON
    /// errors only change the status message; others propagate. A non-empty id is then validated
    /// against its profile.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        var savedId = TikTokId?.Trim() ?? "";
        await _runtime.SaveAsync();
        StatusMessage = Localization["Saved"];
        AccountChanged?.Invoke(this, EventArgs.Empty);
        if (_runtime.Account.Current.IsAuthenticated)
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                await _runtime.Account.SaveTikTokIdAsync(savedId, timeout.Token);
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or OperationCanceledException or System.Text.Json.JsonException)
            {
                StatusMessage = Localization["TikTokIdSyncFailed"];
            }
        // An empty id has nothing to validate.
        if (savedId.Length == 0) return;
        try
        {
            var profile = await _runtime.TikTok.ValidateProfileAsync(savedId);
            // The profile is applied only if the TikTokId property still holds the id captured at
            // the start, so an edit made while validation ran is kept.
            if (profile is not null && string.Equals(TikTokId?.Trim(), savedId, StringComparison.Ordinal))
            {
                _runtime.State.Settings.TikTokAvatarUrl = profile.AvatarUrl;
                TikTokId = profile.Username;
                await _runtime.SaveAsync();
                AccountChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception exception)
        {
            // The error is appended only while the status still shows the saved message, so a
            // sync-failure message is not overwritten.
            if (StatusMessage == Localization["Saved"])
                StatusMessage += " " + exception.Message;
        }
    }

    /// <summary>
    /// Disconnects when connected, otherwise connects with the current id. The busy key is chosen
    /// first so the label matches the action. On failure, the status is reset from the service's
    /// real state and the connection feedback is told that a connect attempt failed.
    /// </summary>
    private async Task ToggleTikTokAsync()
    {
        if (IsTikTokBusy)
        {
            return;
        }

        var disconnecting = _runtime.TikTok.IsConnected;
        _tikTokBusyKey = disconnecting ? "Disconnecting" : "Connecting";
        Raise(nameof(TikTokBusyLabel));
        _tikTokOperationInProgress = true;
        IsTikTokBusy = true;
        if (!disconnecting)
        {
            TikTokStatus = "Connecting";
            _runtime.TikTokConnectionFeedback.BeginConnect();
        }
        try
        {
            if (disconnecting)
                await _runtime.TikTok.DisconnectAsync();
            else
                await _runtime.TikTok.ConnectAsync(TikTokId);
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
            TikTokStatus = _runtime.TikTok.IsConnected ? "Connected" : "Disconnected";
            if (!disconnecting)
                _runtime.TikTokConnectionFeedback.FailConnect();
        }
        finally
        {
            _tikTokOperationInProgress = false;
            // Stays busy if the connection feedback still reports a connect in progress after the
            // call returns.
            IsTikTokBusy = _runtime.TikTokConnectionFeedback.IsConnecting;
        }
    }

    /// <summary>
    /// Refreshes the status before deciding, so both the start-or-stop choice and the busy label
    /// follow the server's current state rather than the last event. Busy stays set if the status
    /// still reads Starting or Stopping afterwards; the status event handler clears it later.
    /// </summary>
    private async Task ToggleMinecraftAsync()
    {
        if (IsMinecraftBusy) return;
        _minecraftOperationInProgress = true;
        IsMinecraftBusy = true;
        try
        {
            await _runtime.Minecraft.RefreshStatusAsync();
            _minecraftBusyKey = _runtime.Minecraft.IsRunning ? "StoppingServer" : "StartingServer";
            Raise(nameof(MinecraftBusyLabel));
            if (_runtime.Minecraft.IsRunning)
                await _runtime.Minecraft.StopAsync();
            else
                await _runtime.Minecraft.StartAsync();
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
            MinecraftStatus = "Stopped";
        }
        finally
        {
            _minecraftOperationInProgress = false;
            if (MinecraftStatus is not ("Starting" or "Stopping")) IsMinecraftBusy = false;
        }
    }

    /// <summary>
    /// Runs only when the server is neither busy nor installed. It sets the server version in
    /// settings, installs into the configured directory, saves and reports Ready; any failure shows
    /// the message and reports Stopped. Busy is cleared at the end either way.
    /// </summary>
    private async Task InstallMinecraftAsync()
    {
        if (IsMinecraftBusy || IsMinecraftInstalled) return;
        _minecraftOperationInProgress = true;
        _minecraftBusyKey = "InstallingPaper";
        Raise(nameof(MinecraftBusyLabel));
        IsMinecraftBusy = true;
        try
        {
            var settings = _runtime.State.Settings;
            settings.ServerVersion = "1.21.11";
            await _runtime.Minecraft.InstallAsync(
                settings.ServerDirectory, settings.ServerVersion);
            await _runtime.SaveAsync();
            MinecraftStatus = "Ready";
            Raise(nameof(IsMinecraftInstalled));
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
            MinecraftStatus = "Stopped";
        }
        finally
        {
            _minecraftOperationInProgress = false;
            IsMinecraftBusy = false;
            Raise(nameof(IsMinecraftInstalled));
        }
    }


    /// <summary>
    /// A null item means a new event, and it is refused at the plan limit with a message naming the
    /// current plan; editing an existing event is always allowed.
    /// </summary>
    private void OpenEventEditor(PresetEventState item)
    {
        if (item is null && IsEventLimitReached)
        {
            StatusMessage = string.Format(Localization["PlanLimitReached"], _runtime.CurrentPlan.Code);
            return;
        }
        _showDialog(new EventDialogViewModel(
            _runtime, item, saved => SaveEditedEvent(item, saved)));
    }
    private void OpenFunctionEditor(PresetEventState item) => _showDialog(new FunctionDialogViewModel(_runtime, item, saved => SaveEditedEvent(item, saved), _showDialog));

    /// <summary>
    /// Works on a clone that keeps the original id. The priority callback changes only the clone;
    /// it is persisted when the main callback writes the rest of the audio settings and passes the
    /// clone to SaveEditedEvent. Built-in assets store just the file name, while other assets store
    /// the full source path.
    /// </summary>
    private void OpenAudioEditor(PresetEventState item)
    {
        var editing = item.Clone(); editing.Id = item.Id;
        _showDialog(new AudioLibraryDialogViewModel(
            _runtime,
            editing.Audio,
            (asset, playerType, volume, playEvery) =>
            {
                editing.Audio.SelectedAudioId = asset?.Id ?? string.Empty;
                editing.Audio.FileName = asset is null ? string.Empty :
                    asset.BuiltIn ? Path.GetFileName(asset.SourcePath) : asset.SourcePath;
                editing.Audio.PlayerType = playerType;
                editing.Audio.Volume = volume;
                editing.Audio.PlayEveryRepetition = playEvery;
                SaveEditedEvent(item, editing);
            },
            priority =>
            {
                editing.Audio.Priority = priority;
            }));
    }
    private void OpenAlertEditor(PresetEventState item)
    {
        _showDialog(new AlertDialogViewModel(_runtime, item, alert =>
        {
            var updated = item.Clone();
            updated.Id = item.Id;
            updated.Alert = alert;
            SaveEditedEvent(item, updated);
        }));
    }

    private void OpenOverlayEventEditor(PresetEventState item)
    {
        _showDialog(new OverlayEventDialogViewModel(Localization,
            item.OverlayActions, actions =>
        {
            var updated = item.Clone(); updated.Id = item.Id; updated.OverlayActions = actions;
            SaveEditedEvent(item, updated);
        }, _runtime.CurrentPlan));
    }

    /// <summary>
    /// New events (null source) are appended unless the limit has been reached in the meantime. An
    /// edit takes the source's id and replaces the source at its current index; if the source is no
    /// longer in the list, nothing is replaced, but the rows are still refreshed and a save is
    /// started.
    /// </summary>
    private void SaveEditedEvent(PresetEventState source, PresetEventState saved)
    {
        if (source is null)
        {
            if (IsEventLimitReached)
            {
                return;
            }

            ActivePreset.Events.Add(saved);
        }
        else
        {
            saved.Id = source.Id;
            var index = ActivePreset.Events.IndexOf(source);
            if (index >= 0)
            {
                ActivePreset.Events[index] = saved;
            }
        }

        RefreshEvents();
        _ = _runtime.SaveAsync();
    }

    private void DeleteEvent(PresetEventState item)
    {
        ActivePreset.Events.Remove(item);
        RefreshEvents();
        _ = _runtime.SaveAsync();
    }

    /// <summary>
    /// Refused at the plan limit; otherwise a clone is inserted directly after the original.
    /// </summary>
    private void DuplicateEvent(PresetEventState item)
    {
        if (IsEventLimitReached)
        {
            StatusMessage = string.Format(Localization["PlanLimitReached"], _runtime.CurrentPlan.Code);
            return;
        }
        var index = ActivePreset.Events.IndexOf(item);
        if (index < 0)
        {
            return;
        }
        ActivePreset.Events.Insert(index + 1, item.Clone());
        RefreshEvents();
        _ = _runtime.SaveAsync();
    }

    /// <summary>
    /// The offset is relative, such as -1 or +1, and moves that leave the list are ignored. With 3
    /// events, for example, index 2 with offset +1 gives target 3 and nothing happens. Unlike the
    /// other edits, this one awaits the save.
    /// </summary>
    private async Task MoveEvent(PresetEventState item, int offset)
    {
        var index = ActivePreset.Events.IndexOf(item);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= ActivePreset.Events.Count)
        {
            return;
        }

        ActivePreset.Events.RemoveAt(index);
        ActivePreset.Events.Insert(target, item);
        RefreshEvents();
        await _runtime.SaveAsync();
    }

    /// <summary>
    /// "Ended" is shown as disconnected. Any other unrecognized state leaves the status unchanged
    /// but still refreshes the label and sets the message. Busy stays on while a toggle is in
    /// progress or the connection feedback reports connecting.
    /// </summary>
    private void OnTikTokStatus(object sender, ServiceStatus status) => Dispatch(() =>
    {
        if (status.State is "Connecting" or "Connected" or "Disconnected" or "Ended")
        {
            TikTokStatus = status.State == "Ended" ? "Disconnected" : status.State;
            if (status.State == "Connecting")
            {
                _tikTokBusyKey = "Connecting";
                Raise(nameof(TikTokBusyLabel));
            }
            IsTikTokBusy = _tikTokOperationInProgress || _runtime.TikTokConnectionFeedback.IsConnecting;
        }
        Raise(nameof(TikTokStatusLabel));
        StatusMessage = status.Message;
    });

    private void OnTikTokEvent(object sender, TikTokEvent liveEvent) => Dispatch(() =>
    {
        if (liveEvent.Type == "viewers")
        {
            ViewerCount = liveEvent.ViewerCount;
        }
    });

    /// <summary>
    /// Inserts the newest message first and trims the list to the 100 most recent.
    /// </summary>
    private void AddActivity(string message) => Dispatch(() =>
    {
        ActivityItems.Insert(0, message);
        while (ActivityItems.Count > 100)
        {
            ActivityItems.RemoveAt(ActivityItems.Count - 1);
        }
    });

    /// <summary>
    /// Opens the folder through the shell only when the path is set and exists; otherwise it shows
    /// a message.
    /// </summary>
    private void OpenServerFolder()
    {
        var path = _runtime.State.Settings.ServerDirectory;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            StatusMessage = Localization["NoServerFolder"];
            return;
        }
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Runs the action inline when already on the UI dispatcher thread. Otherwise it is queued with
    /// BeginInvoke and the call returns at once, so the action may run after the caller has moved
    /// on.
    /// </summary>
    private static void Dispatch(Action action)
    {
        if (Application.Current.Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            Application.Current.Dispatcher.BeginInvoke(action);
        }
    }
}
