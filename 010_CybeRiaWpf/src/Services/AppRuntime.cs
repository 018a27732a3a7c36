/*
 * Builds and connects every service the WPF app uses, runs the startup sequence, turns application
 * state into overlay JSON, saves that state and shuts everything down again. The constructor
 * creates the services in dependency order and passes most of them lambdas that read
 * State.Settings or the current account on each call, so later changes apply without rebuilding
 * anything. Account, overlay hub and TikTok events feed back into RequestLocalOverlayState, cloud
 * sync requests, OverlayPreviewChanged and SaveAsync. Three semaphores serialize saving,
 * gift-region work and official plugin enforcement. DisposeAsync cancels background work, saves
 * once more and then disposes the services in a fixed order.
 */
using CybeRia.Core;
using CybeRia.Infrastructure;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;

namespace CybeRia.Wpf.Services;

/// <summary>
/// Owns every service it creates and disposes them in DisposeAsync. InitializeAsync must run once
/// after construction, because before that the overlay server, local alerts, analytics and gift
/// catalog are not started or loaded.
/// </summary>
public sealed class AppRuntime : IAsyncDisposable
{
    /// <summary>
    /// Lets only one StateStore.SaveAsync write at a time. Saves come from UI calls, account
    /// events, gift normalization and disposal. The overlay notifications at the top of SaveAsync
    /// run before this gate is taken, so they are not serialized.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Shared by ApplyGiftRegionAsync and RefreshAutomaticLanguageAsync so country detection and
    /// Localization.SetDetectedCountry never interleave. SemaphoreSlim is not reentrant, so code
    /// that holds this gate must not call either of those methods again.
    /// </summary>
    private readonly SemaphoreSlim _giftRegionGate = new(1, 1);
    /// <summary>
    /// Lets only one official plugin enforcement run at a time, whether it comes from an account
    /// change, from the Minecraft service's synchronizer callback or from a public
    /// SynchronizeOfficialPluginsAsync call.
    /// </summary>
    private readonly SemaphoreSlim _officialPluginPlanGate = new(1, 1);
    /// <summary>
    /// Cancellation source for work the runtime starts without awaiting: account initialization,
    /// plugin plan checks, analytics linking, plan persistence and request metrics. DisposeAsync
    /// cancels it first. RequestLocalOverlayState also checks it so no snapshots are queued during
    /// shutdown.
    /// </summary>
    private readonly CancellationTokenSource _backgroundShutdown = new();
    private readonly IGiftRegionDetector _giftRegionDetector;
    /// <summary>
    /// Kept so DisposeAsync can await the background account load before its final save. It starts
    /// as a completed task, so disposing without ever initializing does not block.
    /// </summary>
    private Task _accountInitialization = Task.CompletedTask;
    /// <summary>
    /// Holds only the most recent plan check started by OnAccountChanged. Earlier checks still
    /// queue on the plan gate.
    /// </summary>
    private Task _officialPluginPlanCheck = Task.CompletedTask;
    /// <summary>
    /// Written from the OverlayHub Changed handler, which may run off the UI thread, and read by
    /// BuildPreviewState, so it is volatile. Once it becomes true it stays true for the lifetime of
    /// the runtime.
    /// </summary>
    private volatile bool _previewLiveSessionStarted;
    /// <summary>
    /// Id of the preset last reported to analytics. It stops the same preset from being tracked
    /// twice in a row.
    /// </summary>
    private string? _analyticsPresetId;
    /// <summary>
    /// JSON of the account and plan fields that affect overlays. OnAccountChanged compares against
    /// it so CloudOverlay.AccountChanged runs only when one of those fields changes.
    /// </summary>
    private string? _overlayAccountSignature;
    /// <summary>
    /// Dispatcher of the thread that constructs the runtime. Dispatcher.CurrentDispatcher creates
    /// one if that thread has none, so the runtime should be built on the UI thread whose
    /// dispatcher actually runs. Local snapshot publishing is marshalled here.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _overlayDispatcher =
        System.Windows.Threading.Dispatcher.CurrentDispatcher;
    /// <summary>
    /// 0 or 1, changed only with Interlocked. A value of 1 means a local snapshot is already queued
    /// on the dispatcher, so further requests are merged into it.
    /// </summary>
    private int _localSnapshotPending;
    /// <summary>
    /// True only when a cloud overlay service was passed in. Only then does this class start the
    /// cloud overlay and call its sync and account-change methods. A default-built
    /// CloudOverlayService is never started here.
    /// </summary>
    private readonly bool _useInjectedCloudOverlay;
    /// <summary>
    /// Starts empty, is filled in InitializeAsync, and is loaded again by ApplyGiftRegionAsync
    /// whenever it is still empty.
    /// </summary>
    private IReadOnlyList<GiftCountryInfo> _giftCountries = [];
    private readonly LikeDiagnosticsJournal _likeDiagnostics;
    public IStateStore StateStore { get; }
    public SidebarBackgroundService SidebarBackground { get; }
    public AppAnalyticsService Analytics { get; }
    public AppState State { get; }
    public LocalizationManager Localization { get; }
    public IFilePicker FilePicker { get; }
    public ITikTokLiveService TikTok { get; }
    public IMinecraftServerService Minecraft { get; }
    public IOverlayServerService Overlay { get; }
    public ICloudOverlayService CloudOverlay { get; }
    public IPluginLibraryService Plugins { get; }
    public OfficialPluginUpdateService OfficialPluginUpdates { get; }
    public IWorldLibraryService Worlds { get; }
    public IGiftCatalogService Gifts { get; }
    public IReadOnlyList<GiftCountryInfo> GiftCountries => _giftCountries;
    public UserMediaStore UserMedia { get; }
    public PresetPackageService PresetPackages { get; }
    public CommandLibraryService CommandLibrary { get; }
    public IWindowsSpeechService Speech { get; }
    public IAudioPlaybackService Audio { get; }
    public AudioDurationCatalog AudioDurations { get; }
    public TikTokConnectionFeedbackService TikTokConnectionFeedback { get; }
    public IAccountService Account { get; }
    public IEventExecutionService EventExecutor { get; }
    public ManualEventPlaybackService ManualPlayback { get; }
    public OverlayHubService OverlayHub { get; }
    public OverlayWidgetAudioService OverlayWidgetAudio { get; }
    public ServerConsoleBuffer ServerConsole { get; }
    public LiveEventPipelineService LivePipeline { get; }
    public event EventHandler? GiftRegionChanged;
    public event EventHandler? PresetsChanged;
    public event EventHandler? OverlayPreviewChanged;
    public string MediaSecurityNotice { get; private set; } = string.Empty;
    public string ImportedPresetNotice { get; private set; } = string.Empty;
    public MinecraftChatService MinecraftChat { get; }
    public Func<string, string, Task<bool?>>? ConfirmAsync { get; set; }

