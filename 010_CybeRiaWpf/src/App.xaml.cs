/*
 * Starts the WPF application. Velopack's hook runs first, then saved state is loaded to pick the
 * language. A startup window shows progress while an update check runs, and only then are the
 * runtime and the main window built. Startup and dispatcher errors go through one error dialog at
 * a time, and the runtime is disposed once, on exit.
 */
using System.Windows;
using System.Runtime;
using CybeRia.Infrastructure;
using CybeRia.Wpf.Services;
using Velopack;

namespace CybeRia.Wpf;

public partial class App : Application
{
    private AppRuntime? _runtime;
    private Task? _shutdownTask;
    private bool _showingError;

    [STAThread]
    private static void Main(string[] args)
    {
        // Runs before any WPF object is created, so Velopack's install and update hooks are
        // handled before any window exists.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            ShowErrorDialog(args.Exception.Message);
            args.Handled = true;
        };

        StartupWindow? startupWindow = null;
        try
        {
            var stateStore = new JsonStateStore();
            var loadedState = await stateStore.LoadAsync();
            var localization = new LocalizationManager(loadedState.Settings.Language);
            startupWindow = new StartupWindow(localization);
            startupWindow.UpdateStatus(localization["StartupStarting"]);
            startupWindow.Show();
            // Waits until the dispatcher is idle so the startup window is drawn before the update
            // check begins.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            var updateService = new AppUpdateService();
            // Exits when an update was applied or when the user closed the startup window during
            // the check.
            if (await updateService.CheckAndApplyAsync(startupWindow) || !startupWindow.IsVisible)
            {
                Shutdown();
                return;
            }

            startupWindow.UpdateStatus(localization["StartupPreparing"]);
            _runtime = new AppRuntime(stateStore, loadedState, localization, new WindowsFilePicker());
            await _runtime.InitializeAsync();
            startupWindow.UpdateStatus(localization["StartupOpening"]);
            var window = new MainWindow
            {
                DataContext = new CybeRia.Wpf.ViewModels.ShellViewModel(_runtime)
            };
            MainWindow = window;
            window.Show();
            startupWindow?.Close();
        }
        catch (Exception exception)
        {
            // The splash closes only after the error was shown: closing the last window first
            // would start the shutdown before the error dialog could stay up.
            ShowErrorDialog(exception.Message);
            startupWindow?.Close();
            Shutdown(-1);
        }
    }

    private void ShowErrorDialog(string message)
    {
        // Blocks a second dialog, for example when another unhandled exception arrives while one
        // is already open.
        if (_showingError)
        {
            return;
        }

        _showingError = true;
        try
        {
            var errorWindow = new GameErrorWindow(message, _runtime?.Localization);
            // Only a visible main window becomes the owner; during startup the error window stands
            // alone.
            if (MainWindow is { IsVisible: true })
            {
                errorWindow.Owner = MainWindow;
            }

            errorWindow.ShowDialog();
        }
        finally
        {
            _showingError = false;
        }
    }

    public Task ShutdownRuntimeAsync()
    {
        // Repeated calls return the same task, so the runtime is never disposed twice.
        if (_shutdownTask is not null)
        {
            return _shutdownTask;
        }

        var runtime = _runtime;
        _runtime = null;
        _shutdownTask = runtime is null
            ? Task.CompletedTask
            : Task.Run(async () =>
            {
                await runtime.DisposeAsync().ConfigureAwait(false);
            });
        return _shutdownTask;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            ShutdownRuntimeAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // Shutdown failures are ignored while the process exits.
        }

        base.OnExit(e);
    }
}
