/*
 * Runs MinecraftServerService through install, start, preset commands, game rules, stop and a
 * failed reset, with a launcher script in place of Java. Each test instance gets its own temporary
 * root holding a jar file, the server folder and the bundled Server folder, and Dispose deletes
 * it. The first test records the directories passed to the plugin synchronizer and entitlement
 * refresher delegates, and follows the server through OutputReceived lines and StatusChanged
 * states.
 */
using System.Collections.Concurrent;
using CybeRia.Core;
using CybeRia.Infrastructure;

namespace CybeRia.Infrastructure.Tests;

/// <summary>
/// Runs MinecraftServerService against the Paper stand-in (stubs/MinecraftServer), whose launcher
/// is copied beside the tests and set as ServerJavaPath.
/// </summary>
public sealed class MinecraftServerServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("cyberia-mc-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private ApplicationSettings Settings(string jarVersion = "1.21.11")
    {
        // The launcher is a .cmd file on Windows and a shell script elsewhere; on other systems
        // the user-execute bit is added so the script can be started as a process.
        var launcher = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "java-standin.cmd" : "java-standin.sh");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(launcher, File.GetUnixFileMode(launcher) | UnixFileMode.UserExecute);
        // A text file named paper-<version>-1.jar; the version in the name defaults to 1.21.11.
        var jar = Path.Combine(_root, "jars", $"paper-{jarVersion}-1.jar");
        Directory.CreateDirectory(Path.GetDirectoryName(jar)!);
        File.WriteAllText(jar, "stand-in jar");
        // The port, motd and player values are checked in server.properties after install.
        return new ApplicationSettings
        {
            ServerDirectory = Path.Combine(_root, "server"),
            ServerJarPath = jar,
            ServerJavaPath = launcher,
            ServerPort = 25601,
            ServerMotd = "Test motd",
            ServerMaxPlayers = 7,
            ServerXmsMb = 64,
            ServerXmxMb = 128,
        };
    }

    [Fact]
    public async Task InstallsStartsRunsPresetCommandsAndGameRulesThenStops()
    {
        var settings = Settings();
        var synchronized = new ConcurrentQueue<string>();
        var refreshed = new ConcurrentQueue<string>();
        await using var server = new MinecraftServerService(settings, _root, new H2SecurityFiles(),
            pluginEntitlementRefresher: (directory, _) => { refreshed.Enqueue(directory); return Task.CompletedTask; },
            officialPluginSynchronizer: (directory, _) => { synchronized.Enqueue(directory); return Task.CompletedTask; });
        var lines = new ConcurrentQueue<string>();
        var states = new ConcurrentQueue<string>();
        server.OutputReceived += (_, line) => lines.Enqueue(line);
        server.StatusChanged += (_, status) => states.Enqueue(status.State);

        // Install writes eula.txt and server.properties from the settings with online-mode off,
        // and hands the server directory to the plugin synchronizer exactly once.
        await server.InstallAsync(settings.ServerDirectory, "1.21.11");
        Assert.True(server.IsInstalled);
        Assert.Contains("eula=true", File.ReadAllLines(Path.Combine(settings.ServerDirectory, "eula.txt")));
        var properties = File.ReadAllLines(Path.Combine(settings.ServerDirectory, "server.properties"));
        Assert.Subset(new HashSet<string>(properties), new HashSet<string> { "server-port=25601", "motd=Test motd", "max-players=7", "online-mode=false" });
        Assert.Equal([settings.ServerDirectory], synchronized);

        await server.StartAsync();
        // Up to 20 s is allowed for the launcher to report the server as running.
        Assert.True(await Until.TrueAsync(() => states.Contains("Running"), 20000));
        Assert.True(server.IsRunning);
        await server.RefreshStatusAsync();
        Assert.Equal("Running", states.Last());
        // By this point the entitlement refresher has been called exactly once, with the server
        // directory.
        Assert.Equal([settings.ServerDirectory], refreshed);

        // A live follow runs the preset rule's commands through the executor.
        var executor = new EventExecutionService(server, new FakeSpeech(), new FakeAudio(), new NoOverlay(), planProvider: () => PlanPolicy.Free);
        // A bare preset with one Follow rule of two commands.
        var preset = new PresetState();
        preset.Events.Add(new PresetEventState
        {
            Trigger = new TriggerConfiguration { Type = "Follow" },
            Function = new FunctionConfiguration { Commands = ["say {nickname} followed", "give @p minecraft:diamond 2"] },
        });
        await executor.HandleAsync(preset, new TikTokEvent { Type = "follow", Username = "ana", Nickname = "Ana" }, settings);
        // The reply to the give command is expected to name Steve as the player @p picks.
        Assert.True(await Until.TrueAsync(() => lines.Any(line => line.EndsWith("Gave 2 [Diamond] to Steve")), 20000));
        // The say command's output carries the [Server] prefix and the substituted nickname.
        Assert.Contains(lines, line => line.EndsWith("[Server] Ana followed"));

        // 1.21.11 accepts only minecraft:keep_inventory; the camelCase id is mapped to it.
        await server.SetGameRuleAsync("keepInventory", true);
        Assert.True(await server.ReadGameRuleAsync("keepInventory"));
        Assert.Contains(lines, line => line.EndsWith("Gamerule minecraft:keep_inventory is now set to: true"));
        // A version setting that does not match the server sends a name the server refuses.
        settings.ServerVersion = "1.21.10";
        // The changed ServerVersion takes effect on the next call, with no restart.
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.ReadGameRuleAsync("keepInventory"));

        await server.StopAsync();
        Assert.False(server.IsRunning);
        Assert.Contains(lines, line => line.EndsWith("Saving worlds"));
        // The last two statuses are Stopping then Stopped, and after that a sent command throws
        // InvalidOperationException.
        Assert.Equal(["Stopping", "Stopped"], states.TakeLast(2));
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.SendCommandAsync("list"));
    }

    [Fact]
    public async Task BundledJarFailingItsChecksumIsNeitherInstalledNorResetTo()
    {
        var settings = Settings();
        // The configured jar does not exist, while the Server folder under the root holds a file
        // with the bundled jar's name but different content.
        settings.ServerJarPath = Path.Combine(_root, "missing.jar");
        Directory.CreateDirectory(Path.Combine(_root, "Server"));
        File.WriteAllText(Path.Combine(_root, "Server", MinecraftServerDefaults.JarFileName), "not the bundled jar");
        await using var server = new MinecraftServerService(settings, _root, new H2SecurityFiles(),
            (_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask);

        // Install throws InvalidDataException before eula.txt is written, and the service stays
        // not installed.
        await Assert.ThrowsAsync<InvalidDataException>(() => server.InstallAsync(settings.ServerDirectory, "1.21.11"));
        Assert.False(server.IsInstalled);
        Assert.False(File.Exists(Path.Combine(settings.ServerDirectory, "eula.txt")));

        // A reset checks the jar before anything in the server folder is deleted.
        File.WriteAllText(Path.Combine(settings.ServerDirectory, "eula.txt"), "eula=true");
        // A world folder and eula.txt stand for server content that a reset would delete.
        Directory.CreateDirectory(Path.Combine(settings.ServerDirectory, "world"));
        ServiceStatus? last = null;
        server.StatusChanged += (_, status) => last = status;
        // The reset fails with the same exception type, and both eula.txt and the world folder are
        // still there afterwards.
        await Assert.ThrowsAsync<InvalidDataException>(() => server.ResetAsync());
        // The failed reset leaves no "Resetting" behind, so the controls are free again.
        Assert.Equal(("Stopped", "The Minecraft server could not be reset."), (last?.State, last?.Message));
        Assert.True(File.Exists(Path.Combine(settings.ServerDirectory, "eula.txt")));
        Assert.True(Directory.Exists(Path.Combine(settings.ServerDirectory, "world")));
    }
}
