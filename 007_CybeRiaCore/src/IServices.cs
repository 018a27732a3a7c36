/*
 * Declares the service contracts the app uses for TikTok live events, a Minecraft server, local
 * and cloud overlays, the gift catalog, speech, audio playback and the user account with billing
 * and plugins. Many members have default bodies, so an implementation only has to supply the core
 * methods. Richer overloads fall back to simpler ones, and optional features either return an
 * empty result or throw NotSupportedException. Callers of those optional members must be ready for
 * a no-op result or that exception.
 */
namespace CybeRia.Core;

public interface ITikTokLiveService : IAsyncDisposable
{
    bool IsConnected { get; }
    event EventHandler<ServiceStatus>? StatusChanged;
    event EventHandler<TikTokEvent>? EventReceived;
    event EventHandler<TikTokProfile>? ProfileReceived;
    Task ConnectAsync(string tikTokId, CancellationToken cancellationToken = default);
    Task<TikTokProfile?> ValidateProfileAsync(string tikTokId, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// By default a reconnect is just a fresh ConnectAsync with the same ID and token.
    /// </summary>
    Task ReconnectAsync(string tikTokId, CancellationToken cancellationToken = default) => ConnectAsync(tikTokId, cancellationToken);
}

public interface IMinecraftServerService : IAsyncDisposable
{
    bool IsInstalled { get; }
    bool IsRunning { get; }
    event EventHandler<ServiceStatus>? StatusChanged;
    event EventHandler<string>? OutputReceived;
    Task InstallAsync(string directory, string minecraftVersion, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    Task RefreshStatusAsync(CancellationToken cancellationToken = default);
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    Task SendCommandAsync(string command, CancellationToken cancellationToken = default);
    /// <summary>
    /// Without an override no Java path is prepared and an empty string is returned; the overload
    /// that takes a configured path ignores that path and delegates here.
    /// </summary>
    Task<string> PrepareJavaAsync(string minecraftVersion, CancellationToken cancellationToken = default) => Task.FromResult(string.Empty);
    Task<string> PrepareJavaAsync(string minecraftVersion, string? configuredJavaPath, CancellationToken cancellationToken = default) =>
        PrepareJavaAsync(minecraftVersion, cancellationToken);
    /// <summary>
    /// Reset and reading game rules throw NotSupportedException unless implemented, whereas setting
    /// a rule falls back to a console command.
    /// </summary>
    Task ResetAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default) => throw new NotSupportedException("Server reset is unavailable.");
    Task<bool> ReadGameRuleAsync(string rule, CancellationToken cancellationToken = default) => throw new NotSupportedException("Game rules are unavailable.");
    /// <summary>
    /// bool.ToString gives True or False, so it is lowercased; e.g. rule keepInventory with true
    /// sends "gamerule keepInventory true".
    /// </summary>
    Task SetGameRuleAsync(string rule, bool enabled, CancellationToken cancellationToken = default) => SendCommandAsync($"gamerule {rule} {enabled.ToString().ToLowerInvariant()}", cancellationToken);
}

public interface IOverlayServerService : IAsyncDisposable
{
    bool IsRunning { get; }
    Uri? OverlayUri { get; }
    IReadOnlyList<OverlayPublishedEvent> RecentEvents { get; }
    Task<Uri> StartAsync(Func<string> stateProvider, CancellationToken cancellationToken = default);
    Task StopAsync();
    string GetMediaUrl(string path);
    void Publish(TikTokEvent liveEvent, PresetEventState? matchedEvent);
    /// <summary>
    /// The default ignores eventOrder and publishes exactly as the two-argument overload does.
    /// </summary>
    void Publish(TikTokEvent liveEvent, PresetEventState? matchedEvent, int? eventOrder) => Publish(liveEvent, matchedEvent);
}

public interface ICloudOverlayService : IAsyncDisposable
{
    string OverlayId { get; }
    Uri PublicBaseUri { get; }
    Uri GetWidgetUri(string widget, bool preview = false);
    Task StartAsync(Func<string> stateProvider, Uri localOverlayUri, CancellationToken cancellationToken = default);
    void RequestSync();
    /// <summary>
    /// Both the account-change notice and the kind-specific sync fall back to a plain RequestSync.
    /// </summary>
    void AccountChanged() => RequestSync();
    void RequestSync(OverlaySyncKind kind) => RequestSync();
    Task PrepareMediaAsync(string localUrl, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
}

public interface IGiftCatalogService
{
    Task<IReadOnlyList<GiftCatalogItem>> LoadAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GiftCountryInfo>> LoadCountriesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GiftCatalogItem>> LoadAsync(string countryCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default is a cache miss with an empty list, so callers must use LoadAsync for that
    /// country.
    /// </summary>
    bool TryGetCached(string countryCode, out IReadOnlyList<GiftCatalogItem> gifts)
    {
        gifts = [];
        return false;
    }
}

public interface IWindowsSpeechService : IAsyncDisposable
{
    IReadOnlyList<SpeechVoiceInfo> Voices { get; }
    void RefreshVoices();
    Task SpeakAsync(string text, string voice, int rate, int volume, CancellationToken cancellationToken = default, int pitch = 0);
    /// <summary>
    /// By default the chat settings are ignored and the text is spoken as given.
    /// </summary>
    Task SpeakChatAsync(string text, string voice, int rate, int volume, ChatSpeechSettings settings, CancellationToken cancellationToken = default, int pitch = 0)
        => SpeakAsync(text, voice, rate, volume, cancellationToken, pitch);
    void Cancel();
}

public interface IAudioPlaybackService : IAsyncDisposable
{
    Task PlayAsync(string path, int volume, CancellationToken cancellationToken = default);
    /// <summary>
    /// Without an override, playing to completion is the same call as PlayAsync, so it waits only
    /// as long as PlayAsync does.
    /// </summary>
    Task PlayToCompletionAsync(string path, int volume, CancellationToken cancellationToken = default) => PlayAsync(path, volume, cancellationToken);
    /// <summary>
    /// Reads the volume function once, before playback starts, and passes that single value on;
    /// later changes take effect only in an override.
    /// </summary>
    Task PlayWithVolumeAsync(string path, Func<int> volume, CancellationToken cancellationToken = default) => PlayToCompletionAsync(path, volume(), cancellationToken);
    void StopAll();
}

public interface IAccountService : IAsyncDisposable
{
    AccountState Current { get; }
    event EventHandler? AccountChanged;
    event EventHandler? AuthenticationRequired;
    Task<AccountState> LoadAsync(CancellationToken cancellationToken = default);
    Task<AccountState> SignInWithGoogleAsync(CancellationToken cancellationToken = default);
    Task<AccountState> RefreshAsync(CancellationToken cancellationToken = default);
    Task SaveTikTokIdAsync(string tiktokId, CancellationToken cancellationToken = default);
    Task<PlanCheckoutResult?> StartPlanPurchaseAsync(string plan, string billingCycle, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unless overridden, confirming or cancelling a purchase throws NotSupportedException.
    /// </summary>
    Task<PlanCheckoutResult> ConfirmPlanPurchaseAsync(string operationId, string confirmationToken, bool cancel, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Upgrade confirmation is unavailable.");
    Task<BillingSummary> LoadBillingSummaryAsync(CancellationToken cancellationToken = default);
    Task<BillingOperation?> CheckBillingOperationAsync(string operationId, CancellationToken cancellationToken = default);
    Task<BillingOperation?> CancelBillingOperationAsync(string operationId, CancellationToken cancellationToken = default);
    Task<BillingPortalResult> OpenBillingPortalAsync(CancellationToken cancellationToken = default);
    Task<BillingRefundRequest?> RequestBillingRefundAsync(string invoiceKey, string reason, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OfficialPluginCatalogItem>> LoadPluginCatalogAsync(CancellationToken cancellationToken = default, bool forceRefresh = false);
    Task<IReadOnlyList<NewsCatalogItem>> LoadNewsAsync(CancellationToken cancellationToken = default, bool forceRefresh = false);
    Task DownloadPluginAsync(string pluginId, string destinationPath, string expectedSha256, CancellationToken cancellationToken = default);
    Task DownloadPluginPresetAsync(string pluginId, string destinationPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Without an override no analytics are sent and the acknowledgement is null, so callers must
    /// handle a null result.
    /// </summary>
    Task<AnalyticsAck?> CollectAnalyticsAsync(AnalyticsBatch batch, CancellationToken cancellationToken = default) =>
        Task.FromResult<AnalyticsAck?>(null);
    /// <summary>
    /// Throws NotSupportedException unless implemented, so cloud overlay publishing needs an
    /// override.
    /// </summary>
    Task<OverlayPublishGrant?> RequestOverlayPublishGrantAsync(string overlayId, string publisherHash, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Cloud overlay authorization is unavailable.");
    Task RefreshPluginEntitlementAsync(string? serverDirectory = null, CancellationToken cancellationToken = default);
    Task ClearPluginEntitlementAsync(string pluginId, string? serverDirectory = null, CancellationToken cancellationToken = default);
    Task ClearPluginEntitlementsAsync(CancellationToken cancellationToken = default);
    void StartSessionMonitor();
    Task SignOutAsync(CancellationToken cancellationToken = default);
}
