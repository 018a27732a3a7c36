/*
 * View models for the catalog screens: cards for official and library plugins that add or remove
 * plugin files in the configured server folder, a world library dialog with one card per world,
 * and small display models for trigger options and gift cards. Each item view model holds the
 * shared AppRuntime and reads state, settings and plan limits from it. After a successful change,
 * each item awaits a refresh callback from its owner so the surrounding list can reload. Long
 * actions run through a busy guard that blocks overlapping runs, clears the old message and turns
 * any exception into a message on the card or dialog. Localized text is raised again on language
 * change through weak property-changed subscriptions to the runtime's localization object.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Infrastructure;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// Card for one official catalog plugin. Its install state is read from disk once in the
/// constructor and afterwards changes only through its own add and delete actions. Every real
/// change of install or busy state re-evaluates all three action commands.
/// </summary>
public sealed class OfficialPluginItemViewModel : ObservableObject
{
    private readonly AppRuntime _runtime;
    /// <summary>
    /// Supplied by the owning list and awaited as the last step of each successful action so the
    /// list reloads.
    /// </summary>
    private readonly Func<Task> _refresh;
    private bool _installed;
    private bool _isBusy;
    /// <summary>
    /// Stored in canonical form. The ErrorMessage getter translates it, so a message set under one
    /// language shows in the new one after a switch.
    /// </summary>
    private string _errorMessage = string.Empty;

    public OfficialPluginItemViewModel(OfficialPluginCatalogItem model, AppRuntime runtime, Func<Task> refresh)
    {
        Model = model;
        _runtime = runtime;
        _refresh = refresh;
        // The CanExecute predicates read the Can* properties, so NotifyActions must run whenever
        // one of their inputs changes.
        AddPluginCommand = new AsyncRelayCommand(_ => AddPluginAsync(), _ => CanAddPlugin);
        DeletePluginCommand = new AsyncRelayCommand(_ => DeletePluginAsync(), _ => CanDeletePlugin);
        AddPresetCommand = new AsyncRelayCommand(_ => AddPresetAsync(), _ => CanAddPreset);
        // Opens the plugin's details page through the shell. The slug is escaped so characters
        // such as spaces or slashes stay inside one path segment. A launch failure becomes the
        // card message instead of propagating.
        DetailsCommand = new RelayCommand(_ =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://welvinex.example/minecraft/plugin/" + Uri.EscapeDataString(Model.Slug) + "/") { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                ErrorMessage = exception.Message;
            }
        }, _ => !string.IsNullOrWhiteSpace(Model.Slug));
        // With no server folder or no file name the path is null, and the card starts as not
        // installed.
        var installed = InstalledPath();
        IsInstalled = installed is not null && File.Exists(installed);
        // An empty property name subscribes to every change on the localization object, and the
        // weak event manager does not keep this card alive through the subscription.
        PropertyChangedEventManager.AddHandler(runtime.Localization, OnLocalizationChanged, string.Empty);
    }

    public OfficialPluginCatalogItem Model { get; }
    public string Name => Model.Name;
    /// <summary>
    /// Empty catalog fields fall back to localized placeholders, which is why OnLocalizationChanged
    /// raises Description and ServerFileName again.
    /// </summary>
    public string Description => string.IsNullOrWhiteSpace(Model.Description) ? _runtime.Localization["PluginDescriptionPending"] : Model.Description;
    public string ImageSource => string.IsNullOrWhiteSpace(Model.ImageUrl) ? "/WELVINEX;component/Assets/SystemIcons/games.png" : Model.ImageUrl;
    public string ServerFileName => string.IsNullOrWhiteSpace(Model.FileName) ? _runtime.Localization["PluginFilePending"] : Model.FileName;
    public string Category => string.IsNullOrWhiteSpace(Model.Category) ? "Minecraft" : Model.Category;
    public string RequiredPlan => PlanPolicy.ForCode(Model.RequiredPlan).Code;
    /// <summary>
    /// An empty required plan is treated as the free code here and in ShowsPaidPlanIcon, while
    /// RequiredPlan passes the raw value to PlanPolicy.
    /// </summary>
    public string PlanAccent => PlanPolicy.ForCode(string.IsNullOrWhiteSpace(Model.RequiredPlan) ? "FREE" : Model.RequiredPlan).Accent;
    public int CommandCount => Model.Commands.Count;
    public string CommandCountText => string.Format(CultureInfo.CurrentCulture, _runtime.Localization["PluginCommandsCount"], CommandCount);
    /// <summary>
    /// Locked only when a plan is named and its rank is above the current plan's rank. For example,
    /// a required rank of 2 against a current rank of 1 locks the card; equal ranks do not.
    /// </summary>
    public bool IsPlanLocked => !string.IsNullOrWhiteSpace(Model.RequiredPlan) && PlanPolicy.ForCode(Model.RequiredPlan).Rank > _runtime.CurrentPlan.Rank;
    public bool ShowsPaidPlanIcon => PlanPolicy.ForCode(string.IsNullOrWhiteSpace(Model.RequiredPlan) ? "FREE" : Model.RequiredPlan).Rank > 0;
    public bool IsInstalled
    {
        get => _installed;
        // Set returns true only on an actual change, so writing the same value again raises
        // nothing.
        private set { if (Set(ref _installed, value)) NotifyActions(); }
    }
    public bool IsBusy
    {
        get => _isBusy;
        private set { if (Set(ref _isBusy, value)) NotifyActions(); }
    }
    public string ErrorMessage
    {
        get => _runtime.Localization.TranslateText(_errorMessage);
        private set => Set(ref _errorMessage, _runtime.Localization.CanonicalizeText(value));
    }
    public bool CanAddPlugin => !IsBusy && !IsInstalled && !IsPlanLocked && Model.HasJar;
    public bool CanDeletePlugin => !IsBusy && IsInstalled;
    /// <summary>
    /// With MaxPresets at 3 and three presets stored, this is false. AddPresetAsync repeats the
    /// count check inside the busy section and throws a plan-limit message.
    /// </summary>
    public bool CanAddPreset => !IsBusy && !IsPlanLocked && Model.HasPreset && _runtime.State.Presets.Count < _runtime.CurrentPlan.MaxPresets;
    public AsyncRelayCommand AddPluginCommand { get; }
    public AsyncRelayCommand DeletePluginCommand { get; }
    public AsyncRelayCommand AddPresetCommand { get; }
    public ICommand DetailsCommand { get; }

    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs args)
    {
        Raise(nameof(Description));
        Raise(nameof(ServerFileName));
        Raise(nameof(ErrorMessage));
    }

    /// <summary>
    /// Builds the full server path, then the plugins folder, then the file name. Path.GetFileName
    /// drops any folder part of the catalog name, so "x/y.jar" ends up as plugins/y.jar.
    /// </summary>
    private string? InstalledPath()
    {
        var directory = _runtime.State.Settings.ServerDirectory;
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(Model.FileName))
        {
            return null;
        }
        return Path.Combine(Path.GetFullPath(directory), "plugins", Path.GetFileName(Model.FileName));
    }

    /// <summary>
    /// The server-folder check runs before RunAsync, so this message appears without entering the
    /// busy state or clearing an earlier message.
    /// </summary>
    private async Task AddPluginAsync()
    {
        var destination = InstalledPath();
        if (destination is null)
        {
            ErrorMessage = _runtime.Localization["NoServerFolder"];
            return;
        }
        await RunAsync(async () =>
        {
            var directory = _runtime.State.Settings.ServerDirectory;
            var protectedPlugins = await _runtime.Plugins.LoadAsync();
            // File names of the library plugins are passed to both game calls as protected names.
            var protectedNames = protectedPlugins.Select(item => item.ServerFileName).ToArray();
            var officialPlugins = await _runtime.Account.LoadPluginCatalogAsync();
            // Gets games from the official catalog that are installed in the folder other than
            // this plugin.
            var others = await _runtime.OfficialPluginUpdates.InstalledGamesAsync(
                officialPlugins,
                directory,
                Model.Id,
                protectedNames);
            var replace = false;
            // Only a plugin in the GAME category, with other games installed, prompts the user. A
            // missing confirmation callback throws, and RunAsync shows that text. A null answer
            // cancels before installing, true passes the other games along with the install, and
            // false passes an empty list.
            if (others.Count > 0 && Model.Category.Equals("GAME", StringComparison.OrdinalIgnoreCase))
            {
                var confirmed = await (_runtime.ConfirmAsync?.Invoke(
                    _runtime.Localization["ReplaceGamesTitle"],
                    string.Format(
                        _runtime.Localization["ReplaceGamesPrompt"],
                        Model.Name,
                        string.Join(", ", others.Select(item => item.Name))))
                    ?? throw new InvalidOperationException("Confirmation is unavailable."));
                if (confirmed is null)
                {
                    return;
                }
                replace = confirmed.Value;
            }
            await _runtime.OfficialPluginUpdates.InstallGameAsync(
                Model,
                directory,
                replace ? others : Array.Empty<InstalledOfficialGame>(),
                protectedNames);
            // Set before the entitlement refresh and the list reload, so a failure in those later
            // steps still leaves the card marked installed, with the error shown.
            IsInstalled = true;
            _runtime.Analytics.Track("plugin:" + Model.Id);
            if (Model.SecurityEnabled)
            {
                await _runtime.Account.RefreshPluginEntitlementAsync(_runtime.State.Settings.ServerDirectory);
            }
            await _refresh();
        });
    }

    /// <summary>
    /// The file is deleted only if it exists, so removing an already-missing file still clears the
    /// entitlement and marks the card as not installed.
    /// </summary>
    private async Task DeletePluginAsync()
    {
        await RunAsync(async () =>
        {
            var destination = InstalledPath();
            if (destination is not null && File.Exists(destination))
            {
                File.Delete(destination);
            }
            if (Model.SecurityEnabled)
            {
                await _runtime.Account.ClearPluginEntitlementAsync(Model.Id, _runtime.State.Settings.ServerDirectory);
            }
            IsInstalled = false;
            await _refresh();
        });
    }

    private async Task AddPresetAsync()
    {
        await RunAsync(async () =>
        {
            // Runs again at execution time. The message is formatted with the invariant culture
            // and the current plan code.
            if (_runtime.State.Presets.Count >= _runtime.CurrentPlan.MaxPresets)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    _runtime.Localization["PlanLimitReached"],
                    _runtime.CurrentPlan.Code));
            }
            var current = _runtime.Localization.Language;
            // Uses the display name of the current language when one is listed; otherwise it uses
            // the raw language code.
            var name = _runtime.Localization.Languages.FirstOrDefault(item => item.Code == current)?.DisplayName ?? current;
            // Asks whether the preset should use the current UI language. A null answer returns
            // before anything is downloaded.
            var wantsTranslation = await (_runtime.ConfirmAsync?.Invoke(
                _runtime.Localization["PresetLanguageTitle"],
                string.Format(_runtime.Localization["PresetLanguagePrompt"], name))
                ?? throw new InvalidOperationException("Confirmation is unavailable."));
            if (wantsTranslation is null)
            {
                return;
            }
            // A GUID in N format (32 hex digits, no hyphens) makes each temp package name unique,
            // so repeated adds do not reuse a file.
            var path = Path.Combine(Path.GetTempPath(), $"WELVINEX-{Model.Id}-{Guid.NewGuid():N}.welvinex-preset");
            try
            {
                await _runtime.Account.DownloadPluginPresetAsync(Model.Id, path);
                var imported = await _runtime.PresetPackages.ImportAsync(path);
                // A yes answer applies the current language code and a no answer applies English.
                PresetFunctionLocalization.Apply(imported, wantsTranslation.Value ? current : "en");
                var changes = await _runtime.PrepareImportedPresetAsync(imported);
                // The name fallback comes after PrepareImportedPresetAsync, so that step sees the
                // name exactly as it came from the package.
                if (string.IsNullOrWhiteSpace(imported.Name))
                {
                    imported.Name = Model.Name;
                }
                _runtime.State.Presets.Add(imported);
                imported.AnalyticsSource = Model.Id;
                // The new preset becomes both the active and the dashboard preset. State is saved
                // before listeners are notified and the list refreshes.
                _runtime.State.ActivePresetId = imported.Id;
                _runtime.State.LastDashboardPresetId = imported.Id;
                _runtime.ReportImportedPreset(imported, changes);
                await _runtime.SaveAsync();
                _runtime.NotifyPresetsChanged();
                await _refresh();
            }
            finally
            {
                // Runs whether the download and import succeed or throw, so the temp package is
                // removed in both cases.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        });
    }

    /// <summary>
    /// Busy guard shared by the three actions. A call made while busy returns without running, and
    /// the previous message is cleared. Any exception becomes ErrorMessage, and IsBusy is reset in
    /// finally so the commands enable again.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void NotifyActions()
    {
        Raise(nameof(CanAddPlugin));
        Raise(nameof(CanDeletePlugin));
        Raise(nameof(CanAddPreset));
        // The null-conditional calls allow this to run before the commands exist. In the
        // constructor the commands are created before IsInstalled is first set.
        AddPluginCommand?.NotifyCanExecuteChanged();
        DeletePluginCommand?.NotifyCanExecuteChanged();
        AddPresetCommand?.NotifyCanExecuteChanged();
    }
}

/// <summary>
/// Card for a library plugin. Installing and removing go through the runtime's plugin service, and
/// the two commands are mutually exclusive on IsInstalled.
/// </summary>
public sealed class PluginItemViewModel : ObservableObject
{
    private readonly AppRuntime _runtime;
    private readonly Func<Task> _refresh;
    private bool _installed;
    private string _errorMessage = string.Empty;

    public PluginItemViewModel(PluginLibraryItem model, AppRuntime runtime, Func<Task> refresh)
    {
        Model = model;
        _runtime = runtime;
        _refresh = refresh;
        AddCommand = new AsyncRelayCommand(_ => AddAsync(), _ => !IsInstalled);
        DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => IsInstalled);
        // The initial state comes from the plugin service, using the configured server folder.
        IsInstalled = runtime.Plugins.IsInstalled(model, runtime.State.Settings.ServerDirectory);
        PropertyChangedEventManager.AddHandler(runtime.Localization, OnLocalizationChanged, string.Empty);
    }

    public PluginLibraryItem Model { get; }
    public string Name => Model.Name;
    public string Description => Model.Description;
    public string IllustrationPath => Model.IllustrationPath;
    public string ServerFileName => Model.ServerFileName;
    public bool IsInstalled
    {
        get => _installed;
        private set
        {
            // Both labels and both commands depend on this flag, so an actual change raises the
            // labels again and re-evaluates the commands.
            if (Set(ref _installed, value))
            {
                Raise(nameof(ActionLabel));
                Raise(nameof(StatusLabel));
                AddCommand.NotifyCanExecuteChanged();
                DeleteCommand.NotifyCanExecuteChanged();
            }
        }
    }
    public string ActionLabel => _runtime.Localization[IsInstalled ? "RemoveFromServer" : "AddToServer"];
    public string StatusLabel => _runtime.Localization[IsInstalled ? "Installed" : "NotInstalled"];
    public string ErrorMessage
    {
        get => _runtime.Localization.TranslateText(_errorMessage);
        private set => Set(ref _errorMessage, _runtime.Localization.CanonicalizeText(value));
    }
    public AsyncRelayCommand AddCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }

    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs args)
    {
        Raise(nameof(ActionLabel));
        Raise(nameof(StatusLabel));
        Raise(nameof(ErrorMessage));
    }

    /// <summary>
    /// Clears the old message first. On failure, IsInstalled keeps its previous value and the
    /// exception text is shown.
    /// </summary>
    private async Task AddAsync()
    {
        try
        {
            ErrorMessage = string.Empty;
            await _runtime.Plugins.InstallAsync(Model, _runtime.State.Settings.ServerDirectory);
            IsInstalled = true;
            await _refresh();
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Mirrors AddAsync. IsInstalled becomes false only after the service call returns without
    /// throwing.
    /// </summary>
    private async Task DeleteAsync()
    {
        try
        {
            ErrorMessage = string.Empty;
            await _runtime.Plugins.RemoveFromServerAsync(Model, _runtime.State.Settings.ServerDirectory);
            IsInstalled = false;
            await _refresh();
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
    }
}

/// <summary>
/// Dialog for the world library. It lists worlds as WorldItemViewModel cards, imports or creates
/// worlds from the name, folder and image fields, and rebuilds the whole list from the world
/// service after every successful action.
/// </summary>
public sealed class WorldSettingsDialogViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;
    private string _name;
    private string _folderPath = string.Empty;
    private string _imagePath = string.Empty;
    private string _status = string.Empty;
    private bool _isBusy;

    public WorldSettingsDialogViewModel(AppRuntime runtime)
        : base(runtime.Localization)
    {
        _runtime = runtime;
        // Starts with a fixed default name that the user can edit.
        _name = "h2";
        // A cancelled picker returns null, and the ?? keeps the current value.
        BrowseFolderCommand = new RelayCommand(_ => FolderPath = runtime.FilePicker.PickFolder(FolderPath) ?? FolderPath);
        // The filter is the localized label, a pipe, then the semicolon-separated patterns, in the
        // standard file-dialog filter format.
        BrowseImageCommand = new RelayCommand(_ => ImagePath = runtime.FilePicker.PickFile(
            Localization["FileTypeImagesAndGif"] + "|*.png;*.jpg;*.jpeg;*.webp;*.gif") ?? ImagePath);
        OpenLibraryCommand = new RelayCommand(_ =>
        {
            // Creates the library root first so that it exists before the shell is asked to open
            // it.
            Directory.CreateDirectory(runtime.Worlds.RootDirectory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(runtime.Worlds.RootDirectory) { UseShellExecute = true });
        });
        ImportCommand = new AsyncRelayCommand(_ => ImportAsync(), _ => !IsBusy);
        CreateCommand = new AsyncRelayCommand(_ => CreateAsync(), _ => !IsBusy);
        // Summary uses a localized format string, so it is raised again when the language changes.
        ObserveLocalization((_, _) => Raise(nameof(Summary)));
        // Loading starts without being awaited. The constructor returns with Items empty, and
        // Summary is raised once the list is filled.
        _ = LoadAsync();
    }

    public ObservableCollection<WorldItemViewModel> Items { get; } = new();
    public string Name { get => _name; set => Set(ref _name, value); }
    public string FolderPath { get => _folderPath; set => Set(ref _folderPath, value); }
    public string ImagePath { get => _imagePath; set => Set(ref _imagePath, value); }
    public string Status
    {
        get => Localization.TranslateText(_status);
        private set => SetLocalized(ref _status, value);
    }
    /// <summary>
    /// Writes straight into the shared settings and starts a save without awaiting it. The
    /// comparison skips both when the value is unchanged.
    /// </summary>
    public bool SaveWorldProgressOnSwitch
    {
        get => _runtime.State.Settings.SaveWorldProgressOnSwitch;
        set
        {
            if (_runtime.State.Settings.SaveWorldProgressOnSwitch != value)
            {
                _runtime.State.Settings.SaveWorldProgressOnSwitch = value;
                Raise(nameof(SaveWorldProgressOnSwitch));
                _ = _runtime.SaveAsync();
            }
        }
    }
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value))
            {
                return;
            }
            ImportCommand.NotifyCanExecuteChanged();
            CreateCommand.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// Formats the total count and the selected count; for example, four worlds with one active
    /// give the arguments 4 and 1.
    /// </summary>
    public string Summary => string.Format(
        CultureInfo.CurrentCulture,
        Localization["WorldLibrarySummary"],
        Items.Count,
        Items.Count(item => item.IsSelected));
    public RelayCommand BrowseFolderCommand { get; }
    public RelayCommand BrowseImageCommand { get; }
    public RelayCommand OpenLibraryCommand { get; }
    public AsyncRelayCommand ImportCommand { get; }
    public AsyncRelayCommand CreateCommand { get; }

    /// <summary>
    /// Replaces every card instead of updating them in place, so after any action each card reads
    /// the selected world id again.
    /// </summary>
    private async Task LoadAsync()
    {
        var items = await _runtime.Worlds.LoadAsync();
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(new WorldItemViewModel(item, _runtime, SelectAsync, DeleteAsync));
        }
        Raise(nameof(Summary));
    }

    private async Task ImportAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _runtime.Worlds.ImportAsync(Name, FolderPath, ImagePath);
            Status = Localization["WorldImported"];
            // Folder and image are cleared after an import, while the name stays for the next one.
            FolderPath = ImagePath = string.Empty;
            await LoadAsync();
        });
    }

    private async Task CreateAsync()
    {
        await RunBusyAsync(async () =>
        {
            var item = await _runtime.Worlds.CreateAsync(Name, ImagePath);
            Status = string.Format(CultureInfo.CurrentCulture, Localization["WorldCreated"], item.Seed);
            ImagePath = string.Empty;
            await LoadAsync();
        });
    }

    /// <summary>
    /// Passed to each card as its select callback. Activation gets the shared settings, and state
    /// is saved before the status and the list refresh.
    /// </summary>
    private async Task SelectAsync(WorldLibraryItem item)
    {
        await RunBusyAsync(async () =>
        {
            await _runtime.Worlds.ActivateAsync(item, _runtime.State.Settings, _runtime.Minecraft);
            await _runtime.SaveAsync();
            Status = string.Format(CultureInfo.CurrentCulture, Localization["WorldSelected"], item.Name);
            await LoadAsync();
        });
    }

    /// <summary>
    /// Passed to each card as its delete callback. The service receives the selected world id and
    /// the server folder along with the item.
    /// </summary>
    private async Task DeleteAsync(WorldLibraryItem item)
    {
        await RunBusyAsync(async () =>
        {
            await _runtime.Worlds.DeleteAsync(
                item,
                _runtime.State.Settings.SelectedWorldId,
                CancellationToken.None,
                _runtime.State.Settings.ServerDirectory);
            Status = string.Format(CultureInfo.CurrentCulture, Localization["WorldDeleted"], item.Name);
            await LoadAsync();
        });
    }

    /// <summary>
    /// Same guard as the plugin card: overlapping calls return at once, errors end up in Status,
    /// and IsBusy is cleared in finally so both commands enable again.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        Status = string.Empty;
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>
/// Card for one stored world. Select and delete run through callbacks owned by the dialog, which
/// puts them through its busy guard.
/// </summary>
public sealed class WorldItemViewModel : ObservableObject
{
    private readonly AppRuntime _runtime;
    private readonly Func<WorldLibraryItem, Task> _select;
    private readonly Func<WorldLibraryItem, Task> _delete;

    public WorldItemViewModel(
        WorldLibraryItem model,
        AppRuntime runtime,
        Func<WorldLibraryItem, Task> select,
        Func<WorldLibraryItem, Task> delete)
    {
        Model = model;
        _runtime = runtime;
        _select = select;
        _delete = delete;
        // Both commands are disabled for the active world, so it can be neither selected again nor
        // deleted from its card.
        SelectCommand = new AsyncRelayCommand(_ => _select(Model), _ => !IsSelected);
        DeleteCommand = new AsyncRelayCommand(_ => _delete(Model), _ => !IsSelected);
        PropertyChangedEventManager.AddHandler(runtime.Localization, OnLocalizationChanged, string.Empty);
    }

    public WorldLibraryItem Model { get; }
    public string Name => Model.Name;
    public string IllustrationSource => string.IsNullOrWhiteSpace(Model.IllustrationPath)
        ? "pack://application:,,,/WELVINEX;component/Assets/logo.png"
        : Model.IllustrationPath;
    /// <summary>
    /// A seed marks a generated world; without one, the label reads as an imported world.
    /// </summary>
    public string SeedLabel => Model.Seed is { } value
        ? string.Format(CultureInfo.CurrentCulture, _runtime.Localization["WorldSeedValue"], value)
        : _runtime.Localization["ImportedWorld"];
    /// <summary>
    /// A size of zero or less shows a not-generated label instead of a byte count.
    /// </summary>
    public string SizeLabel => Model.SizeBytes > 0
        ? FormatBytes(Model.SizeBytes)
        : _runtime.Localization["WorldNotGenerated"];
    /// <summary>
    /// Case-insensitive id match against the selected world in settings.
    /// </summary>
    public bool IsSelected => Model.Id.Equals(
        _runtime.State.Settings.SelectedWorldId,
        StringComparison.OrdinalIgnoreCase);
    public string StatusLabel => _runtime.Localization[IsSelected ? "ActiveWorld" : "StoredWorld"];
    public AsyncRelayCommand SelectCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }

    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs args)
    {
        Raise(nameof(SeedLabel));
        Raise(nameof(SizeLabel));
        Raise(nameof(StatusLabel));
    }

    /// <summary>
    /// Uses 1024-based units with up to two decimals, formatted in the current culture. For
    /// example, 1,536 bytes gives 1.5 KB, 5,242,880 gives 5 MB, and 1,073,741,824 gives 1 GB.
    /// Negative input is clamped to 0 KB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
        }
        if (bytes >= 1024L * 1024)
        {
            return $"{bytes / (1024.0 * 1024):0.##} MB";
        }
        return $"{Math.Max(0, bytes) / 1024.0:0.##} KB";
    }
}

/// <summary>
/// Option in a trigger picker. The label is looked up by key on each read, while the icon path,
/// plan lock and required plan are fixed at construction.
/// </summary>
public sealed class TriggerOptionViewModel : ObservableObject
{
    private readonly LocalizationManager _localization;
    private bool _isSelected;

    public TriggerOptionViewModel(
        string key,
        string labelKey,
        string iconFile,
        LocalizationManager localization,
        bool planLocked = false,
        string requiredPlan = "")
    {
        Key = key;
        LabelKey = labelKey;
        IconSource = "pack://application:,,,/WELVINEX;component/Assets/SystemIcons/" + iconFile;
        _localization = localization;
        IsPlanLocked = planLocked;
        RequiredPlan = requiredPlan;
        PropertyChangedEventManager.AddHandler(localization, OnLocalizationChanged, string.Empty);
    }

    public string Key { get; }
    public string LabelKey { get; }
    public string Label => _localization[LabelKey];
    public string IconSource { get; }
    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
    public bool IsPlanLocked { get; }
    /// <summary>
    /// Inverse of IsPlanLocked, exposed so bindings need no converter.
    /// </summary>
    public bool IsAvailable => !IsPlanLocked;
    public string RequiredPlan { get; }
    /// <summary>
    /// Accent for the plan code as given; the default empty string goes to PlanPolicy unchanged.
    /// </summary>
    public string RequiredPlanAccent => PlanPolicy.ForCode(RequiredPlan).Accent;

    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs args) => Raise(nameof(Label));
}

/// <summary>
/// Display model for a gift card. The used flag is fixed at construction, while selection can
/// change and raises notification.
/// </summary>
public sealed class GiftCardViewModel : ObservableObject
{
    private bool _isSelected;

    public GiftCardViewModel(GiftCatalogItem model, bool isUsed)
    {
        Model = model;
        IsUsed = isUsed;
    }

    public GiftCatalogItem Model { get; }
    public string Name => Model.Name;
    public int Coins => Model.Coins;
    /// <summary>
    /// Adds thousands separators for the current culture; for example, 12500 shows as 12,500 under
    /// English.
    /// </summary>
    public string CoinLabel => Model.Coins.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    public int? Id => Model.Id;
    /// <summary>
    /// Uses the catalog image when the model reports one, otherwise a bundled gift icon.
    /// </summary>
    public string ImageSource => Model.HasImage
        ? Model.ImageUrl
        : "pack://application:,,,/WELVINEX;component/Assets/SystemIcons/gifticon.png";
    public bool IsUsed { get; }
    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

/// <summary>
/// One row of gift cards; the list passed in is exposed as it is.
/// </summary>
public sealed class GiftRowViewModel(IReadOnlyList<GiftCardViewModel> items)
{
    public IReadOnlyList<GiftCardViewModel> Items { get; } = items;
}
