/*
 * Tests that OfficialPluginUpdateService installs and refreshes catalogue jars in a server's
 * plugins folder. The account service is a DispatchProxy whose DownloadPluginAsync writes a served
 * jar only when that jar's SHA-256 hex matches the expected hash. Each test seeds a temporary
 * server folder with jars, builds a catalogue with Game, and constructs the service with a
 * delegate that reports whether the server is running. The first test checks that installing one
 * game removes the other installed game jars but keeps protected file names. The second checks
 * that synchronizing waits for the server to stop, skips jars the plan refuses, and reports one
 * line per attempted update.
 */
using System.Reflection;
using System.Security.Cryptography;
using CybeRia.Core;

namespace CybeRia.Infrastructure.Tests;

/// <summary>Catalogue plugins installed into and kept current in the server's plugins folder.</summary>
public class OfficialPluginUpdateServiceTests
{
    /// <summary>An account whose only answer is DownloadPluginAsync, writing the served jar when it matches the SHA-256.</summary>
    public class Account : DispatchProxy
    {
        /// <summary>
        /// Served jar bytes keyed by plugin id; asking for an id not in the dictionary makes the
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public Dictionary<string, byte[]> Jars = new();

        /// <summary>
        /// Every interface call lands here, with args in DownloadPluginAsync order: plugin id,
        /// destination path, expected SHA-256. Any other member throws NotSupportedException, so
        /// the service under test may only download through this account.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method?.Name != nameof(IAccountService.DownloadPluginAsync)) throw new NotSupportedException(method?.Name);
            var jar = Jars[(string)args![0]!];
            // Convert.ToHexString produces uppercase hex, the same form Game stores in JarSha256,
            // so an ordinal compare is enough. A mismatch throws before anything is written, so
            // the old file stays: "bad" is catalogued with the hash of [8] but served [9, 9],
            // which is why bad.jar still holds [1] later.
            if (Convert.ToHexString(SHA256.HashData(jar)) != (string)args[2]!) throw new InvalidDataException("SHA-256 mismatch.");
            File.WriteAllBytes((string)args[1]!, jar);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// DispatchProxy.Create returns one object that both implements IAccountService and is an
    /// Account, so the cast through object gives the test the Jars dictionary of the same instance
    /// the service calls.
    /// </summary>
    private static (IAccountService Service, Account Jars) NewAccount()
    {
        var service = DispatchProxy.Create<IAccountService, Account>();
        return (service, (Account)(object)service);
    }

    /// <summary>
    /// Builds a downloadable GAME entry whose hash matches the given bytes. Name is the uppercased
    /// id (tnt gives TNT) and Version is 2.0, and both appear in the messages asserted below.
    /// </summary>
    private static OfficialPluginCatalogItem Game(string id, string plan, byte[] jar) => new()
    {
        Id = id, Name = id.ToUpperInvariant(), FileName = id + ".jar", Category = "GAME", RequiredPlan = plan,
        HasJar = true, JarSha256 = Convert.ToHexString(SHA256.HashData(jar)), Version = "2.0",
    };

    [Fact]
    public async Task Installing_a_game_replaces_the_other_installed_games_but_not_protected_ones()
    {
        using var folder = new TempFolder();
        // The service is given the server folder and finds the plugins subfolder itself.
        var plugins = Directory.CreateDirectory(folder.Combine("server", "plugins")).FullName;
        File.WriteAllBytes(Path.Combine(plugins, "tnt.jar"), [1]);
        File.WriteAllBytes(Path.Combine(plugins, "mine.jar"), [2]);
        var (service, account) = NewAccount();
        account.Jars["race"] = [3, 3, 3];
        var catalog = new[] { Game("tnt", "FREE", [1]), Game("mine", "FREE", [2]), Game("race", "FREE", [3, 3, 3]) };
        // The running check always answers false, so the server counts as stopped.
        var updates = new OfficialPluginUpdateService(service, () => false);

        // tnt.jar and mine.jar are on disk; mine.jar is protected and race is the game being
        // installed, so only TNT is reported as another installed game.
        var others = await updates.InstalledGamesAsync(catalog, folder.Combine("server"), "race", ["mine.jar"]);
        Assert.Equal(["TNT"], others.Select(game => game.Name));
        // Deletes the reported others (tnt.jar) and downloads race.jar through the account, which
        // checks it against the catalogue hash.
        await updates.InstallGameAsync(catalog[2], folder.Combine("server"), others, ["mine.jar"]);

        Assert.Equal(["mine.jar", "race.jar"], Directory.GetFiles(plugins).Select(Path.GetFileName).Order());
        Assert.Equal([3, 3, 3], File.ReadAllBytes(Path.Combine(plugins, "race.jar")));
    }

    [Fact]
    public async Task Synchronize_updates_outdated_jars_the_plan_allows_while_the_server_is_stopped_and_reports_a_refused_one()
    {
        using var folder = new TempFolder();
        var plugins = Directory.CreateDirectory(folder.Combine("server", "plugins")).FullName;
        // All three jars start as [1], so none matches its catalogue hash and each one counts as
        // outdated.
        foreach (var name in new[] { "bad", "tnt", "boss" }) File.WriteAllBytes(Path.Combine(plugins, name + ".jar"), [1]);
        var (service, account) = NewAccount();
        // Every id serves [9, 9], which matches the hashes of tnt and boss but not of bad.
        account.Jars["tnt"] = account.Jars["boss"] = account.Jars["bad"] = [9, 9];
        var catalog = new[] { Game("bad", "FREE", [8]), Game("tnt", "FREE", [9, 9]), Game("boss", "PRO", [9, 9]) };
        var running = true;
        // The lambda captures the local variable, so setting running to false below changes what
        // the service sees.
        var updates = new OfficialPluginUpdateService(service, () => running);

        // While the server runs, synchronizing reports nothing and leaves every file alone.
        Assert.Empty(await updates.SynchronizeAsync(catalog, folder.Combine("server"), PlanPolicy.Free));
        running = false;
        // Once stopped, BAD fails with the mismatch message and TNT is updated. BOSS needs PRO,
        // which the Free policy does not allow, so it is skipped without a message.
        Assert.Equal(["Could not update BAD: SHA-256 mismatch.", "Updated TNT to 2.0."], await updates.SynchronizeAsync(catalog, folder.Combine("server"), PlanPolicy.Free));

        Assert.Equal([9, 9], File.ReadAllBytes(Path.Combine(plugins, "tnt.jar")));
        Assert.Equal([1], File.ReadAllBytes(Path.Combine(plugins, "bad.jar")));
        Assert.Equal([1], File.ReadAllBytes(Path.Combine(plugins, "boss.jar")));
        // A third run has nothing to do for TNT, which now matches. BAD is attempted and fails
        // again because its file never changed.
        Assert.Equal(["Could not update BAD: SHA-256 mismatch."], await updates.SynchronizeAsync(catalog, folder.Combine("server"), PlanPolicy.Free));
    }
}
