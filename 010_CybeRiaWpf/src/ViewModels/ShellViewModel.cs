/*
 * Drives the main window. It owns the current page, a stack of modal dialogs, the sign-in gate,
 * and the account and plan display. Runtime events are moved onto the UI thread through Dispatch,
 * and account and session events lead into RefreshAccount. That method re-raises bindings,
 * re-checks page access and closes the top dialog when the plan code changes. Closing a dialog
 * returns to the one beneath it, and queued after-login news popups are shown one at a time
 * whenever no dialog is open. Pages other than the dashboard are built on first access.
 * OnPresented starts background loading and the announcement check once the window is shown.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class ShellViewModel : LocalizedViewModel
{
    private readonly AppRuntime _runtime;
    private readonly EmbeddedStudios _studios;
    private string _currentPageKey = "Dashboard";
    private object _currentPage;
    private DialogViewModel? _dialog;
    private bool _accountRequired;
    private bool _loginBusy;
    private string _loginError = string.Empty;
    private readonly RelayCommand _navigateCommand;
    private readonly AsyncRelayCommand _googleLoginCommand;
    private readonly System.Windows.Threading.DispatcherTimer _planCountdownTimer;
    /// <summary>
    /// Plan code seen at the last RefreshAccount. The timer and RefreshAccount compare it
    /// case-insensitively with the runtime's current plan to detect a plan change.
    /// </summary>
    private string _lastPlanCode;
    /// <summary>
    /// Dialogs hidden beneath the current one, most recent on top. One is popped back into Dialog
    /// whenever the current dialog closes.
    /// </summary>
    private readonly Stack<DialogViewModel> _dialogHistory = new();
    /// <summary>
    /// News items waiting to be shown as popups, in load order. They are cleared when the account
    /// is signed out.
    /// </summary>
    private readonly Queue<NewsCatalogItem> _announcements = new();
    /// <summary>
    /// Makes the news fetch run once per signed-in session. It is set before the load is awaited so
    /// overlapping calls do not queue items twice, and RefreshAccount resets it on sign-out.
    /// </summary>
    private bool _announcementChecked;

    public ShellViewModel(AppRuntime runtime, string? standaloneVoiceData = null)
        : base(runtime.Localization)
    {
        _runtime = runtime;
        _studios = new(runtime, standaloneVoiceData);
        // Lets runtime code ask for confirmation from any thread. The dialog is opened on the UI
        // dispatcher, and the caller awaits the dialog's Result.
        runtime.ConfirmAsync = async (title, message) =>
        {
            var dialog = new ConfirmationDialogViewModel(Localization, title, message);
            await Application.Current.Dispatcher.InvokeAsync(() => OpenDialog(dialog));
            return await dialog.Result;
        };
        Dashboard = new(runtime, OpenDialog, true);
        _currentPage = Dashboard;
        // The sign-in gate and error start from the account state at construction. Later changes
        // only arrive through RefreshAccount.
        _accountRequired = !runtime.Account.Current.IsAuthenticated;
        _loginError = runtime.Account.Current.LastError;
        _lastPlanCode = runtime.CurrentPlan.Code;
        _navigateCommand = new(Navigate, CanNavigate);
        _googleLoginCommand = new(_ => LoginAsync());
        CloseDialogCommand = new RelayCommand(_ => CloseDialog());
        SignOutCommand = new AsyncRelayCommand(_ => runtime.Account.SignOutAsync());
        OpenAccountCommand = new RelayCommand(_ => OpenDialog(new AccountDialogViewModel(Plans, () => runtime.Account.SignOutAsync())));
        // Background-priority timer that ticks every minute. It keeps remaining-time texts current
        // and notices an expiry that changes the plan code even when no account event fires.
        _planCountdownTimer = new(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        _planCountdownTimer.Tick += (_, _) =>
        {
            // A plan code that differs from the last seen one, for example after expiry, gets the
            // full account refresh and not just the text updates.
            if (!_lastPlanCode.Equals(_runtime.CurrentPlan.Code, StringComparison.OrdinalIgnoreCase)) RefreshAccount();
            Raise(nameof(PlanRemainingText));
            Raise(nameof(PlanExpiryExactText));
            // The plans page is refreshed only if it has been created.
            _plans?.RefreshTime();
        };
        _planCountdownTimer.Start();
        // These handlers may be raised off the UI thread, so each goes through Dispatch before
        // touching bindable state.
        Dashboard.AccountChanged += (_, _) => Dispatch(RefreshTikTokProfile);
        ObserveLocalization((_, _) =>
        {
            Raise(nameof(AccountName));
            Raise(nameof(AccountIdentity));
            RefreshTikTokProfile();
            Raise(nameof(PlanExpiryText));
            Raise(nameof(PlanExpiryExactText));
            Raise(nameof(PlanRemainingText));
        });
        runtime.Account.AccountChanged += (_, _) => Dispatch(RefreshAccount);
        runtime.PresetsChanged += (_, _) => Dispatch(() => { Dashboard.RefreshPreset(); _presets?.Refresh(); });
        // RefreshAccount runs first, and the session-expired message then overwrites whatever
        // LoginError it filled in from LastError.
        runtime.Account.AuthenticationRequired += (_, _) => Dispatch(() => { RefreshAccount(); LoginError = Localization["SessionExpired"]; });
    }

    public event System.EventHandler? WinHotkeysChanged;
    /// <summary>
    /// Reads the increase and decrease hotkey names from the state's win-count overlay widget on
    /// every access, so edits made on the overlays page apply at once.
    /// </summary>
    public (string increase, string decrease) WinCountHotkeys
    {
        get
        {
            var widget = _runtime.State.EnsureOverlayWidget("win-count");
            return (widget.IncreaseHotkey, widget.DecreaseHotkey);
        }
    }

    private OverlaysViewModel CreateOverlays()
    {
        var overlays = new OverlaysViewModel(_runtime, OpenDialog, true);
        // Re-raises the overlays page's hotkey change from the shell, so listeners need not wait
        // for that page to be created.
        overlays.WinHotkeysChanged += (_, _) => WinHotkeysChanged?.Invoke(this, EventArgs.Empty);
        return overlays;
    }
    /// <summary>
    /// The count changes immediately. Saving is started without being awaited, so a failed save is
    /// not observed here.
    /// </summary>
    public void ChangeWinCount(int delta) { _runtime.OverlayHub.ChangeWinCount(delta); _ = _runtime.SaveAsync(); }

    public string MediaSecurityNotice => _runtime.MediaSecurityNotice;
    public bool HasMediaSecurityNotice => !string.IsNullOrWhiteSpace(MediaSecurityNotice);
    public DashboardViewModel Dashboard { get; }
    private PresetsViewModel? _presets;
    /// <summary>
    /// Built on first access. Refresh calls elsewhere use the backing fields with ?., so pages
    /// never opened are not built just to be refreshed.
    /// </summary>
    public PresetsViewModel Presets => _presets ??= new PresetsViewModel(_runtime, OpenDialog, Dashboard.RefreshPreset, deferPresentation: true);
    private OverlaysViewModel? _overlays;
    public OverlaysViewModel Overlays => _overlays ??= CreateOverlays();
    private PlanViewModel? _plans;
    public PlanViewModel Plans => _plans ??= new PlanViewModel(_runtime, OpenDialog, enablePurchaseActions: true);
    private NewsViewModel? _news;
    public NewsViewModel News => _news ??= new NewsViewModel(_runtime);

    public object CurrentPage { get => _currentPage; private set => Set(ref _currentPage, value); }
    public string CurrentPageKey { get => _currentPageKey; private set => Set(ref _currentPageKey, value); }
    public DialogViewModel? Dialog
    {
        get => _dialog;
        private set
        {
            // Set returns true only on an actual change, so the dependent properties are raised
            // only then.
            if (Set(ref _dialog, value))
            {
                Raise(nameof(HasDialog));
                Raise(nameof(HasBlockingOverlay));
                Raise(nameof(DialogAccent));
            }
        }
    }
    public bool HasDialog => Dialog is not null;
    /// <summary>
    /// Overlay dialogs share one accent, server and plugin dialogs another, and alerts and news
    /// popups a third. Every other dialog and no dialog at all use the default.
    /// </summary>
    public string DialogAccent => Dialog switch
    {
        OverlaySettingsDialogViewModel or OverlayCustomizeDialogViewModel or OverlayEventDialogViewModel or OverlayEventPickerDialogViewModel => "#B84CFF",
        ServerSettingsDialogViewModel or ServerConsoleDialogViewModel or WorldSettingsDialogViewModel or MinecraftChatSettingsViewModel or PluginsDialogViewModel => "#42D86B",
        AlertDialogViewModel or NewsPopupViewModel => "#FFD23F",
        _ => "#16C8FF"
    };
    public bool AccountRequired
    {
        get => _accountRequired;
        private set { if (Set(ref _accountRequired, value)) Raise(nameof(HasBlockingOverlay)); }
    }
    /// <summary>
    /// True while a dialog is open or sign-in is required, so either one blocks the page beneath.
    /// </summary>
    public bool HasBlockingOverlay => HasDialog || AccountRequired;
    public bool LoginBusy { get => _loginBusy; private set => Set(ref _loginBusy, value); }
    public string LoginError { get => _loginError; private set => Set(ref _loginError, value); }
    public string AccountName =>
        string.IsNullOrWhiteSpace(_runtime.Account.Current.Name)
        ? Localization["NotSignedIn"]
        : _runtime.Account.Current.Name;
    public string AccountEmail => _runtime.Account.Current.Email;
    public string AccountIdentity =>
        string.IsNullOrWhiteSpace(AccountEmail) ? AccountName : AccountEmail;
    public string AccountPlan => _runtime.CurrentPlan.Code;
    public string AccountPlanBadge => $"{_runtime.CurrentPlan.Code} · {_runtime.Account.Current.Role}";
    public string AvatarSource =>
        string.IsNullOrWhiteSpace(_runtime.Account.Current.AvatarUrl)
        ? "pack://application:,,,/WELVINEX;component/Assets/default-avatar.png"
        : _runtime.Account.Current.AvatarUrl;
    public string TikTokName => string.IsNullOrWhiteSpace(_runtime.State.Settings.TikTokId) ? Localization["TikTokNotConfigured"] : _runtime.State.Settings.TikTokId.Trim().TrimStart('@');
    public string TikTokSubtitle => Localization["TikTokSavedAccount"];
    public string TikTokAvatarSource => string.IsNullOrWhiteSpace(_runtime.State.Settings.TikTokAvatarUrl) ? "pack://application:,,,/WELVINEX;component/Assets/default-avatar.png" : _runtime.State.Settings.TikTokAvatarUrl!;
    public string PlanAccent => _runtime.CurrentPlan.Accent;
    public string PlanForeground => _runtime.CurrentPlan.Foreground;
    /// <summary>
    /// Uses the lowercased plan code as the file name, for example code "Abc" gives
    /// ".../Plans/abc.png".
    /// </summary>
    public string CurrentCrownSource => $"/WELVINEX;component/Assets/Plans/{_runtime.CurrentPlan.Code.ToLowerInvariant()}.png";
    /// <summary>
    /// A set expiry is converted to local time and formatted as a short date. A missing expiry
    /// shows the no-expiry text.
    /// </summary>
    public string PlanExpiryText => _runtime.Account.Current.PlanExpiresAtUtc is { } expiresAtUtc
        ? string.Format(Localization["ExpiresFormat"], PlanExpiryDisplay.ToLocalTime(expiresAtUtc).ToString("d"))
        : Localization["NoPlanExpiry"];
    public string PlanExpiryExactText => PlanExpiryDisplay.ExactText(
        _runtime.Account.Current.PlanExpiresAtUtc,
        Localization);
    public string PlanRemainingText => PlanExpiryDisplay.RemainingText(
        _runtime.Account.Current.PlanExpiresAtUtc,
        Localization);
    public bool CanUsePresets => _runtime.Account.Current.IsAuthenticated;
    public bool CanUseOverlays => _runtime.Account.Current.IsAuthenticated;
    public double SavedWindowWidth => _runtime.State.Settings.WindowWidth;
    public double SavedWindowHeight => _runtime.State.Settings.WindowHeight;
    public double SavedWindowLeft => _runtime.State.Settings.WindowLeft;
    public double SavedWindowTop => _runtime.State.Settings.WindowTop;
    public ICommand NavigateCommand => _navigateCommand;
    public ICommand CloseDialogCommand { get; }
    public ICommand GoogleLoginCommand => _googleLoginCommand;
    public ICommand SignOutCommand { get; }
    public ICommand OpenAccountCommand { get; }

    // Sidebar background
    private string _sidebarBackgroundPath = "";
    public string SidebarBackgroundPath { get => _sidebarBackgroundPath; private set => Set(ref _sidebarBackgroundPath, value); }
    private double _sidebarDimOpacity = 0.6;
    public double SidebarDimOpacity { get => _sidebarDimOpacity; private set => Set(ref _sidebarDimOpacity, value); }
    private double _sidebarDurationSeconds;
    public double SidebarDurationSeconds { get => _sidebarDurationSeconds; private set => Set(ref _sidebarDurationSeconds, value); }

    private bool _isPresented;
    /// <summary>
    /// Runs only once. Later calls return at once, and _isPresented also lets RefreshAccount start
    /// the news check only after the window is shown.
    /// </summary>
    public void OnPresented()
    {
        if (_isPresented) return;
        _isPresented = true;

        // The background is loaded on a worker thread. Each asset it reports is applied on the UI
        // thread, with opacity and duration set before the path changes.
        _ = Task.Run(() => _runtime.SidebarBackground.LoadAsync(_runtime.Account.Current.ServerUrl, asset =>
        {
            Dispatch(() =>
            {
                SidebarDimOpacity = asset.DimOpacity;
                SidebarDurationSeconds = asset.DurationSeconds;
                SidebarBackgroundPath = asset.Path;
            });
        }));

        // When sign-in is still required, the news check is started later by RefreshAccount once
        // the account becomes authenticated.
        if (!AccountRequired) _ = RefreshNewsAndAnnouncementAsync();
    }

    private async Task<IReadOnlyList<string>> ResolveServerSlotsAsync(ServerRegistrationList list, CancellationToken token)
    {
        var completion = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dialog = new ServerRegistrationDialogViewModel(Localization, list, selected => completion.TrySetResult(selected));
        await Application.Current.Dispatcher.InvokeAsync(() => OpenDialog(dialog));
        using var registration = token.Register(() => Dispatch(dialog.Cancel));
        return await completion.Task;
    }

    /// <summary>
    /// A null parameter means Dashboard. Navigate accepts a page only through this same check.
    /// </summary>
    private bool CanNavigate(object? parameter) => (parameter?.ToString() ?? "Dashboard") switch
    {
        "Presets" => CanUsePresets,
        "Overlays" or "Voice" or "Vtube" => CanUseOverlays,
        "Plans" or "News" => true,
        _ => true
    };

    /// <summary>
    /// A null parameter means the dashboard. The page is switched only if CanNavigate allows the
    /// key, and the studios are told the active page before CurrentPage changes.
    /// </summary>
    private void Navigate(object? parameter)
    {
        var key = parameter?.ToString() ?? "Dashboard";
        if (!CanNavigate(key)) return;
        _studios.SetActivePage(key);
        CurrentPageKey = key;
        // Unknown keys show the dashboard, while CurrentPageKey keeps the unknown key.
        CurrentPage = key switch
        {
            "Presets" => Presets,
            "Overlays" => Overlays,
            "Voice" => _studios.Voice,
            "Vtube" => _studios.Vtube,
            "Plans" => Plans,
            "News" => News,
            _ => Dashboard
        };
        // News is reloaded each time its page is opened, and the result is not awaited.
        if (key == "News") _ = News.LoadAsync();
    }

    /// <summary>
    /// Stacks the dialog on top of any open one instead of replacing it. Only the dialog being
    /// shown is subscribed to RequestClose here.
    /// </summary>
    private void OpenDialog(DialogViewModel dialog)
    {
        if (Dialog is not null) _dialogHistory.Push(Dialog);
        dialog.RequestClose += Dialog_RequestClose;
        Dialog = dialog;
    }
    private void Dialog_RequestClose(object? sender, EventArgs e)
    {
        // Ignores requests from any dialog that is not on top. For example, with A stacked under
        // B, a close request from A is dropped, and one from B unsubscribes B, notifies it and
        // shows A again.
        if (sender != Dialog) return;
        if (Dialog is not null)
        {
            Dialog.RequestClose -= Dialog_RequestClose;
            Dialog.NotifyClosed();
        }
        Dialog = _dialogHistory.Count > 0 ? _dialogHistory.Pop() : null;
        // Once no dialog remains, the next queued announcement, if any, is shown. This chains news
        // popups one after another.
        ShowNextAnnouncement();
    }
    private void CloseDialog()
    {
        // A dialog whose CanClose is false stays open. A news popup is handed to its dismiss
        // command and is not removed here.
        if (Dialog?.CanClose == false) return;
        if (Dialog is NewsPopupViewModel popup) { popup.DismissCommand.Execute(null); return; }
        if (Dialog is not null)
        {
            Dialog.RequestClose -= Dialog_RequestClose;
            Dialog.NotifyClosed();
        }
        // Like a requested close, this pops back to the previous dialog and then tries the next
        // announcement.
        Dialog = _dialogHistory.Count > 0 ? _dialogHistory.Pop() : null;
        ShowNextAnnouncement();
    }

    internal ValueTask DisposeStudiosAsync() => _studios.DisposeAsync();

    /// <summary>
    /// Clears the previous error and shows a busy state. After Google sign-in it refreshes the gift
    /// region, starts session monitoring and applies the new account.
    /// </summary>
    private async Task LoginAsync()
    {
        LoginError = string.Empty;
        LoginBusy = true;
        try
        {
            await _runtime.Account.SignInWithGoogleAsync();
            await _runtime.RefreshAutomaticGiftRegionAsync();
            _runtime.Account.StartSessionMonitor();
            RefreshAccount();
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported as a timeout. Any other failure shows the exception
            // message, and LoginBusy is always reset in finally.
            LoginError = Localization["GoogleLoginTimedOut"];
        }
        catch (Exception exception)
        {
            LoginError = exception.Message;
        }
        finally
        {
            LoginBusy = false;
        }
    }

    /// <summary>
    /// Called after any account or plan change. It works out whether the plan changed, applies plan
    /// limits, updates the sign-in gate and bindings, refreshes pages, saves, and leaves a page the
    /// account may no longer use.
    /// </summary>
    private void RefreshAccount()
    {
        _studios.RefreshPlan();
        // Compared before _lastPlanCode is updated. Afterwards the two would always match.
        var planChanged = !_lastPlanCode.Equals(_runtime.CurrentPlan.Code, StringComparison.OrdinalIgnoreCase);
        _lastPlanCode = _runtime.CurrentPlan.Code;
        _runtime.EnforceCurrentPlanSettings();
        // A plan change closes only the top dialog, through CloseDialog, which respects CanClose
        // and may show the dialog beneath.
        if (planChanged && Dialog is not null) CloseDialog();
        AccountRequired = !_runtime.Account.Current.IsAuthenticated;
        // On sign-out, pending announcements are dropped and the once-per-session check is
        // re-armed for the next sign-in.
        if (AccountRequired)
        {
            _announcementChecked = false;
            _announcements.Clear();
        }
        // An error already shown, such as a login failure, is kept. The account's last error only
        // fills an empty message.
        if (AccountRequired && string.IsNullOrWhiteSpace(LoginError))
            LoginError = _runtime.Account.Current.LastError;
        Raise(nameof(AccountName));
        Raise(nameof(AccountEmail));
        Raise(nameof(AccountIdentity));
        Raise(nameof(AccountPlan));
        Raise(nameof(AccountPlanBadge));
        Raise(nameof(AvatarSource));
        Raise(nameof(CanUsePresets));
        Raise(nameof(CanUseOverlays));
        Raise(nameof(PlanAccent));
        Raise(nameof(PlanForeground));
        Raise(nameof(CurrentCrownSource));
        Raise(nameof(PlanExpiryText));
        Raise(nameof(PlanExpiryExactText));
        Raise(nameof(PlanRemainingText));
        // Makes navigation buttons re-evaluate CanNavigate now that access may have changed.
        _navigateCommand.NotifyCanExecuteChanged();
        _runtime.EnsureActivePresetWithinPlan();
        Dashboard.RefreshAccount();
        // Presets and overlays pages are refreshed only on a plan change, and only if they exist.
        // The plans page refreshes on every account change.
        if (planChanged)
        {
            _presets?.Refresh();
            _overlays?.Refresh();
        }
        _plans?.Refresh();
        _ = _runtime.SaveAsync();
        // Runs the news check once the window is shown and the user is signed in. The check's own
        // flag prevents repeats.
        if (_isPresented && !AccountRequired) _ = RefreshNewsAndAnnouncementAsync();
        // When access to the current page was lost, for example presets after sign-out, the view
        // returns to the dashboard.
        if ((CurrentPageKey == "Presets" && !CanUsePresets)
            || ((CurrentPageKey is "Overlays" or "Voice" or "Vtube") && !CanUseOverlays))
            Navigate("Dashboard");
    }

    /// <summary>
    /// Loads news once per signed-in session and queues items marked for display after login that
    /// the user has not dismissed. Ids are compared case-insensitively.
    /// </summary>
    private async Task RefreshNewsAndAnnouncementAsync()
    {
        if (_announcementChecked || !_runtime.Account.Current.IsAuthenticated) return;
        _announcementChecked = true;
        var owner = _runtime.Account.Current.Id;
        var items = await News.LoadAsync();
        var dismissed = _runtime.State.Settings.DismissedNewsIds;
        // The account id is captured before the await. A sign-out or account switch during loading
        // leaves the queue empty, so one user's announcements never reach another.
        if (!_runtime.Account.Current.IsAuthenticated || owner != _runtime.Account.Current.Id) return;
        foreach (var item in items.Where(item => item.ShowAfterLogin && !dismissed.Contains(item.Id, StringComparer.OrdinalIgnoreCase)))
            _announcements.Enqueue(item);
        ShowNextAnnouncement();
    }

    /// <summary>
    /// Shows at most one popup, and only when no dialog is open and the user is signed in.
    /// </summary>
    private void ShowNextAnnouncement()
    {
        if (Dialog is not null || !_runtime.Account.Current.IsAuthenticated) return;
        // Dismissed ids are checked again at dequeue time, so items dismissed since they were
        // queued are skipped and the next one is tried.
        while (_announcements.TryDequeue(out var item))
        {
            if (_runtime.State.Settings.DismissedNewsIds.Contains(item.Id, StringComparer.OrdinalIgnoreCase))
                continue;
            var popup = new NewsPopupViewModel(_runtime, item);
            OpenDialog(popup);
            break;
        }
    }

    private void RefreshTikTokProfile()
    {
        Raise(nameof(TikTokName));
        Raise(nameof(TikTokSubtitle));
        Raise(nameof(TikTokAvatarSource));
    }

    /// <summary>
    /// Writes the window bounds into settings and awaits the save, so callers can wait for it, for
    /// example when the window closes.
    /// </summary>
    public async Task SaveWindowBoundsAsync(double width, double height, double left, double top)
    {
        var settings = _runtime.State.Settings;
        settings.WindowWidth = width;
        settings.WindowHeight = height;
        settings.WindowLeft = left;
        settings.WindowTop = top;
        await _runtime.SaveAsync();
    }

    /// <summary>
    /// Maps the key combination to a hotkey name and compares it case-insensitively with the
    /// win-count hotkeys. If both are the same, the increase wins. Returns false when nothing
    /// matched, so the caller can handle the key itself.
    /// </summary>
    public bool HandleOverlayHotkey(Key key, ModifierKeys modifiers)
    {
        var name = OverlaysViewModel.HotkeyName(key, modifiers);
        var hotkeys = WinCountHotkeys;
        if (name.Equals(hotkeys.increase, StringComparison.OrdinalIgnoreCase)) ChangeWinCount(1);
        else if (name.Equals(hotkeys.decrease, StringComparison.OrdinalIgnoreCase)) ChangeWinCount(-1);
        else return false;
        return true;
    }

    /// <summary>
    /// Runs the action at once on the UI thread. From other threads it queues the action with
    /// BeginInvoke without waiting, so it runs later.
    /// </summary>
    private static void Dispatch(Action action)
    {
        if (Application.Current.Dispatcher.CheckAccess()) action();
        else Application.Current.Dispatcher.BeginInvoke(action);
    }

    internal void RefreshStudioWindowState() => _studios.RefreshWindowState();
    /// <summary>
    /// Returns a completed task when the plans page was never created.
    /// </summary>
    public Task CheckCheckoutOnFocusAsync() => _plans?.CheckCheckoutOnFocusAsync() ?? Task.CompletedTask;
}