    public AppRuntime(
        IStateStore stateStore,
        AppState state,
        LocalizationManager localization,
        IFilePicker filePicker,
        IGiftRegionDetector? giftRegionDetector = null,
        ITikTokLiveService? tikTokService = null,
        IAudioPlaybackService? audioPlaybackService = null,
        IAccountService? accountService = null,
        ICloudOverlayService? cloudOverlayService = null)
    {
        // The state directory is the root for like diagnostics, the sidebar background, account
        // data, libraries, the gift cache, analytics, user media and audio durations.
        StateStore = stateStore;
        _likeDiagnostics = new(stateStore.StateDirectory);
        SidebarBackground = new(stateStore.StateDirectory);
        State = state;
        Localization = localization;
        FilePicker = filePicker;
        string storePackage;
        bool managedByStore;
        // Package.Current throws when the process has no package identity, so the catch branch
        // handles unpackaged installs.
        try
        {
            // Store management is decided by an exact, case-sensitive comparison of the package
            // identity name.
            managedByStore =
                global::Windows.ApplicationModel.Package.Current.Id.Name == "WelviNex.WELVINEX";
            storePackage = managedByStore ? "MICROSOFT_STORE" : "DIRECT";
        }
        catch
        {
            // Unpackaged install: the package string is WEBSITE when a file named Update.exe
            // exists one directory above the base directory, and DIRECT otherwise.
            managedByStore = false;
            storePackage =
                File.Exists(Path.Combine(AppContext.BaseDirectory, "..", "Update.exe"))
                    ? "WEBSITE"
                    : "DIRECT";
        }
        // A Java runtime provisioner exists only for store-managed installs. It stores runtimes
        // under the package's LocalCache folder. Otherwise null is passed, and the Minecraft
        // service receives no provisioner.
        JavaRuntimeProvisioner? javaRuntimeProvisioner = managedByStore
            ? new(
                Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalCacheFolder.Path, "CybeRia", "WPF", "runtimes"))
            : null;
        // The live service, injected or default, is wrapped in RecoveringTikTokService. The
        // auto-reconnect lambda reads the setting on every call, so toggling it takes effect on
        // the existing connection logic.
        TikTok = new RecoveringTikTokService(
            tikTokService ?? new CybeRia.Infrastructure.TikTokLiveService(AppContext.BaseDirectory),
            () => State.Settings.TikTokAutoReconnect);
        // Overwrites whatever value was loaded into this setting, so it is true after every
        // construction.
        State.Settings.RunEventsWithoutMinecraft = true;
        // One security-files instance is shared by the account service and the Minecraft service.
        var securityFiles = new H2SecurityFiles();
        // Account is created before Minecraft is assigned, so the entitlement lambda checks
        // Minecraft for null. It returns false if it is called that early, and also while the
        // server is running.
        Account = accountService
            ?? new AccountService(
                stateStore.StateDirectory,
                AppContext.BaseDirectory,
                serverDirectoryProvider: () => state.Settings.ServerDirectory,
                securityFiles: securityFiles,
                canRefreshPluginEntitlement: () =>
                    Minecraft is not null && !Minecraft.IsRunning);
        // The synchronizer callback ignores the directory it is given. It runs the plan
        // enforcement against State.Settings.ServerDirectory with forceRefresh set, so the plugin
        // catalog is fetched fresh.
        Minecraft = new MinecraftServerService(
            state.Settings,
            applicationDirectory: AppContext.BaseDirectory,
            securityFiles: securityFiles,
            pluginEntitlementRefresher: (directory, cancellationToken) =>
                Account.RefreshPluginEntitlementAsync(directory, cancellationToken),
            officialPluginSynchronizer: (directory, cancellationToken) =>
                SynchronizeOfficialPluginsAsync(cancellationToken, forceRefresh: true),
            javaRuntimeProvisioner: javaRuntimeProvisioner,
            storePackage: managedByStore);
        MinecraftChat = new(TikTok, Minecraft, () => State.Settings);
        // Official plugin updates also consult the live running state of the server through a
        // lambda.
        OfficialPluginUpdates = new(Account, () => Minecraft.IsRunning);
        // The overlay server may serve media from the UserMedia folder under the state directory
        // and from the roots returned by MediaSecurityPolicy.ApplicationRoots.
        var overlayServer = new OverlayServerService(new[]
        {
            Path.Combine(stateStore.StateDirectory, "UserMedia"),
        }.Concat(MediaSecurityPolicy.ApplicationRoots()));
        Overlay = overlayServer;
        // Assigns the get-only LocalAlerts property declared further down. The socket resolves
        // media through the overlay server so both use the same media roots.
        LocalAlerts = new LocalAlertSocket(
            state.Settings,
            overlayServer.ResolveLocalAlertMedia,
            LocalAlertSocket.Port);
        _useInjectedCloudOverlay = cloudOverlayService is not null;
        // Every alert the overlay server publishes is re-evaluated against the plan current at
        // that moment. Only alerts that stay enabled reach the local alert socket.
        overlayServer.AlertPublished += item =>
        {
            var effective = EventAlertPolicy.Effective(item, CurrentPlan);
            if (effective.AlertEnabled) LocalAlerts.Publish(effective);
        };
        // When no cloud service is injected, a default one is built, but it is not started or
        // synced anywhere in this class.
        CloudOverlay = cloudOverlayService ?? new CloudOverlayService(
            state.Settings,
            assetCachePath: Path.Combine(
                stateStore.StateDirectory,
                "cloud-overlay-assets-v84.json"),
            publicationGrantAsync: async (id, hash, token) =>
            {
                // The grant is requested first and state is saved before it is returned. A failed
                // save therefore fails the whole grant call.
                var grant = await Account.RequestOverlayPublishGrantAsync(id, hash, token);
                await SaveAsync(token);
                return grant;
            },
            currentUserIdProvider: () =>
                Account.Current.IsAuthenticated ? Account.Current.Id : string.Empty);
        Plugins = new PluginLibraryService(stateStore.StateDirectory);
        Worlds = new WorldLibraryService(stateStore.StateDirectory);
        // A non-empty CYBERIA_GIFT_CATALOG_URL environment variable replaces the built-in catalog
        // address. An empty or missing variable keeps the default.
        Gifts = new RemoteGiftCatalogService(
            Environment.GetEnvironmentVariable("CYBERIA_GIFT_CATALOG_URL") is { Length: > 0 } giftCatalogUrl ? giftCatalogUrl : "https://gift-catalog.example",
            stateStore.StateDirectory);
        Analytics = new AppAnalyticsService(
            stateStore.StateDirectory,
            Account,
            TikTok,
            () => Localization.Language,
            storePackage);
        // Without an injected detector, the analytics service supplies the Cloudflare and Windows
        // country detection.
        _giftRegionDetector = giftRegionDetector ?? Analytics;
        // The storage limit is read from the current plan on each call, so an upgrade or downgrade
        // applies to the next media check.
        UserMedia = new UserMediaStore(
            stateStore.StateDirectory,
            storageLimit: () => CurrentPlan.MaxMediaStorageBytes);
        PresetPackages = new PresetPackageService(UserMedia);
        CommandLibrary = new CommandLibraryService(AppContext.BaseDirectory);
        Audio = audioPlaybackService ?? new WindowsAudioPlaybackService();
        Speech = new WindowsSpeechService(
            () => State.Settings.EffectsVolume,
            false,
            () => State.Settings.SpeechVolume,
            Audio);
        AudioDurations = new(stateStore.StateDirectory);
        TikTokConnectionFeedback = new(Audio, () => State.Settings.EffectsVolume);
        // Both subscriptions are removed in DisposeAsync before their sources are disposed.
        TikTok.StatusChanged += TikTokConnectionFeedback.ObserveStatus;
        Account.AccountChanged += OnAccountChanged;
        // Recorded after Account is built so the first AccountChanged compares against the state
        // before LoadAsync.
        _overlayAccountSignature = OverlayAccountSignature();
        // The executor gets the plan on every call and asks ResolveEventOrder for an event's
        // position. Goal routing decides whether the active goal setup owns a signal, given its id
        // and type.
        EventExecutor = new EventExecutionService(
            Minecraft,
            Speech,
            Audio,
            Overlay,
            planProvider: () => PlanPolicy.For(Account.Current),
            eventOrderProvider: ResolveEventOrder,
            likeDiagnostic: _likeDiagnostics.Record,
            isGoalManagedEvent: (id, type) =>
                GoalEventRouting.OwnsSignal(State, CurrentPlan, id, type));
        // Manual playback shares the executor, so manual and live events go through the same
        // execution path.
        ManualPlayback = new(EventExecutor, () => State.Settings);
        OverlayHub = new OverlayHubService(
            TikTok,
            Minecraft,
            EventExecutor,
            State,
            planProvider: () => PlanPolicy.For(Account.Current),
            likeDiagnostic: _likeDiagnostics.Record);
        // Each hub event ends in local snapshot requests, cloud sync requests or preview
        // notifications through the handlers near the end of the class.
        OverlayHub.Changed += OnOverlayChanged;
        OverlayHub.StatisticsChanged += OnStatisticsChanged;
        OverlayHub.StatisticsPresentationChanged += OnStatisticsPresentationChanged;
        OverlayHub.ActivityChanged += OnActivityChanged;
        OverlayWidgetAudio = new(this);
        ServerConsole = new ServerConsoleBuffer(Minecraft);
        // The pipeline asks for the active preset through EnsureActivePreset on each call, so it
        // never sees a missing preset.
        LivePipeline = new LiveEventPipelineService(
            TikTok,
            EventExecutor,
            Minecraft,
            () => State.EnsureActivePreset(),
            () => State.Settings,
            stateStore.StateDirectory);
    }

    /// <summary>
    /// Returns the event's index in the active preset. If the id is not there, it returns its index
    /// in the first other preset that contains it, and null if no preset does. Example: active
    /// events [a, b, c] and id c gives 2. An id found only at position 0 of another preset gives 0.
    /// Ids are compared with ordinal ==, so case matters here.
    /// </summary>
    private int? ResolveEventOrder(string eventId)
    {
        var activePreset = State.Presets.FirstOrDefault(preset => preset.Id == State.ActivePresetId);
        var activeIndex = activePreset?.Events.FindIndex(item => item.Id == eventId) ?? -1;
        if (activeIndex >= 0)
        {
            return activeIndex;
        }
        foreach (var preset in State.Presets)
        {
            // The active preset was already searched. If no active preset matched, activePreset is
            // null and every preset is scanned.
            if (ReferenceEquals(preset, activePreset))
            {
                continue;
            }
            var index = preset.Events.FindIndex(item => item.Id == eventId);
            if (index >= 0)
            {
                return index;
            }
        }
        return null;
    }

    /// <summary>
    /// Startup order matters. Overlay styles are normalized before anything renders them. The
    /// account load starts in the background on the shutdown token, not the caller's token. The
    /// Minecraft status refresh runs alongside the rest and is awaited only near the end.
    /// Everything finishes with one save.
    /// </summary>
    public async Task InitializeAsync(
        CancellationToken cancellationToken = default)
    {
        NormalizeRemovedOverlayStyles();
        // Not awaited; it runs until the shutdown token is cancelled.
        RequestMetrics.LogAsync(StateStore.StateDirectory, _backgroundShutdown.Token);
        _accountInitialization = InitializeAccountAsync(_backgroundShutdown.Token);
        var minecraftRefreshTask = Minecraft.RefreshStatusAsync(cancellationToken);
        // Migration must finish before gift and overlay work reads media paths from State.
        var migration = await LocalMediaMigration.RunAsync(
            State,
            UserMedia,
            StateStore.StateDirectory,
            cancellationToken);
        // Only a count is reported. MediaSecurityNotice stays empty when every file was restored.
        if (migration.UnavailableFiles > 0)
        {
            MediaSecurityNotice = $"{migration.UnavailableFiles} media files could not be restored. Choose replacements for missing or unsupported files from your library.";
        }
        // Country detection starts before the countries load so the two overlap. It is awaited so
        // a failure surfaces before ApplyGiftRegionAsync, which runs the detector again.
        var firstCountry = Analytics.DetectCloudflareCountryAsync(cancellationToken);
        _giftCountries = await Gifts.LoadCountriesAsync(cancellationToken);
        await firstCountry;
        // persist is false, so nothing is saved inside. The SaveAsync at the end of this method
        // stores the resolved mode and country.
        var gifts = await ApplyGiftRegionAsync(
            State.Settings.GiftRegionMode,
            State.Settings.GiftCountryCode,
            persist: false,
            cancellationToken);
        Analytics.Start();
        // Reports the initial active preset once analytics has started.
        TrackPresetActivation();
        // Can save on its own when any gift trigger image changes.
        await NormalizeGiftImagesAsync(gifts, cancellationToken);
        LocalAlerts.TryStart();
        // The overlay server receives BuildOverlayState as a callback and returns its URL. The
        // cloud overlay uses that URL only when it was injected.
        var overlayUrl = await Overlay.StartAsync(BuildOverlayState, cancellationToken);
        // Called after StartAsync because RequestLocalOverlayState returns early while Overlay is
        // not running.
        RequestLocalOverlayState();
        if (_useInjectedCloudOverlay)
        {
            await CloudOverlay.StartAsync(
                BuildCloudOverlayState,
                overlayUrl,
                cancellationToken);
        }
        await minecraftRefreshTask;
        await SaveAsync(cancellationToken);
    }

    /// <summary>
    /// Refreshes the Minecraft status before loading the account, then applies plan limits and
    /// saves only if they changed anything, then starts the session monitor. Cancellation is
    /// swallowed only when this token is cancelled. Other exceptions stay in
    /// _accountInitialization, which DisposeAsync awaits and ignores.
    /// </summary>
    private async Task InitializeAccountAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Minecraft.RefreshStatusAsync(cancellationToken);
            await Account.LoadAsync(cancellationToken);
            if (EnforceCurrentPlanSettings())
            {
                await SaveAsync(cancellationToken);
            }
            Account.StartSessionMonitor();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Ensures an active preset exists, then reports "preset:" plus its AnalyticsSource, or
    /// "preset:custom" when the source is null. It reports only when the id differs from the last
    /// one reported, so calling it again with the same preset does nothing.
    /// </summary>
    public void TrackPresetActivation()
    {
        var preset = State.EnsureActivePreset();
        if (_analyticsPresetId == preset.Id)
        {
            return;
        }
        _analyticsPresetId = preset.Id;
        Analytics.Track("preset:" + (preset.AnalyticsSource ?? "custom"));
    }

    /// <summary>
    /// Preset edits raise both events, so listeners of either one refresh.
    /// </summary>
    public void NotifyPresetsChanged()
    {
        TrackPresetActivation();
        PresetsChanged?.Invoke(this, EventArgs.Empty);
        OverlayPreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs on every account change. It links analytics in the background, tells the injected cloud
    /// overlay about changed overlay-relevant fields, re-applies plan limits, refreshes the local
    /// snapshot and preview, saves in the background if limits changed anything, and re-checks
    /// official plugins for signed-in users.
    /// </summary>
    private void OnAccountChanged(object? sender, EventArgs e)
    {
        _ = Analytics.LinkAccountAsync(_backgroundShutdown.Token);
        // The signature includes the plan and the catalog revision, so a plan change alone also
        // counts as a change.
        var nextSignature = OverlayAccountSignature();
        if (nextSignature != _overlayAccountSignature)
        {
            _overlayAccountSignature = nextSignature;
            if (_useInjectedCloudOverlay)
            {
                CloudOverlay.AccountChanged();
            }
        }
        var planChanged = EnforceCurrentPlanSettings();
        RequestLocalOverlayState();
        OverlayPreviewChanged?.Invoke(this, EventArgs.Empty);
        if (planChanged)
        {
            // Not awaited because this is an event handler. PersistPlanNormalizationAsync swallows
            // its own failures.
            _ = PersistPlanNormalizationAsync();
        }
        if (Account.Current.IsAuthenticated)
        {
            _officialPluginPlanCheck = EnforceOfficialPluginPlanAsync(_backgroundShutdown.Token);
        }
    }

    private string OverlayAccountSignature()
    {
        var account = Account.Current;
        // Serializing an anonymous object gives a comparable string. Any difference in these
        // fields, or in the serialized PlanLimits, produces a different signature.
        return JsonSerializer.Serialize(new
        {
            account.IsAuthenticated,
            account.Id,
            account.ServerUrl,
            account.Status,
            account.Role,
            account.IsAdmin,
            account.CanUseOverlays,
            Plan = CurrentPlan,
            PlanCatalog = PlanPolicy.Catalog.Revision,
        });
    }

    /// <summary>
    /// Fire-and-forget save. It swallows cancellation during shutdown and any other exception, so
    /// nothing reaches the unobserved-task path.
    /// </summary>
    private async Task PersistPlanNormalizationAsync()
    {
        try
        {
            await SaveAsync(_backgroundShutdown.Token);
        }
        catch (OperationCanceledException) when (_backgroundShutdown.IsCancellationRequested)
        {
        }
        catch { }
    }

    public Task SynchronizeOfficialPluginsAsync(
        CancellationToken cancellationToken = default,
        bool forceRefresh = false) =>
        EnforceOfficialPluginPlanAsync(cancellationToken, forceRefresh);

    /// <summary>
    /// Deletes plugin files in the server's plugins folder that need a plan above the user's
    /// allowed rank, then lets OfficialPluginUpdates synchronize against the catalog and writes
    /// each reported change to the server console. Failures are swallowed. It returns early when
    /// signed out, when no server directory is set, or when the plugins folder does not exist.
    /// </summary>
    private async Task EnforceOfficialPluginPlanAsync(
        CancellationToken cancellationToken,
        bool forceRefresh = false)
    {
        // The gate is released only if WaitAsync succeeded. Without this flag, cancellation while
        // waiting would release a slot this call never held.
        var entered = false;
        try
        {
            await _officialPluginPlanGate.WaitAsync(cancellationToken);
            entered = true;
            if (!Account.Current.IsAuthenticated)
            {
                return;
            }
            var serverDirectory = State.Settings.ServerDirectory;
            if (string.IsNullOrWhiteSpace(serverDirectory))
            {
                return;
            }
            var pluginDirectory = Path.Combine(Path.GetFullPath(serverDirectory), "plugins");
            if (!Directory.Exists(pluginDirectory))
            {
                return;
            }
            // Admins, by either flag or role, keep their plan rank. Other users whose plan expiry
            // is at or before now are limited to the free rank.
            var allowedRank = CurrentPlan.Rank;
            if (!Account.Current.IsAdmin &&
                !Account.Current.Role.Equals("ADMIN", StringComparison.OrdinalIgnoreCase) &&
                Account.Current.PlanExpiresAtUtc is { } expiresAt &&
                expiresAt <= DateTime.UtcNow)
            {
                allowedRank = PlanPolicy.Free.Rank;
            }
            var catalog = await Account.LoadPluginCatalogAsync(cancellationToken, forceRefresh);
            foreach (var item in catalog)
            {
                if (string.IsNullOrWhiteSpace(item.FileName))
                {
                    continue;
                }
                // Example: allowed rank 1 and an item that needs rank 2 means the file is deleted.
                // An item that needs rank 1 or less is kept.
                var required = PlanPolicy.ForCode(item.RequiredPlan);
                if (required.Rank <= allowedRank)
                {
                    continue;
                }
                // Path.GetFileName drops any directory part of the catalog name, so deletion stays
                // directly inside the plugins folder.
                var fileName = Path.GetFileName(item.FileName);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }
                var pluginPath = Path.Combine(pluginDirectory, fileName);
                if (File.Exists(pluginPath))
                {
                    File.Delete(pluginPath);
                }
            }
            // This step receives CurrentPlan, not the possibly lowered allowedRank used for
            // deletion above.
            var changes = await OfficialPluginUpdates.SynchronizeAsync(
                catalog,
                serverDirectory,
                CurrentPlan,
                cancellationToken);
            foreach (var change in changes)
            {
                ServerConsole.AddSystemMessage(change);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch
        {
        }
        finally
        {
            if (entered)
            {
                _officialPluginPlanGate.Release();
            }
        }
    }

    /// <summary>
    /// A manual choice is saved and reloads the catalog for that country.
    /// </summary>
    public async Task<IReadOnlyList<GiftCatalogItem>> SelectGiftCountryAsync(
        string countryCode,
        CancellationToken cancellationToken = default)
        => await ApplyGiftRegionAsync("MANUAL", countryCode, persist: true, cancellationToken);

    /// <summary>
    /// Switches to automatic mode and saves. The stored country is passed only as the requested
    /// value for GiftRegionPolicy.Resolve.
    /// </summary>
    public async Task<IReadOnlyList<GiftCatalogItem>> SelectAutomaticGiftRegionAsync(
        CancellationToken cancellationToken = default)
        => await ApplyGiftRegionAsync(
            "AUTO",
            State.Settings.GiftCountryCode,
            persist: true,
            cancellationToken);

    /// <summary>
    /// In manual mode it only reloads the catalog for the stored country: no detection, no save, no
    /// hub update and no event. In automatic mode it runs the full apply with saving.
    /// </summary>
    public async Task<IReadOnlyList<GiftCatalogItem>> RefreshAutomaticGiftRegionAsync(
        CancellationToken cancellationToken = default)
    {
        if (GiftRegionModes.Normalize(State.Settings.GiftRegionMode) == "MANUAL")
        {
            return await Gifts.LoadAsync(State.Settings.GiftCountryCode, cancellationToken);
        }
        return await SelectAutomaticGiftRegionAsync(cancellationToken);
    }

    /// <summary>
    /// Resolves the gift country, stores mode and country in settings, loads that catalog and hands
    /// it to OverlayHub. When persist is set it also fixes gift images and saves. GiftRegionChanged
    /// is raised each time, still inside the gate.
    /// </summary>
    private async Task<IReadOnlyList<GiftCatalogItem>> ApplyGiftRegionAsync(
        string mode,
        string? requestedCountry,
        bool persist,
        CancellationToken cancellationToken)
    {
        // Taken outside the try, so a cancelled wait never reaches the Release in finally.
        await _giftRegionGate.WaitAsync(cancellationToken);
        try
        {
            if (_giftCountries.Count == 0)
            {
                _giftCountries = await Gifts.LoadCountriesAsync(cancellationToken);
            }
            var normalizedMode = GiftRegionModes.Normalize(mode);
            string? cloudflareCountry = null;
            string? windowsCountry = null;
            // Detection also runs in manual mode when the language is automatic, because the
            // detected country drives Localization too.
            if (normalizedMode == "AUTO" || Localization.IsAutomatic)
            {
                cloudflareCountry = await _giftRegionDetector.DetectCloudflareCountryAsync(
                    cancellationToken);
                // The Windows country is consulted only when Cloudflare returned nothing usable.
                if (string.IsNullOrWhiteSpace(cloudflareCountry))
                {
                    windowsCountry = _giftRegionDetector.DetectWindowsCountry();
                }
                Localization.SetDetectedCountry(cloudflareCountry ?? windowsCountry);
            }
            var resolvedCountry = GiftRegionPolicy.Resolve(
                normalizedMode,
                requestedCountry,
                _giftCountries,
                cloudflareCountry,
                windowsCountry);
            State.Settings.GiftRegionMode = normalizedMode;
            State.Settings.GiftCountryCode = resolvedCountry;
            var gifts = await Gifts.LoadAsync(resolvedCountry, cancellationToken);
            OverlayHub.InitializeGiftCatalog(gifts);
            // SaveAsync uses a different gate, so saving while this gate is held does not
            // deadlock.
            if (persist)
            {
                await NormalizeGiftImagesAsync(gifts, cancellationToken);
                await SaveAsync(cancellationToken);
            }
            GiftRegionChanged?.Invoke(this, EventArgs.Empty);
            return gifts;
        }
        finally
        {
            _giftRegionGate.Release();
        }
    }

    /// <summary>
    /// Only does something while the language is automatic. It detects the country the same way
    /// ApplyGiftRegionAsync does, Cloudflare first and then Windows, but leaves the gift settings
    /// and catalog alone.
    /// </summary>
    public async Task RefreshAutomaticLanguageAsync(
        CancellationToken cancellationToken = default)
    {
        await _giftRegionGate.WaitAsync(cancellationToken);
        try
        {
            if (!Localization.IsAutomatic)
            {
                return;
            }
            var country = await _giftRegionDetector.DetectCloudflareCountryAsync(
                cancellationToken);
            if (string.IsNullOrWhiteSpace(country))
            {
                country = _giftRegionDetector.DetectWindowsCountry();
            }
            Localization.SetDetectedCountry(country);
        }
        finally
        {
            _giftRegionGate.Release();
        }
    }

    /// <summary>
    /// Presets without any Gift trigger need no mapping and return an empty list. Otherwise the
    /// catalog for the current country is loaded and PresetGiftRegionNormalizer maps the preset's
    /// gifts onto it.
    /// </summary>
    public async Task<IReadOnlyList<ImportedGiftChange>> PrepareImportedPresetAsync(
        PresetState preset,
        CancellationToken cancellationToken = default)
    {
        var hasGift = preset.Events.Any(item =>
            item.Trigger.Type.Equals("Gift", StringComparison.OrdinalIgnoreCase));
        if (!hasGift)
        {
            return Array.Empty<ImportedGiftChange>();
        }

        var gifts = await Gifts.LoadAsync(
            State.Settings.GiftCountryCode,
            cancellationToken);
        // An empty catalog throws a localized error, so the caller can stop the import instead of
        // mapping gifts against nothing.
        if (gifts.Count == 0)
        {
            throw new InvalidOperationException(
                Localization["GiftImportCatalogUnavailable"]);
        }
        return PresetGiftRegionNormalizer.Apply(preset, gifts);
    }

    /// <summary>
    /// Replaces any earlier notice, then appends the blocked-media line, the gift summary and one
    /// line per distinct gift change. When there are no gift changes, only the first two parts are
    /// written.
    /// </summary>
    public void ReportImportedPreset(
        PresetState preset,
        IReadOnlyList<ImportedGiftChange> changes)
    {
        ImportedPresetNotice = string.Format(
            CultureInfo.CurrentCulture,
            Localization["PresetImported"],
            preset.Name);
        if (PresetPackages.LastImportBlockedMediaCount > 0)
        {
            ImportedPresetNotice += "\n" +
                $"{PresetPackages.LastImportBlockedMediaCount} unsafe or missing media references were removed. Select the media again from your library.";
        }
        if (changes.Count == 0)
        {
            return;
        }
        // Example: three changes, two of them with a replacement, give mapped 2 and unmapped 1 in
        // the summary.
        var mapped = changes.Count(change => change.ReplacementName is not null);
        var summary = string.Format(
            CultureInfo.CurrentCulture,
            Localization["GiftImportSummary"],
            State.Settings.GiftCountryCode,
            mapped,
            changes.Count - mapped);
        // Grouping by the full name and coin tuple collapses identical mappings. Two events that
        // both map Rose to the same replacement produce one line.
        var details = changes
            .GroupBy(change =>
                (change.OriginalName, change.OriginalCoins, change.ReplacementName, change.ReplacementCoins))
            .Select(group =>
            {
                var change = group.First();
                return change.ReplacementName is null
                    ? string.Format(
                        CultureInfo.CurrentCulture,
                        Localization["GiftImportDisabled"],
                        change.OriginalName,
                        change.OriginalCoins)
                    : $"{change.OriginalName} ({change.OriginalCoins:N0})" +
                      $" → {change.ReplacementName} ({change.ReplacementCoins:N0})";
            });
        ImportedPresetNotice += "\n" + summary +
            "\n" + string.Join("\n", details);
    }

    /// <summary>
    /// Returns the notice and clears it, so it is shown once.
    /// </summary>
    public string TakeImportedPresetNotice()
    {
        var message = ImportedPresetNotice;
        ImportedPresetNotice = string.Empty;
        return message;
    }

    /// <summary>
    /// Copies catalog image URLs onto gift triggers in every preset, matching by gift id first and
    /// then by name ignoring case, and saves only if a URL changed. When an id or name appears more
    /// than once in the catalog, the first item wins.
    /// </summary>
    private async Task NormalizeGiftImagesAsync(
        IReadOnlyList<GiftCatalogItem> gifts,
        CancellationToken cancellationToken)
    {
        var byId = gifts.Where(item => item.Id.HasValue)
            .GroupBy(item => item.Id!.Value)
            .ToDictionary(group => group.Key, group => group.First());
        var byName = gifts.GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var item in State.Presets.SelectMany(preset => preset.Events)
            .Where(item => item.Trigger.Type.Equals(
                "Gift",
                StringComparison.OrdinalIgnoreCase)))
        {
            GiftCatalogItem? gift = null;
            if (item.Trigger.GiftId is { } id)
            {
                byId.TryGetValue(id, out gift);
            }
            // Name matching is also used when the trigger has an id that the catalog lacks.
            if (gift is null &&
                !string.IsNullOrWhiteSpace(item.Trigger.GiftName))
            {
                byName.TryGetValue(item.Trigger.GiftName, out gift);
            }
            // Blank catalog URLs never overwrite a stored one, and an identical URL does not count
            // as a change.
            if (gift is { ImageUrl: { } imageUrl } &&
                !string.IsNullOrWhiteSpace(imageUrl) &&
                item.Trigger.GiftImageUrl != imageUrl)
            {
                item.Trigger.GiftImageUrl = imageUrl;
                changed = true;
            }
        }
        if (changed)
        {
            await SaveAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Queues the local snapshot, requests a cloud sync and raises OverlayPreviewChanged before the
    /// write. These run even if the wait is cancelled or the write fails.
    /// </summary>
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        RequestLocalOverlayState();
        if (_useInjectedCloudOverlay)
        {
            CloudOverlay.RequestSync();
        }
        OverlayPreviewChanged?.Invoke(this, EventArgs.Empty);
        await _saveGate.WaitAsync(cancellationToken);
        try
        {
            // Copied inside the gate so every write carries the current language selection.
            State.Settings.Language = Localization.Selection;
            await StateStore.SaveAsync(State, cancellationToken);
        }
        finally { _saveGate.Release(); }
    }

    /// <summary>
    /// The local overlay server gets all presets up to the plan limit, plus presentation data such
    /// as event alerts and full recent alerts.
    /// </summary>
    private string BuildOverlayState()
        => BuildOverlayStateCore(includeInactivePresets: true, presentation: true);

    /// <summary>
    /// The cloud state and the local browser widget state carry only the active preset and the
    /// hub's regular snapshot.
    /// </summary>
    private string BuildCloudOverlayState()
        => BuildOverlayStateCore(includeInactivePresets: false);

    /// <summary>
    /// Merges bursts of changes into one snapshot. Exchange sets the flag to 1, and if it was
    /// already 1 a queued callback will read the newest state anyway. Example: five statistics
    /// changes within one dispatcher frame publish one snapshot.
    /// </summary>
    private void RequestLocalOverlayState()
    {
        if (_backgroundShutdown.IsCancellationRequested || !Overlay.IsRunning ||
            Interlocked.Exchange(ref _localSnapshotPending, 1) != 0)
        {
            return;
        }

        _overlayDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // The flag is cleared before the state is built, so a change during the build queues
            // another snapshot instead of being lost.
            Interlocked.Exchange(ref _localSnapshotPending, 0);
            if (!_backgroundShutdown.IsCancellationRequested &&
                Overlay is OverlayServerService server)
            {
                LocalAlerts.PublishWidgetState(
                    server.BuildBrowserWidgetState(BuildCloudOverlayState()));
            }
        });
    }

    /// <summary>
    /// Preview JSON from the active preset with presentation data. The default serializer options
    /// keep property names as declared, so Live and Revision exist with these exact names.
    /// goalPreviewSample stays true until a live session has been seen, and Revision is removed
    /// from the Live object.
    /// </summary>
    public string BuildPreviewState()
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(BuildOverlayStateCore(false, presentation: true))!;
        node["Live"]!["goalPreviewSample"] = !_previewLiveSessionStarted;
        node["Live"]!.AsObject().Remove("Revision");
        return node.ToJsonString();
    }

    public string PreviewMediaUrl(string path) => BuildOverlayImageSource(path);

    public string? ResolvePreviewMedia(string path)
        => (Overlay as OverlayServerService)?.ResolveRegisteredPreviewMedia(path);

    /// <summary>
    /// Serializes presets, widgets, live hub data, chat commands and alerts into one JSON string,
    /// with every plan-gated field replaced by a fixed default when the plan lacks the feature. It
    /// calls EnsureActivePresetWithinPlan first, so building state can change State.ActivePresetId.
    /// </summary>
    private string BuildOverlayStateCore(
        bool includeInactivePresets,
        bool presentation = false)
    {
        var limits = PlanPolicy.For(Account.Current);
        EnsureActivePresetWithinPlan(limits);
        var activePreset = State.EnsureActivePreset();
        var presentedPresets = includeInactivePresets
            ? State.Presets.Take(limits.MaxPresets)
            : [activePreset];
        var presetJson = presentedPresets.Select(preset => new
        {
            preset.Id,
            preset.Name,
            preset.Description,
            OverlayLayout = limits.CanSelectOverlayLayout
                ? Math.Clamp(preset.OverlayLayout, 1, limits.MaxOverlayLayouts)
                : 1,
            preset.OverlayColumns,
            MultiPageEnabled = limits.CanUseOverlayMultiPage &&
                preset.OverlayMultiPageEnabled,
            EventsPerPage = Math.Clamp(preset.OverlayEventsPerPage, 1, 100),
            PageSeconds = Math.Clamp(preset.OverlayPageSeconds, 1, 300),
            PageAnimation = limits.CanUseCardAnimation
                ? OverlayCanvasAppearance.PageAnimation(preset.OverlayPageAnimation)
                : "None",
            Filter = limits.CanUseOverlayFilter
                ? OverlayCanvasAppearance.Filter(preset.OverlayFilter)
                : "None",
            BackgroundImage = limits.CanChooseOverlayColors &&
                preset.OverlayBackgroundMode == "Image"
                ? BuildOverlayImageSource(preset.OverlayBackgroundImagePath)
                : string.Empty,
            BackgroundColor = limits.CanChooseOverlayColors
                ? preset.OverlayBackgroundColor
                : "Transparent",
            CardColor = limits.CanChooseOverlayColors
                ? preset.OverlayCardColor
                : "#111923",
            TextColor = preset.OverlayTextColor,
            ShowChatValue = !limits.CanToggleOverlayFlags || preset.OverlayShowChatValue,
            ShowLikesRequired = !limits.CanToggleOverlayFlags || preset.OverlayShowLikesRequired,
            ShowAllLikesRequired = !limits.CanToggleOverlayFlags || preset.OverlayShowAllLikesRequired,
            FontFamily = preset.OverlayFontFamily,
            CardBorderColor = limits.CanChooseOverlayColors
                ? preset.OverlayCardBorderColor
                : "Default",
            CardMargin = limits.CanAdjustCardSpacing
                ? preset.OverlayCardMargin
                : OverlayCardAppearance.DefaultMargin(
                    limits.CanSelectOverlayLayout ? preset.OverlayLayout : 1),
            ShowRepetition = !limits.CanToggleOverlayFlags || preset.OverlayShowRepetition,
            CardAnimation = limits.CanUseCardAnimation && !preset.OverlayMultiPageEnabled
                ? preset.OverlayCardAnimation
                : "None",
            AnimationRepeatSeconds = limits.CanUseCardAnimation ? preset.OverlayAnimationRepeatSeconds : 0,
            ShowFunctionName = !limits.CanToggleOverlayFlags || preset.OverlayShowFunctionName,
            ShowFunctionImage = !limits.CanToggleOverlayFlags || preset.OverlayShowFunctionImage,
            Events = preset.Events
                .Take(limits.MaxEventsPerPreset)
                .Where(item => item.Enabled && !item.Function.HideInOverlay)
                .Select(item =>
                {
                    // Gift triggers show the gift name and image when they are set. Every other
                    // case falls back to the trigger type and the system icon.
                    var fallback = OverlaySystemIcon(item.Trigger.Type);
                    var isGift = NormalizeTriggerType(item.Trigger.Type) == "gift";
                    var displayTitle = isGift &&
                        !string.IsNullOrWhiteSpace(item.Trigger.GiftName)
                            ? item.Trigger.GiftName
                            : item.Trigger.Type;
                    var triggerImage = isGift &&
                        !string.IsNullOrWhiteSpace(item.Trigger.GiftImageUrl)
                            ? BuildOverlayImageSource(item.Trigger.GiftImageUrl)
                            : fallback;
                    return new
                    {
                        item.Id,
                        Kind = item.Trigger.Type,
                        Value = item.Trigger.Value,
                        Title = displayTitle,
                        item.Function.Name,
                        TriggerImage = triggerImage,
                        FunctionImage = string.IsNullOrWhiteSpace(item.Function.ImagePath)
                            ? "/assets/system/dirt-block.png"
                            : BuildOverlayImageSource(item.Function.ImagePath),
                        Repetition = Math.Max(1, item.Function.Repetition),
                    };
                })
                .ToArray(),
        }).ToArray();

        // Widgets whose plan feature is missing are dropped by key, ignoring case.
        var widgetsJson = State.OverlayWidgets
            .Where(widget => limits.CanUseLikesGoalOverlay ||
                !widget.Key.Equals("likes", StringComparison.OrdinalIgnoreCase))
            .Where(widget => limits.CanUseFollowGoalOverlay ||
                !widget.Key.Equals("follow", StringComparison.OrdinalIgnoreCase))
            .Where(widget => limits.CanUseGachaOverlay ||
                !widget.Key.Equals("gacha", StringComparison.OrdinalIgnoreCase))
            .Where(widget => limits.CanUseChatCommentOverlay ||
                !widget.Key.Equals("chat-command", StringComparison.OrdinalIgnoreCase))
            .Select(widget =>
        {
            // A sound asset is resolved only for widgets that support sound.
            var asset = OverlayWidgetStyles.SupportsSound(widget.Key)
                ? AudioAssetCatalog.ResolveOverlay(this, widget)
                : null;
            // Without customization, style, colors, image and show flags come from the default
            // settings for the key. Key, title, goal, limit and gacha data still come from the
            // stored widget.
            var presentedWidget = limits.CanCustomizeOverlay
                ? widget
                : OverlayWidgetSettings.CreateDefault(widget.Key);
            // Only likes and follow widgets, matched by exact key, look up their selected event in
            // the active preset, within the plan's event limit.
            var selectedGoalItem = widget.Key is "likes" or "follow"
                ? activePreset.Events
                    .Take(limits.MaxEventsPerPreset)
                    .FirstOrDefault(item => item.Enabled && item.Id == widget.SelectedEventId)
                : null;
            // The gacha widget reads its events for the active preset. Other keys use the widget's
            // general GachaEvents list.
            var gachaFunctions = widget.Key.Equals("gacha", StringComparison.OrdinalIgnoreCase)
                ? widget.GachaEventsForPreset(activePreset.Id)
                : widget.GachaEvents;
            return new
            {
                widget.Key,
                widget.Title,
                widget.Goal,
                Limit = OverlayWidgetStyles.ClampEntryLimit(widget.Key, widget.Limit),
                widget.DurationSeconds,
                widget.WaitSeconds,
                widget.WinCount,
                widget.SelectedEventId,
                SelectedFunctionImage = selectedGoalItem is null
                    ? string.Empty
                    : string.IsNullOrWhiteSpace(selectedGoalItem.Function.ImagePath)
                        ? "/assets/system/dirt-block.png"
                        : BuildOverlayImageSource(selectedGoalItem.Function.ImagePath),
                GachaFunctions = gachaFunctions.Select(item => item.EventId).ToArray(),
                GachaRarities = gachaFunctions.Select(item =>
                    new
                    {
                        item.EventId,
                        Rarity = GachaRarity.Normalize(item.Rarity),
                    }).ToArray(),
                GachaFallbacks = activePreset.Events
                    .Take(limits.MaxEventsPerPreset)
                    .Where(item => widget.Key == "gacha" && item.Enabled &&
                                   item.Function.HideInOverlay)
                    .Select(item => new
                    {
                        item.Id,
                        item.Function.Name,
                        Image = string.IsNullOrWhiteSpace(item.Function.ImagePath)
                            ? "/assets/system/dirt-block.png"
                            : BuildOverlayImageSource(item.Function.ImagePath),
                    }).ToArray(),
                Style = OverlayWidgetStyles.Normalize(widget.Key, presentedWidget.Style),
                presentedWidget.FontFamily,
                presentedWidget.TextColor,
                presentedWidget.BackgroundColor,
                presentedWidget.AccentColor,
                Image = string.IsNullOrWhiteSpace(presentedWidget.ImagePath)
                    ? "/assets/system/win-crown.png"
                    : BuildOverlayImageSource(presentedWidget.ImagePath),
                presentedWidget.ShowWinCount,
                presentedWidget.ShowLiveDuration,
                presentedWidget.ShowTotalFollows,
                presentedWidget.ShowTotalCoins,
                presentedWidget.ShowTotalLikes,
                presentedWidget.ShowViewerCount,
                presentedWidget.ShowCountdown,
                presentedWidget.ShowFunctionName,
                SoundEnabled = limits.CanCustomizeOverlay &&
                    OverlayWidgetStyles.SupportsSound(widget.Key) &&
                    widget.SoundEnabled &&
                    asset is not null,
                Sound = asset?.Name ?? string.Empty,
                ResolvedSoundPath = string.Empty,
                SoundVolume = (int)Math.Round(widget.SoundVolume *
                    State.Settings.EffectsVolume / 100d),
            };
        }).ToArray();
        // The presentation snapshot is used for the local server and the preview. Other builds
        // take Snapshot(true).
        var hub = presentation ? OverlayHub.PresentationSnapshot() : OverlayHub.Snapshot(true);
        var topDonators = hub.TopDonators;
        var topLikes = hub.TopLikes;
        // Missing gift images and avatars fall back to the default system images.
        object BuildGiftSnapshot(OverlayGiftSnapshot gift)
            => new
            {
                gift.Username,
                gift.GiftName,
                gift.Coins,
                gift.Count,
                Image = string.IsNullOrWhiteSpace(gift.ImagePath)
                    ? "/assets/system/default-gift.png"
                    : BuildOverlayImageSource(gift.ImagePath),
                Avatar = string.IsNullOrWhiteSpace(gift.AvatarPath)
                    ? "/assets/system/default-user-avatar.png"
                    : BuildOverlayImageSource(gift.AvatarPath),
            };
        return JsonSerializer.Serialize(new
        {
            SystemIcons = new
            {
                Avatar = "/assets/system/default-user-avatar.png",
                DefaultGiftImage = "/assets/system/default-gift.png",
                DefaultSpotlightTarget = SpotlightDefaultImage.Value,
                LikeHeader = "/assets/system/likeicon.png",
                CommerceValue = "/assets/system/coin.png",
                TopDonator = "/assets/system/cup.png",
                WinCrown = "/assets/system/win-crown.png",
                Countdown = "/assets/system/countdown.png",
                Duration = "/assets/system/liveduration.png",
                FollowIcon = "/assets/system/followicon.png",
                AllLikesIcon = "/assets/system/alllikeicon.png",
                ViewerIcon = "/assets/system/viewjoinicon.png",
                BrandLogo = OverlayBrandingPolicy.ShowAlertLogo(limits) || OverlayBrandingPolicy.ShowPeriodicLogo(limits)
                    ? "/assets/system/welvinex-brand.png" : string.Empty,
            },
            Branding = OverlayBrandingPolicy.Payload(limits),
            ActivePresetId = activePreset.Id,
            Presets = presetJson,
            Widgets = widgetsJson,
            Live = new
            {
                hub.IsLive,
                hub.LiveStartedAtUtc,
                hub.TotalLikes,
                hub.TotalFollows,
                hub.ViewerCount,
                hub.TotalCoins,
                hub.LikeProgress,
                hub.FollowProgress,
                hub.LikeGoalHits,
                hub.FollowGoalHits,
                hub.GiftRevision,
                hub.TopGiftRevision,
                hub.TopStreakRevision,
                hub.GachaRevision,
                TopGift = BuildGiftSnapshot(hub.TopGift),
                TopStreak = BuildGiftSnapshot(hub.TopStreak),
                TopDonators = topDonators.Select(item =>
                    new { item.Username, item.Value, Avatar = string.IsNullOrWhiteSpace(item.AvatarPath)
                        ? "/assets/system/default-user-avatar.png" : BuildOverlayImageSource(item.AvatarPath) }),
                TopLikes = topLikes.Select(item =>
                    new { item.Username, item.Value, Avatar = string.IsNullOrWhiteSpace(item.AvatarPath)
                        ? "/assets/system/default-user-avatar.png" : BuildOverlayImageSource(item.AvatarPath) }),
                GachaEventId = hub.GachaEventId,
                GachaSpinId = hub.GachaSpinId,
                GachaStartedAtUtc = hub.GachaStartedAtUtc,
                GachaDurationMs = hub.GachaDurationMs,
                IsGachaRunning = hub.IsGachaRunning,
                GachaQueueLength = hub.GachaQueueLength,
                GachaChoices = hub.GachaChoices.Select(item =>
                    new
                    {
                        item.Id,
                        item.Function,
                        Image = string.IsNullOrWhiteSpace(item.ImagePath)
                            ? "/assets/system/dirt-block.png"
                            : BuildOverlayImageSource(item.ImagePath),
                        item.Rarity,
                    }),
                hub.Revision,
            },
            ChatCommands = limits.CanUseChatCommentOverlay
                ? activePreset.Events
                .Take(limits.MaxEventsPerPreset)
                .Where(item => item.Enabled &&
                    NormalizeTriggerType(item.Trigger.Type) == "chat" &&
                    !string.IsNullOrWhiteSpace(item.Trigger.Value))
                .Select(item => new
                {
                    item.Id,
                    item.Trigger.Value,
                    item.Function.Name,
                    Image = string.IsNullOrWhiteSpace(item.Function.ImagePath)
                        ? "/assets/system/dirt-block.png"
                        : BuildOverlayImageSource(item.Function.ImagePath),
                })
                .ToArray()
                : Array.Empty<object>(),
            EventAlerts = (presentation ? presentedPresets : Array.Empty<PresetState>())
                .SelectMany(preset => preset.Events.Take(limits.MaxEventsPerPreset))
                .Where(item => item.Enabled &&
                    EventAlertPolicy.Effective(item.Alert, limits, item.Trigger.Type).Enabled)
                .Select(item => new
                {
                    item.Id,
                    MediaKind = item.Alert.UseGiftImage ? "GiftImage" : item.Alert.MediaKind,
                    Media = BuildOverlayImageSource(item.Alert.UseGiftImage
                        ? item.Trigger.GiftImageUrl
                        : item.Alert.MediaPath),
                    item.Alert.ShowUsername,
                    item.Alert.ShowEventName,
                    ShowBrand = OverlayBrandingPolicy.ShowAlertLogo(limits),
                    item.Alert.Animation,
                })
                .ToArray(),
            Alerts = (presentation ? Overlay.RecentEvents : Overlay.RecentEvents.Where(item => item.ShowInTriggerOverlay))
                .Select(item => presentation
                    ? EventAlertPolicy.Effective(item, limits)
                    : item with
                {
                    AlertEnabled = false,
                    AlertMedia = "",
                    AlertMediaKind = "",
                    AlertVolume = 100,
                    AlertShowUsername = false,
                    AlertShowEventName = false,
                    AlertShowBrand = false,
                    AlertPriority = 0,
                    AlertEventOrder = null,
                    AlertDurationMs = 1000,
                    AlertUseMediaDuration = false,
                    AlertAnimation = "None",
                })
                .ToArray(),
        }, new JsonSerializerOptions());
    }

    public LocalAlertSocket LocalAlerts { get; }

    /// <summary>
    /// Recomputed from Account.Current on every read, so it never lags behind an account change.
    /// </summary>
    public PlanLimits CurrentPlan => PlanPolicy.For(Account.Current);

    /// <summary>
    /// Returns only whether PlanStatePolicy.Normalize changed State. A switch of the active preset
    /// made just before does not count in the result.
    /// </summary>
    public bool EnforceCurrentPlanSettings()
    {
        EnsureActivePresetWithinPlan(CurrentPlan);
        var changed = PlanStatePolicy.Normalize(State, CurrentPlan);
        if (changed)
        {
            OverlayPreviewChanged?.Invoke(this, EventArgs.Empty);
        }
        return changed;
    }

    /// <summary>
    /// Prevents the selected preset from becoming inaccessible when saved
    /// presets exceed the current plan limit. All saved presets remain intact.
    /// </summary>
    public void EnsureActivePresetWithinPlan()
        => EnsureActivePresetWithinPlan(CurrentPlan);

    /// <summary>
    /// If the active preset is not among the first MaxPresets presets, ignoring case, the first
    /// allowed preset becomes active. Example: MaxPresets 2, presets [A, B, C] and active C makes A
    /// active, and C stays saved. An empty list is left as it is.
    /// </summary>
    private void EnsureActivePresetWithinPlan(PlanLimits limits)
    {
        if (State.Presets.Count == 0)
        {
            return;
        }
        var allowedPresets = State.Presets.Take(limits.MaxPresets).ToArray();
        if (allowedPresets.All(preset =>
            !preset.Id.Equals(State.ActivePresetId, StringComparison.OrdinalIgnoreCase)))
        {
            State.ActivePresetId = allowedPresets[0].Id;
        }
    }

    /// <summary>
    /// Runs at the start of InitializeAsync so stored widgets have valid styles and entry limits
    /// before any overlay reads them, and sound is switched off for keys that do not support it.
    /// </summary>
    private void NormalizeRemovedOverlayStyles()
    {
        foreach (var widget in State.OverlayWidgets)
        {
            widget.Style = OverlayWidgetStyles.Normalize(widget.Key, widget.Style);
            widget.Limit = OverlayWidgetStyles.ClampEntryLimit(widget.Key, widget.Limit);
            if (!OverlayWidgetStyles.SupportsSound(widget.Key))
                widget.SoundEnabled = false;
        }
    }

    private string BuildOverlayImageSource(string path) => Overlay.GetMediaUrl(path);

    /// <summary>
    /// Matches on the normalized trigger type. Example: "Likes By Person" becomes likesbyperson and
    /// maps to likeicon.png. Unmatched types, gifts included, get gifticon.png.
    /// </summary>
    private static string OverlaySystemIcon(string triggerType) =>
        "/assets/system/" + NormalizeTriggerType(triggerType) switch
        {
            "chat" => "chaticon.png",
            "likesbyperson" => "likeicon.png",
            "alllikes" => "alllikeicon.png",
            "follow" => "followicon.png",
            "share" => "shareicon.png",
            "superfan" => "supperfanicon.png",
            "viewerjoin" => "viewjoinicon.png",
            "custom" => "alllikeicon.png",
            _ => "gifticon.png"
        };

    /// <summary>
    /// Reads the bundled PNG once and returns it as a base64 data URI. If the file is absent, the
    /// default gift path is returned instead. Lazy's default mode runs the factory only once even
    /// when threads race.
    /// </summary>
    private static readonly Lazy<string> SpotlightDefaultImage = new(() =>
    {
        var path = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "SystemIcons",
            "tiktok-overlay-default.png");
        return File.Exists(path)
            ? "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(path))
            : "/assets/system/default-gift.png";
    });

    /// <summary>
    /// Keeps only letters and digits and lowercases them with the invariant culture. Example:
    /// "Likes-By Person" becomes likesbyperson. Null becomes an empty string.
    /// </summary>
    private static string NormalizeTriggerType(string? value) =>
        new((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());

    /// <summary>
    /// Statistics request a statistics-only cloud sync and do not raise the preview event.
    /// Presentation statistics raise it separately through the next handler.
    /// </summary>
    private void OnStatisticsChanged(object? sender, EventArgs e)
    {
        RequestLocalOverlayState();
        if (_useInjectedCloudOverlay)
        {
            CloudOverlay.RequestSync(OverlaySyncKind.Statistics);
        }
    }

    private void OnStatisticsPresentationChanged(object? sender, EventArgs e)
    {
        OverlayPreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnActivityChanged(object? sender, EventArgs e)
    {
        RequestLocalOverlayState();
        if (_useInjectedCloudOverlay)
        {
            CloudOverlay.RequestSync(OverlaySyncKind.Activity);
        }
        OverlayPreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The preview flag latches as soon as the hub reports a live start time.
    /// </summary>
    private void OnOverlayChanged(object? sender, EventArgs e)
    {
        if (OverlayHub.Snapshot(false).LiveStartedAtUtc is not null)
            _previewLiveSessionStarted = true;
        RequestLocalOverlayState();
        if (_useInjectedCloudOverlay)
        {
            CloudOverlay.RequestSync();
        }
        OverlayPreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shutdown order matters. Background work is cancelled and its tasks are awaited before the
    /// final save, so the save sees the settled account and plan state. During that save,
    /// RequestLocalOverlayState returns early because the token is already cancelled. Handlers are
    /// removed before their sources are disposed, and the gates are disposed last, after every
    /// caller is gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        SidebarBackground.Dispose();
        _backgroundShutdown.Cancel();
        await Analytics.DisposeAsync();
        ManualPlayback.Dispose();
        // Failures of the background account and plugin tasks are ignored here. They must not stop
        // disposal.
        try { await _accountInitialization; } catch { }
        try { await _officialPluginPlanCheck; } catch { }
        // Persist the user profile before background subsystems observe process
        // exit. A failed autosave must not trap the disposable.
        try { await SaveAsync(); } catch { }
        _likeDiagnostics.Dispose();
        await MinecraftChat.DisposeAsync();
        await LivePipeline.DisposeAsync();
        OverlayWidgetAudio.Dispose();
        OverlayHub.Changed -= OnOverlayChanged;
        OverlayHub.StatisticsChanged -= OnStatisticsChanged;
        OverlayHub.StatisticsPresentationChanged -=
            OnStatisticsPresentationChanged;
        OverlayHub.ActivityChanged -= OnActivityChanged;
        await OverlayHub.DisposeAsync();
        ServerConsole.Dispose();
        await Minecraft.DisposeAsync();
        Account.AccountChanged -= OnAccountChanged;
        await Account.DisposeAsync();
        await EventExecutor.DisposeAsync();
        TikTok.StatusChanged -= TikTokConnectionFeedback.ObserveStatus;
        TikTokConnectionFeedback.Dispose();
        await TikTok.DisposeAsync();
        await CloudOverlay.DisposeAsync();
        await LocalAlerts.DisposeAsync();
        await Overlay.DisposeAsync();
        await Speech.DisposeAsync();
        await Audio.DisposeAsync();
        _backgroundShutdown.Dispose();
        _giftRegionGate.Dispose();
        _officialPluginPlanGate.Dispose();
        _saveGate.Dispose();
    }
}
