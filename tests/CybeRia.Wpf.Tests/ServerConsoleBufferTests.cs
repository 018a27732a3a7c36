/*
 * Runs MinecraftServerService against the launcher script copied beside the tests and checks that
 * ServerConsoleBuffer's transcript keeps server output, status lines and the reply to a sent
 * command. WaitForAsync polls a condition every 20 ms and throws TimeoutException after 20
 * seconds. The steps must go in order: install, start, wait for the running line, send a command,
 * wait for its reply, stop.
 */
using CybeRia.Core;
using CybeRia.Infrastructure;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.Tests;

/// <summary>
/// The console dialog's transcript, fed by MinecraftServerService running the Paper stand-in
/// (stubs/MinecraftServer), whose launcher is copied beside the tests.
/// </summary>
public sealed class ServerConsoleBufferTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cyberia-console-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private static async Task WaitForAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task KeepsServerLinesStatusesAndAnswersToSentCommands()
    {
        var launcher = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "java-standin.cmd" : "java-standin.sh");
        // On Unix the copied script may lack the execute bit, so user execute is added.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(launcher, File.GetUnixFileMode(launcher) | UnixFileMode.UserExecute);
        // The jar only needs to exist; its file name carries the same version that InstallAsync is
        // given.
        var jar = Path.Combine(_root, "paper-1.21.11-1.jar");
        File.WriteAllText(jar, "stand-in jar");
        var settings = new ApplicationSettings
        {
            ServerDirectory = Path.Combine(_root, "server"),
            ServerJarPath = jar,
            ServerJavaPath = launcher,
        };
        // Both delegate arguments complete at once and do nothing.
        await using var server = new MinecraftServerService(settings, _root, new H2SecurityFiles(),
            (_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask);
        using var console = new ServerConsoleBuffer(server);

        await server.InstallAsync(settings.ServerDirectory, "1.21.11");
        await server.StartAsync();
        await WaitForAsync(() => console.Snapshot().Any(line => line.EndsWith("PaperMC is running.")));
        // The command is sent only after the running line has appeared.
        await console.SendAsync("list");
        await WaitForAsync(() => console.Snapshot().Any(line => line.EndsWith("players online: Steve")));
        await server.StopAsync();

        var lines = console.Snapshot();
        Assert.Contains(lines, line => line.Contains("Done ("));
        // The stopped status must be the last line, after all server output.
        Assert.EndsWith("PaperMC stopped.", lines[^1]);
    }
}
