// Stand-in for the account, sign-in, billing, news and plugin-catalogue server, which cannot be had
// here. Sign-in signs in a local user (this machine's user name) without a browser; the session is
// kept in <state folder>/account-session.json, so LoadAsync restores it and SignOutAsync clears it.
// The plan is always FREE and unpaid: purchases, checkout checks and refunds never complete. News,
// the plugin catalogue, plugin jars and plugin presets are read from the folder named by
// CYBERIA_ACCOUNT_DATA (default: "AccountData" beside the program):
//   news.json            a JSON array of NewsCatalogItem
//   plugins.json         a JSON array of OfficialPluginCatalogItem
//   plugins/<id>.jar     the jar DownloadPluginAsync copies, checked against the SHA-256 it is given
//   presets/<id>.preset  the preset package DownloadPluginPresetAsync copies
using System.Security.Cryptography;
using System.Text.Json;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

public sealed class AccountService : IAccountService
{
    public const string DataFolderVariable = "CYBERIA_ACCOUNT_DATA";
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public AccountState Current { get; private set; } = new();
    public event EventHandler? AccountChanged;
    // The local session never expires, so sign-in is never asked for again.
    public event EventHandler? AuthenticationRequired { add { } remove { } }

    readonly string _sessionPath;
    readonly string _dataDirectory;

    sealed class Session
    {
        public string Id { get; set; } = "";
        public string Email { get; set; } = "";
        public string Name { get; set; } = "";
        public string TikTokId { get; set; } = "";
    }

    public AccountService(string stateDirectory, string applicationDirectory, Func<string> serverDirectoryProvider,
        H2SecurityFiles securityFiles, Func<bool> canRefreshPluginEntitlement)
    {
        _sessionPath = Path.Combine(stateDirectory, "account-session.json");
        var data = Environment.GetEnvironmentVariable(DataFolderVariable);
        _dataDirectory = string.IsNullOrWhiteSpace(data) ? Path.Combine(applicationDirectory, "AccountData") : data;
    }

    public Task<AccountState> LoadAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Apply(ReadSession()));

    public Task<AccountState> RefreshAsync(CancellationToken cancellationToken = default) => LoadAsync(cancellationToken);

    public async Task<AccountState> SignInWithGoogleAsync(CancellationToken cancellationToken = default)
    {
        var session = ReadSession() ?? new Session
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = Environment.UserName,
            Email = Environment.UserName + "@localhost"
        };
        await WriteSessionAsync(session, cancellationToken);
        return Apply(session);
    }

    public async Task SaveTikTokIdAsync(string tiktokId, CancellationToken cancellationToken = default)
    {
        var session = ReadSession() ?? throw new InvalidOperationException("Sign in before saving a TikTok id.");
        session.TikTokId = tiktokId.Trim();
        await WriteSessionAsync(session, cancellationToken);
    }

    public Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        File.Delete(_sessionPath);
        Apply(null);
        return Task.CompletedTask;
    }

    // The plan comes only from here: every restore or sign-in answers FREE, unpaid.
    AccountState Apply(Session? session)
    {
        Current = session is null ? new AccountState() : new AccountState
        {
            IsAuthenticated = true,
            Id = session.Id,
            Email = session.Email,
            Name = session.Name,
            Plan = "FREE",
            CanUsePresets = true,
            CanUseOverlays = true
        };
        AccountChanged?.Invoke(this, EventArgs.Empty);
        return Current;
    }

    Session? ReadSession() =>
        File.Exists(_sessionPath) ? JsonSerializer.Deserialize<Session>(File.ReadAllText(_sessionPath), Json) : null;

    async Task WriteSessionAsync(Session session, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
        await File.WriteAllTextAsync(_sessionPath, JsonSerializer.Serialize(session, Json), cancellationToken);
    }

    // No billing server: nothing is bought, checked out or refunded.
    public Task<PlanCheckoutResult?> StartPlanPurchaseAsync(string plan, string billingCycle, CancellationToken cancellationToken = default) =>
        Task.FromResult<PlanCheckoutResult?>(null);
    public Task<BillingSummary> LoadBillingSummaryAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new BillingSummary { Supported = false });
    public Task<BillingOperation?> CheckBillingOperationAsync(string operationId, CancellationToken cancellationToken = default) =>
        Task.FromResult<BillingOperation?>(null);
    public Task<BillingOperation?> CancelBillingOperationAsync(string operationId, CancellationToken cancellationToken = default) =>
        Task.FromResult<BillingOperation?>(null);
    public Task<BillingPortalResult> OpenBillingPortalAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new BillingPortalResult());
    public Task<BillingRefundRequest?> RequestBillingRefundAsync(string invoiceKey, string reason, CancellationToken cancellationToken = default) =>
        Task.FromResult<BillingRefundRequest?>(null);

    public async Task<IReadOnlyList<OfficialPluginCatalogItem>> LoadPluginCatalogAsync(CancellationToken cancellationToken = default, bool forceRefresh = false)
    {
        var catalog = await ReadListAsync<OfficialPluginCatalogItem>("plugins.json", cancellationToken);
        var rank = PlanPolicy.For(Current).Rank;
        foreach (var item in catalog)
            item.IsLocked = PlanPolicy.ForCode(item.RequiredPlan).Rank > rank;
        return catalog;
    }

    public async Task<IReadOnlyList<NewsCatalogItem>> LoadNewsAsync(CancellationToken cancellationToken = default, bool forceRefresh = false) =>
        await ReadListAsync<NewsCatalogItem>("news.json", cancellationToken);

    async Task<List<T>> ReadListAsync<T>(string fileName, CancellationToken cancellationToken)
    {
        var path = Path.Combine(_dataDirectory, fileName);
        if (!File.Exists(path)) return [];
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<T>>(stream, Json, cancellationToken) ?? [];
    }

    public async Task DownloadPluginAsync(string pluginId, string destinationPath, string expectedSha256, CancellationToken cancellationToken = default)
    {
        await RefuseLockedAsync(pluginId, cancellationToken);
        var bytes = await File.ReadAllBytesAsync(Path.Combine(_dataDirectory, "plugins", pluginId + ".jar"), cancellationToken);
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The download of plugin {pluginId} does not match its SHA-256.");
        await File.WriteAllBytesAsync(destinationPath, bytes, cancellationToken);
    }

    public async Task DownloadPluginPresetAsync(string pluginId, string destinationPath, CancellationToken cancellationToken = default)
    {
        await RefuseLockedAsync(pluginId, cancellationToken);
        await using var source = File.OpenRead(Path.Combine(_dataDirectory, "presets", pluginId + ".preset"));
        await using var target = File.Create(destinationPath);
        await source.CopyToAsync(target, cancellationToken);
    }

    // A plugin above the account's plan gives neither its jar nor its preset.
    async Task RefuseLockedAsync(string pluginId, CancellationToken cancellationToken)
    {
        var item = (await LoadPluginCatalogAsync(cancellationToken)).FirstOrDefault(entry => entry.Id == pluginId);
        if (item?.IsLocked == true)
            throw new InvalidOperationException($"{item.Name} needs the {item.RequiredPlan} plan.");
    }

    // No catalogue plugin here carries security files, so there are no entitlements to write or clear.
    public Task RefreshPluginEntitlementAsync(string? serverDirectory = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task ClearPluginEntitlementAsync(string pluginId, string? serverDirectory = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task ClearPluginEntitlementsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void StartSessionMonitor() { }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
