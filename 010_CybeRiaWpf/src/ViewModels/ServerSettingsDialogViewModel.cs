/*
 * Edits server settings for a dialog through a separate Settings object taken from
 * CopyForPersistence, and writes the server fields back into the runtime settings only on save,
 * install or reset. Picking a folder or jar refreshes the jar list, and the selected jar sets the
 * jar path and version. Long operations set IsBusy; this blocks closing and, together with a
 * running server, blocks editing through CanEditServer. Runtime status events update Status and
 * Progress, and the subscription is removed when the dialog closes.
 */
using CybeRia.Core;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;

using CybeRia.Infrastructure;
using CybeRia.Wpf.Services;
namespace CybeRia.Wpf.ViewModels;

public sealed class ServerSettingsDialogViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;
    private readonly Action<DialogViewModel>? _showDialog;
    public ApplicationSettings Settings { get; }
    public ObservableCollection<PaperJarChoice> Jars { get; } = [];
    private int _progress;
    public int Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }
    private PaperJarChoice? _selectedJar;
    public PaperJarChoice? SelectedJar
    {
        get => _selectedJar;
        set
        {
            // Set returns false for an unchanged value, and a null selection leaves the jar path
            // and version untouched.
            if (!Set(ref _selectedJar, value) || value is null) return;
            Settings.ServerJarPath = value.Path;
            Settings.ServerVersion = value.Version;
            Raise(nameof(Settings));
        }
    }
    private bool _busy;
    public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) { Raise(nameof(CanEditServer)); Raise(nameof(CanClose)); } } }
    /// <summary>
    /// Reads the server's running state on each access; OnServerStatus raises it again so bindings
    /// pick up changes.
    /// </summary>
    public bool CanEditServer => !IsBusy && !_runtime.Minecraft.IsRunning;
    public override bool CanClose => !IsBusy;
    private string _status = string.Empty;
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    public ICommand BrowseFolderCommand { get; }
    public ICommand BrowseJarCommand { get; }
    public ICommand BrowseJavaCommand { get; }
    public ICommand InstallCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand SaveCommand { get; }

    public ServerSettingsDialogViewModel(AppRuntime runtime, Action<DialogViewModel>? showDialog = null) : base(runtime.Localization)
    {
        _runtime = runtime;
        _showDialog = showDialog;
        Settings = runtime.State.Settings.CopyForPersistence();
        // Selects the jar that matches the saved path, or falls back to the first jar found.
        RefreshJars(Settings.ServerJarPath);
        BrowseFolderCommand = new RelayCommand(_ =>
        {
            string? path = runtime.FilePicker.PickFolder(Settings.ServerDirectory);
            // CanEditServer is checked after the picker returns, so a server state change during
            // picking still blocks the edit. A new folder passes null to RefreshJars, which
            // selects the first jar there.
            if (path is null || !CanEditServer) return;
            Settings.ServerDirectory = path;
            RefreshJars(null);
            Raise(nameof(Settings));
        });
        BrowseJarCommand = new AsyncRelayCommand(async _ =>
        {
            if (!CanEditServer) return;
            string? path = runtime.FilePicker.PickFile(Localization["FileTypeJavaArchive"] + " (*.jar)|*.jar");
            if (path is null) return;
            IsBusy = true;
            try
            {
                // The imported jar is then selected by its returned path, and its file name is
                // shown as the status.
                PaperJarChoice imported = await PaperJarCatalog.ImportAsync(path, Settings.ServerDirectory);
                RefreshJars(imported.Path);
                Status = imported.FileName;
            }
            catch (Exception exception) { Status = exception.Message; }
            finally { IsBusy = false; }
        });
        BrowseJavaCommand = new RelayCommand(_ =>
        {
            string? path = runtime.FilePicker.PickFile(Localization["FileTypeJavaExecutable"] + " (java.exe)|java.exe");
            if (path is null) return;
            Settings.ServerJavaPath = path;
            Raise(nameof(Settings));
        });
        InstallCommand = new AsyncRelayCommand(_ => InstallAsync());
        ResetCommand = new AsyncRelayCommand(_ => ResetAsync());
        SaveCommand = new AsyncRelayCommand(async _ =>
        {
            if (!CanEditServer) return;
            IsBusy = true;
            try
            {
                // Java is prepared only when the jar file exists, and the returned path replaces
                // ServerJavaPath before the commit.
                if (File.Exists(Settings.ServerJarPath)) Settings.ServerJavaPath = await runtime.Minecraft.PrepareJavaAsync(Settings.ServerVersion, Settings.ServerJavaPath);
                CommitSettings();
                await runtime.SaveAsync();
                await runtime.Minecraft.RefreshStatusAsync();
                // IsBusy is cleared before Close because CanClose is false while busy.
                IsBusy = false;
                Close();
            }
            catch (Exception exception) { Status = exception.Message; }
            finally { IsBusy = false; }
        });
        runtime.Minecraft.StatusChanged += OnServerStatus;
        // Unsubscribing on Closed stops the runtime from raising status into a dialog that is
        // gone.
        Closed += (_, _) => runtime.Minecraft.StatusChanged -= OnServerStatus;
    }

    private void OnServerStatus(object? sender, ServiceStatus state)
    {
        // The "Resetting" state shows localized text instead of the service message.
        Status = state.State == "Resetting" ? Localization["ResettingServer"] : state.Message;
        Progress = state.Progress;
        Raise(nameof(CanEditServer));
    }

    private void RefreshJars(string? selected)
    {
        Jars.Clear();
        foreach (PaperJarChoice jar in PaperJarCatalog.List(Settings.ServerDirectory)) Jars.Add(jar);
        // The match ignores case, so "C:\S\A.JAR" selects "c:\s\a.jar"; a null selected path
        // matches nothing, so the first jar is used.
        SelectedJar = Jars.FirstOrDefault(jar => jar.Path.Equals(selected, StringComparison.OrdinalIgnoreCase)) ?? Jars.FirstOrDefault();
        // With no jars in the folder, a fixed default jar path inside the directory and its
        // version are assigned.
        if (SelectedJar is null)
        {
            Settings.ServerJarPath = Path.Combine(Settings.ServerDirectory, "paper-1.21.11-132.jar");
            Settings.ServerVersion = "1.21.11";
        }
        Raise(nameof(Settings));
    }

    /// <summary>
    /// Copies only the server fields; other runtime settings are not touched.
    /// </summary>
    private void CommitSettings()
    {
        ApplicationSettings target = _runtime.State.Settings;
        target.ServerDirectory = Settings.ServerDirectory;
        target.ServerJarPath = Settings.ServerJarPath;
        target.ServerVersion = Settings.ServerVersion;
        target.ServerJavaPath = Settings.ServerJavaPath;
        target.ServerWorldName = Settings.ServerWorldName;
        target.ServerWorldSeed = Settings.ServerWorldSeed;
        target.ServerPort = Settings.ServerPort;
        target.ServerXmsMb = Settings.ServerXmsMb;
        target.ServerXmxMb = Settings.ServerXmxMb;
        target.ServerMaxPlayers = Settings.ServerMaxPlayers;
        target.ServerOnlineMode = Settings.ServerOnlineMode;
        target.ServerMotd = Settings.ServerMotd;
    }

    private async Task InstallAsync()
    {
        if (!CanEditServer) return;
        IsBusy = true;
        try
        {
            // Committing first lets the install use the edited values; the Java path the install
            // settles on is then read back from the runtime settings.
            CommitSettings();
            await _runtime.Minecraft.InstallAsync(Settings.ServerDirectory, "1.21.11");
            Settings.ServerJavaPath = _runtime.State.Settings.ServerJavaPath;
            await _runtime.SaveAsync();
            RefreshJars(_runtime.State.Settings.ServerJarPath);
            Status = Localization["ServerReady"];
        }
        catch (Exception exception) { Status = exception.Message; }
        finally { IsBusy = false; }
    }

    private async Task ResetAsync()
    {
        // Without a dialog callback, no confirmation can be shown, so the reset does nothing.
        if (!CanEditServer || _showDialog is null) return;
        var confirmation = new ConfirmationDialogViewModel(Localization, Localization["ResetServer"], string.Format(Localization["ResetServerConfirm"], Settings.ServerDirectory), isDestructive: true);
        _showDialog(confirmation);
        // Editability is checked again after the await, because the server may have started while
        // the dialog was open.
        if (await confirmation.Result != true || !CanEditServer) return;
        IsBusy = true;
        Progress = 0;
        Status = Localization["ResettingServer"];
        try
        {
            CommitSettings();
            // Each progress report updates Progress; the runtime's resulting Java path, version
            // and port are then copied back into the edited settings.
            await _runtime.Minecraft.ResetAsync(new Progress<int>(value => Progress = value));
            Settings.ServerJavaPath = _runtime.State.Settings.ServerJavaPath;
            Settings.ServerVersion = _runtime.State.Settings.ServerVersion;
            Settings.ServerPort = _runtime.State.Settings.ServerPort;
            RefreshJars(_runtime.State.Settings.ServerJarPath);
            await _runtime.SaveAsync();
            Status = Localization["ServerResetComplete"];
        }
        catch
        {
            // On failure the edited settings are synced back from the runtime settings and saved
            // anyway; the exception message is dropped in favour of a generic status.
            Settings.ServerJavaPath = _runtime.State.Settings.ServerJavaPath;
            Settings.ServerVersion = _runtime.State.Settings.ServerVersion;
            RefreshJars(_runtime.State.Settings.ServerJarPath);
            await _runtime.SaveAsync();
            Status = Localization["ServerOperationFailed"];
        }
        finally { IsBusy = false; }
    }
}
