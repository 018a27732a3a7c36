/*
 * Runs a local Paper server as a child java process, with install, start, stop and reset each
 * holding the _lifecycle semaphore so only one runs at a time. InstallAsync and ResetAsync both go
 * through InstallCoreAsync, which lays out the folder and writes the chosen folder, jar, version
 * and Java back into the shared settings. StartAsync launches java and hands the process to
 * WatchAsync, whose pumps raise each output line through OutputReceived and move the reported
 * state from Starting to Running and, when the process ends, to Stopped. Game-rule reads and
 * writes send a console command and listen on OutputReceived for the matching reply line.
 * StopAsync sends "stop" and waits on the watcher task.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

/// <summary>
/// Runs the local Paper server: lays out the server folder, starts java with the memory settings,
/// writes console commands to its stdin and raises every line it prints.
/// </summary>
public sealed partial class MinecraftServerService : IMinecraftServerService
{
    /// <summary>
    /// How long a server may take to save its worlds after "stop" before it is killed.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// How long AskGameRuleAsync waits for the reply line; after that, WaitAsync throws
    /// TimeoutException.
    /// </summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);
    private readonly ApplicationSettings _settings;
    private readonly string _applicationDirectory;
    /// <summary>
    /// Called with the server folder only from StartAsync, through RunCallbackAsync, so its failure
    /// is logged and the start goes on.
    /// </summary>
    private readonly Func<string, CancellationToken, Task> _pluginEntitlementRefresher;
    /// <summary>
    /// Called directly by InstallCoreAsync, where a failure fails the install, and through
    /// RunCallbackAsync on start, where it is only logged.
    /// </summary>
    private readonly Func<string, CancellationToken, Task> _officialPluginSynchronizer;
    /// <summary>
    /// When null, PrepareJavaAsync searches the PATH even for a Store install.
    /// </summary>
    private readonly JavaRuntimeProvisioner? _javaRuntimeProvisioner;
    private readonly bool _storePackage;
    /// <summary>
    /// Serialises install, start, stop and reset. SendCommandAsync does not take it, so StopAsync
    /// can send "stop" while holding it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// One writer at a time on stdin, so two commands never interleave on one line.
    /// </summary>
    private readonly SemaphoreSlim _input = new(1, 1);
    /// <summary>
    /// One game-rule question at a time, because replies are matched only by rule name.
    /// </summary>
    private readonly SemaphoreSlim _answers = new(1, 1);
    /// <summary>
    /// Set by StartAsync and cleared by WatchAsync when the process ends; it is read once into a
    /// local before use.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// The watcher task that StopAsync awaits. It starts out completed, so awaiting it before any
    /// start returns at once.
    /// </summary>
    private Task _exited = Task.CompletedTask;
    /// <summary>
    /// Volatile because WatchAsync clears it on a pool thread while callers read it.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// The last reported state. PumpAsync only looks for progress and ready lines while this is
    /// "Starting".
    /// </summary>
    private volatile string _state = "Stopped";

    public event EventHandler<ServiceStatus>? StatusChanged;
    public event EventHandler<string>? OutputReceived;

    public MinecraftServerService(
        ApplicationSettings settings,
        string applicationDirectory,
        H2SecurityFiles securityFiles,
        Func<string, CancellationToken, Task> pluginEntitlementRefresher,
        Func<string, CancellationToken, Task> officialPluginSynchronizer,
        JavaRuntimeProvisioner? javaRuntimeProvisioner = null,
        bool storePackage = false)
    {
        _settings = settings;
        _applicationDirectory = applicationDirectory;
        _pluginEntitlementRefresher = pluginEntitlementRefresher;
        _officialPluginSynchronizer = officialPluginSynchronizer;
        _javaRuntimeProvisioner = javaRuntimeProvisioner;
        _storePackage = storePackage;
    }

    /// <summary>
    /// Installed means the chosen jar exists and the server folder holds the accepted eula.txt.
    /// </summary>
    public bool IsInstalled =>
        File.Exists(_settings.ServerJarPath) &&
        File.Exists(Path.Combine(_settings.ServerDirectory, "eula.txt"));

    /// <summary>
    /// True from Process.Start until the watcher has drained the output, so this includes Starting
    /// and Stopping, not only Running.
    /// </summary>
    public bool IsRunning => _running;

    /// <summary>The Paper jar shipped beside the program, checked against its SHA-256.</summary>
    private string BundledJarPath =>
        Path.Combine(_applicationDirectory, "Server", MinecraftServerDefaults.JarFileName);

    public async Task InstallAsync(string directory, string minecraftVersion, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // Waited on before the running check, so a start in progress finishes before the check is
        // made.
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            if (IsRunning) throw new InvalidOperationException("Stop the Minecraft server before installing PaperMC.");
            try
            {
                await InstallCoreAsync(directory, minecraftVersion, "Installing", 0, progress, cancellationToken);
            }
            catch
            {
                // With no reporter passed, the caller's progress is left alone. The state is Ready
                // when an earlier install still passes IsInstalled.
                Report(IsInstalled ? "Ready" : "Stopped", "PaperMC could not be installed.", 0);
                throw;
            }
            Report("Ready", "PaperMC is installed.", 100, progress);
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Takes the jar chosen in the settings, or the bundled jar when that file does not exist,
    /// accepts the EULA, writes server.properties and picks Java; the settings are updated with
    /// the folder, jar, version and Java path it used.
    /// </summary>
    private async Task InstallCoreAsync(string directory, string minecraftVersion, string state, int start, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        // Maps the local percent into start..100. Reset passes 30, so Step(40) = 30 + 70*40/100 =
        // 58; Install passes 0, so Step(40) = 40.
        int Step(int percent) => start + (100 - start) * percent / 100;
        var root = Path.GetFullPath(directory);
        Report(state, "Installing PaperMC…", Step(0), progress);
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.Combine(root, "plugins"));
        string jar;
        // The settings' version stays when the user's own jar is used; only the bundled path
        // replaces it.
        var version = _settings.ServerVersion;
        if (File.Exists(_settings.ServerJarPath))
        {
            jar = Path.GetFullPath(_settings.ServerJarPath);
        }
        else
        {
            // The bundled jar is used only for the exact default version, even when the jar
            // setting is merely missing.
            if (minecraftVersion != MinecraftServerDefaults.Version)
                throw new NotSupportedException($"Only PaperMC {MinecraftServerDefaults.Version} is bundled. Choose a Paper jar for {minecraftVersion}.");
            if (!File.Exists(BundledJarPath))
                throw new FileNotFoundException("The bundled PaperMC server is missing. Choose a Paper jar in the server settings.", BundledJarPath);
            // The hash is checked before the copy, so a jar that fails the check never reaches the
            // server folder.
            await CheckBundledJarAsync(cancellationToken);
            jar = Path.Combine(root, MinecraftServerDefaults.JarFileName);
            File.Copy(BundledJarPath, jar, true);
            version = MinecraftServerDefaults.Version;
        }
        Report(state, "Accepting the Minecraft EULA…", Step(40), progress);
        await File.WriteAllTextAsync(
            Path.Combine(root, "eula.txt"),
            "# By changing the setting below to TRUE you are indicating your agreement to the EULA (https://aka.ms/MinecraftEULA).\neula=true\n",
            cancellationToken);
        // If the Java lookup below throws, the folder keeps its eula.txt and properties, but the
        // settings assignments that follow are skipped.
        await WritePropertiesAsync(root, cancellationToken);
        Report(state, "Preparing Java…", Step(60), progress);
        // Passing the configured path keeps a java the user chose, as long as that file still
        // exists.
        var java = await PrepareJavaAsync(version, _settings.ServerJavaPath, cancellationToken);
        _settings.ServerDirectory = root;
        _settings.ServerJarPath = jar;
        _settings.ServerVersion = version;
        _settings.ServerJavaPath = java;
        Report(state, "Synchronizing official plugins…", Step(80), progress);
        await _officialPluginSynchronizer(root, cancellationToken);
    }

    public Task RefreshStatusAsync(CancellationToken cancellationToken = default)
    {
        // While running, the current state is reported again: "PaperMC is running." for Running,
        // otherwise for example "PaperMC is stopping…".
        if (IsRunning) Report(_state, _state == "Running" ? "PaperMC is running." : $"PaperMC is {_state.ToLowerInvariant()}…", 0);
        else if (IsInstalled) Report("Ready", "PaperMC is installed.", 0);
        else Report("Stopped", "PaperMC is not installed.", 0);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns once java has started; "Running" follows when the server prints its ready line, and
    /// "Stopped" when the process ends.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // A second start while running returns quietly instead of throwing.
            if (IsRunning) return;
            if (!IsInstalled) throw new InvalidOperationException("Install PaperMC before starting the server.");
            var root = Path.GetFullPath(_settings.ServerDirectory);
            Report("Starting", "Starting PaperMC…", 0);
            Process process;
            try
            {
                // The entitlement and the official plugins are brought up to date while the server
                // is still stopped, so the plugins read current files when it loads them.
                await RunCallbackAsync(_pluginEntitlementRefresher, root, "Plugin entitlement refresh", cancellationToken);
                await RunCallbackAsync(_officialPluginSynchronizer, root, "Official plugin synchronization", cancellationToken);
                await WritePropertiesAsync(root, cancellationToken);
                // Saved back to the settings, so later starts reuse the path found here without
                // searching again.
                _settings.ServerJavaPath = await PrepareJavaAsync(_settings.ServerVersion, _settings.ServerJavaPath, cancellationToken);
                var info = new ProcessStartInfo(_settings.ServerJavaPath)
                {
                    WorkingDirectory = root,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardInputEncoding = new UTF8Encoding(false),
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                };
                // Sizes are in megabytes: ServerXmsMb 1024 gives "-Xms1024M". ArgumentList passes
                // each entry as one argument, so a jar path with spaces stays whole.
                info.ArgumentList.Add($"-Xms{_settings.ServerXmsMb}M");
                info.ArgumentList.Add($"-Xmx{_settings.ServerXmxMb}M");
                info.ArgumentList.Add("-jar");
                info.ArgumentList.Add(Path.GetFullPath(_settings.ServerJarPath));
                info.ArgumentList.Add("--nogui");
                process = Process.Start(info) ?? throw new InvalidOperationException("Java could not be started.");
            }
            catch (Exception exception)
            {
                // Any failure before the process exists returns the state to Stopped; _running was
                // never set.
                Report("Stopped", exception.Message, 0);
                throw;
            }
            _process = process;
            _running = true;
            // Reported before the output is read, so a fast ready line cannot be overtaken.
            Report("Starting", "PaperMC is starting…", 5);
            // The watcher runs on the thread pool. Keeping its task in _exited lets StopAsync wait
            // for both the exit and the cleanup.
            _exited = Task.Run(() => WatchAsync(process));
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Sends "stop" and waits for the server to save and exit; a server still running after the
    /// timeout is killed.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            var process = _process;
            // There is nothing to stop when no process was started or the watcher has already
            // cleared it.
            if (process is null || !IsRunning) return;
            Report("Stopping", "Stopping PaperMC…", 0);
            // The process may end on its own meanwhile; the exit is awaited either way.
            try { await SendCommandAsync("stop", cancellationToken); }
            catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token fires on the caller's cancellation or after StopTimeout, whichever
            // comes first.
            timeout.CancelAfter(StopTimeout);
            // Only the timeout leads to the kill. If the caller cancels, the exception propagates
            // and the process is left as it is.
            try { await _exited.WaitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Kills the whole process tree. InvalidOperationException is thrown when the
                // process exited between the timeout and this call.
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                // Waits for the watcher without a limit, so _running and _process are cleared
                // before the lifecycle lock is released.
                await _exited;
            }
        }
        finally { _lifecycle.Release(); }
    }

    public async Task SendCommandAsync(string command, CancellationToken cancellationToken = default)
    {
        var process = _process;
        if (process is null || !IsRunning) throw new InvalidOperationException("PaperMC is not running.");
        await _input.WaitAsync(cancellationToken);
        try
        {
            // WriteLineAsync adds the newline that makes the console run the command, and the
            // flush pushes it past the writer's buffer at once.
            await process.StandardInput.WriteLineAsync(command.AsMemory(), cancellationToken);
            await process.StandardInput.FlushAsync(cancellationToken);
        }
        finally { _input.Release(); }
    }

    /// <summary>
    /// A Java path that exists is kept. Otherwise a Store install takes its provisioned runtime,
    /// and other installs look for java on the PATH.
    /// </summary>
    public async Task<string> PrepareJavaAsync(string minecraftVersion, string? configuredJavaPath, CancellationToken cancellationToken = default)
    {
        // A blank path, or one whose file is gone, falls through to the lookup below.
        if (!string.IsNullOrWhiteSpace(configuredJavaPath) && File.Exists(configuredJavaPath)) return configuredJavaPath;
        if (_storePackage && _javaRuntimeProvisioner is not null)
            return await _javaRuntimeProvisioner.PrepareAsync(minecraftVersion, cancellationToken);
        var executable = OperatingSystem.IsWindows() ? "java.exe" : "java";
        // PATH entries are split on the platform separator with surrounding quotes removed. The
        // first folder holding java wins, in PATH order.
        var found = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder.Trim('"'), executable))
            .FirstOrDefault(File.Exists);
        // The message names the needed major version: "1.20.4" gives 17 and "1.21" gives 21.
        return found ?? throw new InvalidOperationException(
            $"Java {JavaRuntimeProvisioner.RequiredJavaMajor(minecraftVersion)} was not found. Choose java.exe in the server settings.");
    }

    private async Task CheckBundledJarAsync(CancellationToken cancellationToken)
    {
        string hash;
        await using (var source = File.OpenRead(BundledJarPath))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(source, cancellationToken));
        if (!hash.Equals(MinecraftServerDefaults.BundledJarSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The bundled PaperMC server failed its SHA-256 check.");
    }

    /// <summary>
    /// Empties the server folder and installs the bundled PaperMC with the default version and
    /// port. A folder without eula.txt or server.properties is not a server folder and is left
    /// alone.
    /// </summary>
    public async Task ResetAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // Runs before taking _lifecycle because StopAsync takes it too, and SemaphoreSlim is not
        // reentrant.
        if (IsRunning) await StopAsync(cancellationToken);
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the lock, since a start can get in between the stop and the
            // wait.
            if (IsRunning) throw new InvalidOperationException("Stop the Minecraft server before resetting it.");
            var root = Path.GetFullPath(_settings.ServerDirectory);
            Report("Resetting", "Resetting the Minecraft server…", 0, progress);
            try
            {
                // Nothing is deleted when the bundled jar that the reset installs is missing or fails its check.
                if (!File.Exists(BundledJarPath))
                    throw new FileNotFoundException("The bundled PaperMC server is missing.", BundledJarPath);
                await CheckBundledJarAsync(cancellationToken);
                if (Directory.Exists(root))
                {
                    // One of the two files must be present, so a folder that was never a server is
                    // not emptied.
                    if (!File.Exists(Path.Combine(root, "eula.txt")) && !File.Exists(Path.Combine(root, "server.properties")))
                        throw new InvalidOperationException("The selected folder is not a Minecraft server folder.");
                    foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos())
                    {
                        // Subfolders such as the worlds and plugins are deleted recursively.
                        if (entry is DirectoryInfo folder) folder.Delete(true);
                        else entry.Delete();
                    }
                }
                _settings.ServerVersion = MinecraftServerDefaults.Version;
                _settings.ServerPort = MinecraftServerDefaults.Port;
                // Points at a file just deleted, so InstallCoreAsync's File.Exists check fails and
                // it takes the bundled-jar branch.
                _settings.ServerJarPath = Path.Combine(root, MinecraftServerDefaults.JarFileName);
                // A start of 30 spreads the install steps over 30 to 100 percent, after the
                // reset's own 0.
                await InstallCoreAsync(root, MinecraftServerDefaults.Version, "Resetting", 30, progress, cancellationToken);
            }
            catch
            {
                Report(IsInstalled ? "Ready" : "Stopped", "The Minecraft server could not be reset.", 0);
                throw;
            }
            Report("Ready", "The Minecraft server was reset.", 100, progress);
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Game rule ids are camelCase; the server is sent the name its version accepts
    /// (MinecraftGameRules.CommandName), for example minecraft:keep_inventory on 1.21.11.
    /// </summary>
    public async Task<bool> ReadGameRuleAsync(string rule, CancellationToken cancellationToken = default)
    {
        // The camelCase id becomes the name this server version accepts.
        var name = MinecraftGameRules.CommandName(rule, _settings.ServerVersion);
        var value = await AskGameRuleAsync($"gamerule {name}", name, cancellationToken);
        // bool.TryParse accepts "true" or "false" in any case; a numeric rule's value throws
        // instead.
        return bool.TryParse(value, out var enabled)
            ? enabled
            : throw new InvalidDataException($"Game rule {name} is not a true/false rule.");
    }

    public async Task SetGameRuleAsync(string rule, bool enabled, CancellationToken cancellationToken = default)
    {
        var name = MinecraftGameRules.CommandName(rule, _settings.ServerVersion);
        var value = enabled ? "true" : "false";
        var answer = await AskGameRuleAsync($"gamerule {name} {value}", name, cancellationToken);
        // The reply must be exactly the lower-case value sent.
        if (answer != value) throw new InvalidOperationException($"The server kept {name} at {answer}.");
    }

    /// <summary>
    /// Sends a gamerule command and waits for the line that reports the rule's value; an error line
    /// from the server fails the call.
    /// </summary>
    private async Task<string> AskGameRuleAsync(string command, string name, CancellationToken cancellationToken)
    {
        await _answers.WaitAsync(cancellationToken);
        try
        {
            // Continuations run asynchronously, so the awaiting caller does not resume inside the
            // output pump's event call.
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Runs on the pump thread for every output line, most of them unrelated to the
            // question.
            void Observe(object? sender, string line)
            {
                var match = GameRuleAnswer().Match(line);
                // Names are compared without the "minecraft:" prefix, so a reply naming
                // keep_inventory matches a question about minecraft:keep_inventory. The first
                // result wins and later lines are ignored.
                if (match.Success && BareName(match.Groups["name"].Value) == BareName(name))
                    answer.TrySetResult(match.Groups["value"].Value);
                else if (CommandError().IsMatch(line))
                    answer.TrySetException(new InvalidOperationException(line));
            }
            // Subscribed before the command is sent, so a quick reply cannot arrive before the
            // handler.
            OutputReceived += Observe;
            try
            {
                await SendCommandAsync(command, cancellationToken);
                // Times out with TimeoutException; the finally below removes the handler on every
                // path.
                return await answer.Task.WaitAsync(AnswerTimeout, cancellationToken);
            }
            finally { OutputReceived -= Observe; }
        }
        finally { _answers.Release(); }
    }

    /// <summary>
    /// "minecraft:keep_inventory" becomes "keep_inventory"; other names are returned unchanged.
    /// </summary>
    private static string BareName(string name) =>
        name.StartsWith("minecraft:", StringComparison.Ordinal) ? name["minecraft:".Length..] : name;

    private async Task WatchAsync(Process process)
    {
        int code;
        try
        {
            // Both pipes are read at the same time so neither fills up and blocks java. The pumps
            // end when the process closes its streams.
            await Task.WhenAll(PumpAsync(process.StandardOutput), PumpAsync(process.StandardError));
            // Waiting for exit after the pumps end makes ExitCode available.
            await process.WaitForExitAsync();
            code = process.ExitCode;
        }
        finally
        {
            // The state is cleared even when a pump throws; that exception then leaves through
            // _exited and the Stopped report is skipped.
            _running = false;
            _process = null;
            process.Dispose();
        }
        // Code 0 is a normal stop; anything else is shown with its number.
        Report("Stopped", code == 0 ? "PaperMC stopped." : $"PaperMC exited with code {code}.", 0);
    }

    private async Task PumpAsync(StreamReader reader)
    {
        // Loops until ReadLineAsync returns null at the end of the stream.
        while (await reader.ReadLineAsync() is { } line)
        {
            // Every line from stdout and stderr is raised before any parsing, so game-rule
            // observers see them all.
            OutputReceived?.Invoke(this, line);
            // Once the state leaves Starting, lines are only raised, not parsed.
            if (_state != "Starting") continue;
            // "Preparing spawn area: 42%" reports Starting with progress 42.
            if (ReadyLine().IsMatch(line)) Report("Running", "PaperMC is running.", 100);
            else if (SpawnProgress().Match(line) is { Success: true } match)
                Report("Starting", "PaperMC is starting…", int.Parse(match.Groups[1].Value));
        }
    }

    private async Task RunCallbackAsync(Func<string, CancellationToken, Task> callback, string directory, string name, CancellationToken cancellationToken)
    {
        // A failure is reported on the console and the server still starts; the plugins check
        // their own files.
        try { await callback(directory, cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Logged as, for example, "Plugin entitlement refresh failed: <message>"; cancellation
            // is not caught and aborts the start.
            OutputReceived?.Invoke(this, $"{name} failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Sets the keys the settings own and keeps every other line of server.properties.
    /// </summary>
    private async Task WritePropertiesAsync(string root, CancellationToken cancellationToken)
    {
        var path = Path.Combine(root, "server.properties");
        // A missing file starts from an empty list, so only the keys set below are written.
        var lines = File.Exists(path) ? (await File.ReadAllLinesAsync(path, cancellationToken)).ToList() : [];
        WorldLibraryService.SetProperty(lines, "server-port", _settings.ServerPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
        WorldLibraryService.SetProperty(lines, "motd", _settings.ServerMotd);
        WorldLibraryService.SetProperty(lines, "max-players", _settings.ServerMaxPlayers.ToString(System.Globalization.CultureInfo.InvariantCulture));
        WorldLibraryService.SetProperty(lines, "online-mode", _settings.ServerOnlineMode ? "true" : "false");
        // The world keys are written only when a world name is set, and the seed is set together
        // with it.
        if (!string.IsNullOrWhiteSpace(_settings.ServerWorldName))
        {
            WorldLibraryService.SetProperty(lines, "level-name", _settings.ServerWorldName);
            WorldLibraryService.SetProperty(lines, "level-seed", _settings.ServerWorldSeed);
        }
        // UTF8Encoding(false) writes the file without a byte-order mark.
        await File.WriteAllLinesAsync(path, lines, new UTF8Encoding(false), cancellationToken);
    }

    /// <summary>
    /// _state is updated before the events are raised, so handlers and RefreshStatusAsync see the
    /// new state; the progress reporter is called only when one is passed.
    /// </summary>
    private void Report(string state, string message, int progress, IProgress<int>? reporter = null)
    {
        _state = state;
        reporter?.Report(progress);
        // IsConnected is true only in the Running state.
        StatusChanged?.Invoke(this, new ServiceStatus
        {
            State = state,
            Message = message,
            IsConnected = state == "Running",
            Progress = progress,
        });
    }

    /// <summary>
    /// StopAsync is called without a token, so disposal can wait up to StopTimeout plus the kill.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Closing the program stops the server it started rather than leaving java running.
        await StopAsync();
    }

    /// <summary>Paper's ready line: "Done (3.456s)! For help, type "help"".</summary>
    [GeneratedRegex(@"Done \([\d.,]+s\)!")]
    private static partial Regex ReadyLine();

    /// <summary>
    /// Captures the 1 to 3 digit percentage that the spawn progress line shows.
    /// </summary>
    [GeneratedRegex(@"Preparing spawn area: (\d{1,3})%")]
    private static partial Regex SpawnProgress();

    /// <summary>
    /// Matches both the reply to a query ("currently") and the reply to a change ("now"); the name
    /// may or may not carry the "minecraft:" prefix.
    /// </summary>
    [GeneratedRegex(@"Gamerule (?<name>\S+) is (?:currently|now) set to: (?<value>\S+)")]
    private static partial Regex GameRuleAnswer();

    /// <summary>
    /// Server error lines that fail a pending game-rule question instead of waiting for the
    /// timeout.
    /// </summary>
    [GeneratedRegex(@"Unknown or incomplete command|Incorrect argument for command|Invalid boolean")]
    private static partial Regex CommandError();
}
