/*
 * Shows a live server console in a dialog and lets the user send commands and start or stop the
 * server. The dialog first copies the runtime's buffered console lines, then subscribes to new
 * lines and status changes. Those events are marshalled onto the UI thread before they touch bound
 * state. Closing the dialog removes both subscriptions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CybeRia.Core;
using CybeRia.Wpf.Services;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.ViewModels;

public sealed class ServerConsoleDialogViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;
    private string _commandText = string.Empty;
    private string _status;
    private bool _isServerRunning;
    private bool _isServerBusy;
    private string _serverBusyKey = "StartingServer";

    public ServerConsoleDialogViewModel(AppRuntime runtime) : base(runtime.Localization)
    {
        _runtime = runtime;
        // The initial status text and running flag are taken from the runtime's state when the
        // dialog opens.
        _status = runtime.Localization[runtime.Minecraft.IsRunning ? "ServerRunning" : "ServerStopped"];
        _isServerRunning = runtime.Minecraft.IsRunning;
        // Existing output is copied before subscribing, so lines that arrived earlier still
        // appear.
        foreach (string line in runtime.ServerConsole.Snapshot()) Lines.Add(line);
        // Sending is allowed only while the server runs and the command text is not blank.
        SendCommand = new(_ => SendAsync(), _ => IsServerRunning && !string.IsNullOrWhiteSpace(CommandText));
        ToggleServerCommand = new(_ => ToggleServerAsync());
        // Clearing empties both the runtime's shared buffer and this dialog's list.
        ClearCommand = new RelayCommand(_ => { runtime.ServerConsole.Clear(); Lines.Clear(); });
        runtime.ServerConsole.LineReceived += OnLineReceived;
        runtime.Minecraft.StatusChanged += OnStatusChanged;
        ObserveLocalization(OnLocalizationChanged);
        // Detaching on close stops the runtime's events from keeping this dialog alive and
        // updating it.
        Closed += (_, _) => Unsubscribe();
    }

    public ObservableCollection<string> Lines { get; } = new();
    public string CommandText { get => _commandText; set { if (Set(ref _commandText, value) && SendCommand is not null) SendCommand.NotifyCanExecuteChanged(); } }
    /// <summary>
    /// The stored value may be a key or raw text and is translated each time it is read.
    /// </summary>
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    /// <summary>
    /// A change in running state refreshes the start/stop label and rechecks whether sending is
    /// allowed.
    /// </summary>
    public bool IsServerRunning { get => _isServerRunning; private set { if (!Set(ref _isServerRunning, value)) return; Raise(nameof(ServerActionLabel)); SendCommand!.NotifyCanExecuteChanged(); } }
    public string ServerActionLabel => Localization[IsServerRunning ? "StopServer" : "StartServer"];
    public bool IsServerBusy { get => _isServerBusy; private set => Set(ref _isServerBusy, value); }
    public string ServerBusyLabel => Localization[_serverBusyKey];
    public AsyncRelayCommand SendCommand { get; }
    public AsyncRelayCommand ToggleServerCommand { get; }
    public ICommand ClearCommand { get; }

    private async Task SendAsync()
    {
        string command = CommandText.Trim();
        if (command.Length == 0) return;
        try
        {
            await _runtime.ServerConsole.SendAsync(command);
            // The text is cleared only after a successful send; on failure it stays and the
            // exception message becomes the status.
            CommandText = string.Empty;
            SendCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    private async Task ToggleServerAsync()
    {
        // Ignores repeated clicks while a start or stop is still in progress.
        if (IsServerBusy) return;
        _serverBusyKey = _runtime.Minecraft.IsRunning ? "StoppingServer" : "StartingServer";
        Raise(nameof(ServerBusyLabel));
        IsServerBusy = true;
        try
        {
            // Uses the runtime's live state rather than the cached flag to choose between stop and
            // start.
            if (_runtime.Minecraft.IsRunning) await _runtime.Minecraft.StopAsync();
            else await _runtime.Minecraft.StartAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            // Busy is cleared even after a failure; the running flag itself is updated by status
            // events.
            IsServerBusy = false;
        }
    }

    private void OnLineReceived(object? sender, string line)
    {
        Dispatch(() =>
        {
            // Keeps at most 1500 lines by dropping the oldest ones first.
            Lines.Add(line);
            while (Lines.Count > 1500) Lines.RemoveAt(0);
        });
    }

    private void OnStatusChanged(object? sender, ServiceStatus status)
    {
        Dispatch(() =>
        {
            Status = status.Message;
            // Counts as running if the event says "Running" or the runtime still reports running.
            IsServerRunning = status.State == "Running" || _runtime.Minecraft.IsRunning;
        });
    }

    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        Raise(nameof(ServerActionLabel));
        Raise(nameof(ServerBusyLabel));
    }

    private void Unsubscribe()
    {
        _runtime.ServerConsole.LineReceived -= OnLineReceived;
        _runtime.Minecraft.StatusChanged -= OnStatusChanged;
    }

    private static void Dispatch(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // Runs inline when there is no application dispatcher or the caller is already on the UI
        // thread. Otherwise it queues the action without blocking the event source.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
