using System.Windows.Interop;
using Velopack;
using Windows.Services.Store;

namespace CybeRia.Wpf.Services;

/// <summary>
/// Checks for a new version while the startup window shows. Store installs update through the
/// Microsoft Store, website installs (an Update.exe beside the app folder) through Velopack; other
/// runs have nothing to update. Returns true when the process is about to restart or exit.
/// </summary>
public sealed class AppUpdateService
{
    private const string StorePackageName = "WelviNex.WELVINEX";
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(15);

    /// <summary>The Velopack feed of website installs; the setting CYBERIA_UPDATE_URL overrides it.</summary>
    public static string UpdateFeedUrl { get; } =
        Environment.GetEnvironmentVariable("CYBERIA_UPDATE_URL") is { Length: > 0 } url
            ? url
            : "https://updates.example/cyberia";

    public async Task<bool> CheckAndApplyAsync(StartupWindow window)
    {
        try
        {
            if (IsStoreInstall())
            {
                return await CheckStoreAsync(window) == StoreUpdateOutcome.Completed;
            }

            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "..", "Update.exe")))
            {
                return await CheckVelopackAsync(window);
            }
        }
        catch (Exception)
        {
            // An update that cannot be checked never stops the start.
        }

        return false;
    }

    private static bool IsStoreInstall()
    {
        // Package.Current throws when the app runs unpackaged.
        try
        {
            return global::Windows.ApplicationModel.Package.Current.Id.Name == StorePackageName;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<StoreUpdateOutcome> CheckStoreAsync(StartupWindow window)
    {
        var localization = window.Localization;
        var context = StoreContext.GetDefault();
        // The Store shows its own dialogs, which need the owner window of a desktop app.
        WinRT.Interop.InitializeWithWindow.Initialize(context, new WindowInteropHelper(window).EnsureHandle());
        window.UpdateStatus(localization["StoreUpdateQueued"]);
        var updates = await context.GetAppAndOptionalStorePackageUpdatesAsync().AsTask().WaitAsync(CheckTimeout);
        if (updates.Count == 0)
        {
            return StoreUpdateOutcome.Deferred;
        }

        window.UpdateStatus(localization["StoreUpdateManagedByWindows"]);
        var operation = context.RequestDownloadAndInstallStorePackageUpdatesAsync(updates);
        operation.Progress = (_, status) => window.UpdateStatus(status.PackageUpdateState switch
        {
            StorePackageUpdateState.Pending => localization["StoreUpdateQueued"],
            StorePackageUpdateState.Downloading => $"{localization["StoreUpdateDownloading"]} {status.PackageDownloadProgress:P0}",
            StorePackageUpdateState.Deploying => localization["StoreUpdateDeploying"],
            _ => localization["StoreUpdateManagedByWindows"],
        });
        var result = await operation;
        return result.OverallState switch
        {
            StorePackageUpdateState.Completed => StoreUpdateOutcome.Completed,
            StorePackageUpdateState.Canceled or StorePackageUpdateState.ErrorLowBattery
                or StorePackageUpdateState.ErrorWiFiRecommended or StorePackageUpdateState.ErrorWiFiRequired => StoreUpdateOutcome.Deferred,
            _ => StoreUpdateOutcome.Failed,
        };
    }

    private static async Task<bool> CheckVelopackAsync(StartupWindow window)
    {
        var manager = new UpdateManager(UpdateFeedUrl);
        if (!manager.IsInstalled)
        {
            return false;
        }

        using var timeout = new CancellationTokenSource(CheckTimeout);
        var update = await manager.CheckForUpdatesAsync().WaitAsync(timeout.Token);
        if (update is null)
        {
            return false;
        }

        await manager.DownloadUpdatesAsync(update, percent => window.UpdateStatus($"{percent}%"));
        manager.ApplyUpdatesAndRestart(update);
        return true;
    }
}
