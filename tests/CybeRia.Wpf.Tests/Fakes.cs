/*
 * Test doubles for the WPF tests. FakeAccount records every analytics batch and answers it with a
 * function the test can replace. Apart from Current, its no-op events and DisposeAsync, every
 * other account member throws NotSupportedException. LiveRoom is an ITikTokLiveService that always
 * reports connected and lets a test raise events and statuses on its subscribers directly.
 */
using CybeRia.Core;

namespace CybeRia.Wpf.Tests;

/// <summary>An account server that only answers analytics batches; everything else is unused here.</summary>
internal sealed class FakeAccount : IAccountService
{
    /// <summary>
    /// By default every batch gets a null acknowledgement.
    /// </summary>
    public Func<AnalyticsBatch, AnalyticsAck?> Answer { get; set; } = _ => null;
    /// <summary>
    /// Batches are kept in call order in a plain List.
    /// </summary>
    public List<AnalyticsBatch> Batches { get; } = [];
    public AccountState Current { get; } = new();
    /// <summary>
    /// Empty accessors: subscribing does nothing, and these events are never raised.
    /// </summary>
    public event EventHandler? AccountChanged { add { } remove { } }
    public event EventHandler? AuthenticationRequired { add { } remove { } }

    /// <summary>
    /// The batch is recorded before Answer runs, so it is kept even if Answer throws. Such an
    /// exception escapes the call directly instead of through the returned task.
    /// </summary>
    public Task<AnalyticsAck?> CollectAnalyticsAsync(AnalyticsBatch batch, CancellationToken cancellationToken = default)
    {
        Batches.Add(batch);
        return Task.FromResult(Answer(batch));
    }

    /// <summary>
    /// Each member that throws makes any unexpected use by the code under test fail at once.
    /// </summary>
    public Task<AccountState> LoadAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<AccountState> SignInWithGoogleAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<AccountState> RefreshAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task SaveTikTokIdAsync(string tiktokId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<PlanCheckoutResult?> StartPlanPurchaseAsync(string plan, string billingCycle, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<BillingSummary> LoadBillingSummaryAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<BillingOperation?> CheckBillingOperationAsync(string operationId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<BillingOperation?> CancelBillingOperationAsync(string operationId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<BillingPortalResult> OpenBillingPortalAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<BillingRefundRequest?> RequestBillingRefundAsync(string invoiceKey, string reason, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<OfficialPluginCatalogItem>> LoadPluginCatalogAsync(CancellationToken cancellationToken = default, bool forceRefresh = false) => throw new NotSupportedException();
    public Task<IReadOnlyList<NewsCatalogItem>> LoadNewsAsync(CancellationToken cancellationToken = default, bool forceRefresh = false) => throw new NotSupportedException();
    public Task DownloadPluginAsync(string pluginId, string destinationPath, string expectedSha256, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task DownloadPluginPresetAsync(string pluginId, string destinationPath, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task RefreshPluginEntitlementAsync(string? serverDirectory = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task ClearPluginEntitlementAsync(string pluginId, string? serverDirectory = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task ClearPluginEntitlementsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public void StartSessionMonitor() => throw new NotSupportedException();
    public Task SignOutAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    /// <summary>
    /// Completes at once, so the fake works with await using.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>A TikTok LIVE room the test raises events and statuses in.</summary>
internal sealed class LiveRoom : ITikTokLiveService
{
    /// <summary>
    /// Always true, whatever ConnectAsync or DisconnectAsync were called.
    /// </summary>
    public bool IsConnected => true;
    public event EventHandler<ServiceStatus>? StatusChanged;
    public event EventHandler<TikTokEvent>? EventReceived;
    public event EventHandler<TikTokProfile>? ProfileReceived { add { } remove { } }
    /// <summary>
    /// Handlers run synchronously on the caller's thread; with no subscribers nothing happens.
    /// </summary>
    public void Raise(TikTokEvent liveEvent) => EventReceived?.Invoke(this, liveEvent);
    public void RaiseStatus(ServiceStatus status) => StatusChanged?.Invoke(this, status);
    public Task ConnectAsync(string tikTokId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// Every profile check answers with no profile.
    /// </summary>
    public Task<TikTokProfile?> ValidateProfileAsync(string tikTokId, CancellationToken cancellationToken = default) => Task.FromResult<TikTokProfile?>(null);
    public Task DisconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
