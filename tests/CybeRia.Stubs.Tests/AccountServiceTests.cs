using System.Security.Cryptography;
using System.Text.Json;
using CybeRia.Core;
using CybeRia.Infrastructure;

namespace CybeRia.Stubs.Tests;

public class AccountServiceTests
{
    // Built as AppRuntime builds it.
    static AccountService Create(string stateDirectory) =>
        new(stateDirectory, AppContext.BaseDirectory, serverDirectoryProvider: () => "", securityFiles: new H2SecurityFiles(),
            canRefreshPluginEntitlement: () => true);

    [Fact]
    public async Task SignInIsRestoredAfterRestartAndClearedBySignOut()
    {
        var state = StubFolders.NewStateDirectory();
        var first = Create(state);
        var changes = 0;
        first.AccountChanged += (_, _) => changes++;
        Assert.False((await first.LoadAsync()).IsAuthenticated);
        var signedIn = await first.SignInWithGoogleAsync();
        Assert.True(signedIn.IsAuthenticated);
        Assert.Equal(2, changes);

        var restarted = Create(state);
        var restored = await restarted.LoadAsync();
        Assert.True(restored.IsAuthenticated);
        Assert.Equal(signedIn.Id, restored.Id);

        await restarted.SignOutAsync();
        Assert.False(restarted.Current.IsAuthenticated);
        Assert.False((await Create(state).LoadAsync()).IsAuthenticated);
    }

    [Fact]
    public async Task PlanStaysFreeAndPurchasesNeverComplete()
    {
        var state = StubFolders.NewStateDirectory();
        var account = Create(state);
        await account.SignInWithGoogleAsync();
        // A plan written into the kept session is not taken on restore.
        var session = Path.Combine(state, "account-session.json");
        var stored = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(session))!;
        stored["Plan"] = "PREMIUM";
        File.WriteAllText(session, JsonSerializer.Serialize(stored));

        var restored = await Create(state).LoadAsync();
        Assert.True(PlanPolicy.For(restored).IsFree);
        Assert.Null(await account.StartPlanPurchaseAsync("PREMIUM", "MONTHLY"));
        Assert.Null(await account.CheckBillingOperationAsync("any"));
        Assert.Null(await account.RequestBillingRefundAsync("invoice", "reason"));
        Assert.True(PlanPolicy.For(account.Current).IsFree);
    }

    [Fact]
    public async Task NewsAndPluginCatalogueComeFromTheDataFolder()
    {
        var jar = "plugin bytes"u8.ToArray();
        var sha = Convert.ToHexString(SHA256.HashData(jar));
        Directory.CreateDirectory(Path.Combine(StubFolders.AccountData, "plugins"));
        File.WriteAllBytes(Path.Combine(StubFolders.AccountData, "plugins", "arena.jar"), jar);
        File.WriteAllText(Path.Combine(StubFolders.AccountData, "news.json"),
            """[{"Id":"n1","Title":"Hello","PublishAt":"2026-01-02T00:00:00Z"}]""");
        File.WriteAllText(Path.Combine(StubFolders.AccountData, "plugins.json"), $$"""
            [{"Id":"arena","Name":"Arena","FileName":"arena.jar","RequiredPlan":"FREE","JarSha256":"{{sha}}"},
             {"Id":"boss","Name":"Boss","FileName":"boss.jar","RequiredPlan":"PREMIUM"}]
            """);
        var account = Create(StubFolders.NewStateDirectory());
        await account.SignInWithGoogleAsync();

        Assert.Equal("Hello", Assert.Single(await account.LoadNewsAsync()).Title);
        var catalog = await account.LoadPluginCatalogAsync();
        Assert.Equal(["arena", "boss"], catalog.Select(item => item.Id));
        Assert.Equal([false, true], catalog.Select(item => item.IsLocked));

        var target = Path.Combine(StubFolders.NewStateDirectory(), "arena.jar");
        await account.DownloadPluginAsync("arena", target, sha);
        Assert.Equal(jar, File.ReadAllBytes(target));
        await Assert.ThrowsAsync<InvalidDataException>(() => account.DownloadPluginAsync("arena", target + "2", new string('0', 64)));
        Assert.False(File.Exists(target + "2"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.DownloadPluginAsync("boss", target + "3", sha));
    }
}
