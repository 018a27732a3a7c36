/*
 * Drives the plan page. It builds the plan tiles and the comparison table from PlanPolicy and the
 * current plan, and shows account, subscription, invoices and refund requests from the account
 * server's billing summary. Buying goes through BuyAsync, which starts or reuses a checkout and
 * opens it in the browser; StartPolling then checks the operation at set times, and
 * CheckOperationAsync settles it, refreshing the account and reloading billing after a confirmed
 * payment. Most of these methods share the pending operation in _pending. SetPending is the only
 * place that assigns it, and it rebuilds the tiles and command states each time.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// The plans page and the account card's billing part. It shows the plan tiles and the comparison,
/// starts a checkout on the account server, follows a pending checkout until the server confirms
/// it, and shows subscription, invoices and refund requests. The plan itself only ever changes
/// through the account server: after a confirmed payment the account is refreshed from it.
/// </summary>
public sealed class PlanViewModel : LocalizedViewModel
{
    /// <summary>
    /// Pack-path prefix for the comparison row icons; BuildComparison appends a file name to it.
    /// </summary>
    private const string SystemIcons = "/WELVINEX;component/Assets/SystemIcons/";
    /// <summary>
    /// Without force, LoadBillingAsync skips the server call while the last successful load is
    /// younger than this.
    /// </summary>
    private static readonly TimeSpan BillingFreshFor = TimeSpan.FromMinutes(1);
    private readonly AppRuntime _runtime;
    private readonly Action<DialogViewModel> _showDialog;
    /// <summary>
    /// When false, CanBuy always returns false and the tiles are built as if billing were
    /// unsupported.
    /// </summary>
    private readonly bool _enablePurchaseActions;
    private readonly AsyncRelayCommand _buyCommand;
    private readonly AsyncRelayCommand _requestRefundCommand;
    private BillingSummary? _billing;
    /// <summary>
    /// MinValue makes the first unforced load always go to the server.
    /// </summary>
    private DateTime _billingLoadedAt = DateTime.MinValue;
    /// <summary>
    /// The checkout being followed; only SetPending assigns it.
    /// </summary>
    private BillingOperation? _pending;
    /// <summary>
    /// Token source of the running poll. StartPolling and CancelCheckoutAsync cancel it, which ends
    /// an older PollAsync loop when it next waits.
    /// </summary>
    private CancellationTokenSource? _polling;
    private bool _yearly;
    private bool _isBusy;
    private string _status = string.Empty;
    private IReadOnlyList<PlanTierViewModel> _tiers = [];
    private IReadOnlyList<PlanComparisonRowViewModel> _comparisonRows = [];
    /// <summary>
    /// The invoice picked for a refund. LoadBillingAsync swaps it for the reloaded invoice with the
    /// same key, or for null when that key is gone.
    /// </summary>
    private BillingInvoice? _refundInvoice;
    private string _refundReason = string.Empty;

    public PlanViewModel(AppRuntime runtime, Action<DialogViewModel> showDialog, bool enablePurchaseActions) : base(runtime.Localization)
    {
        _runtime = runtime;
        _showDialog = showDialog;
        _enablePurchaseActions = enablePurchaseActions;
        // The parameter is the tile; CanBuy rejects anything that is not a PlanTierViewModel.
        _buyCommand = new AsyncRelayCommand(value => BuyAsync(value as PlanTierViewModel), value => CanBuy(value as PlanTierViewModel));
        // Enabled only for a refundable invoice with a non-blank reason; the setters of both
        // properties re-query it.
        _requestRefundCommand = new AsyncRelayCommand(_ => RequestRefundAsync(), _ => RefundInvoice is { CanRequestRefund: true } && !string.IsNullOrWhiteSpace(RefundReason));
        // Only the exact text YEARLY selects yearly; any other parameter, null included, selects
        // monthly.
        SetCycleCommand = new RelayCommand(value => IsYearly = value?.ToString() == "YEARLY");
        // Reopens the pending checkout in the browser; OpenUrl ignores an address that is not http
        // or https.
        ResumeCheckoutCommand = new RelayCommand(_ => OpenUrl(_pending?.CheckoutUrl), _ => HasPendingCheckout && !string.IsNullOrWhiteSpace(_pending!.CheckoutUrl));
        CancelCheckoutCommand = new AsyncRelayCommand(_ => CancelCheckoutAsync(), _ => _pending?.CanCancel == true);
        CheckPaymentCommand = new AsyncRelayCommand(_ => CheckPaymentAsync());
        ManageSubscriptionCommand = new AsyncRelayCommand(_ => OpenBillingPortalAsync());
        // A language change re-raises every text and rebuilds the tiles and the comparison table.
        ObserveLocalization((_, _) => Refresh());
        // This first build runs before any billing summary exists, so the tiles start as if
        // billing were unsupported.
        Refresh();
    }

    public IReadOnlyList<PlanTierViewModel> Tiers { get => _tiers; private set => Set(ref _tiers, value); }
    public IReadOnlyList<PlanComparisonRowViewModel> ComparisonRows { get => _comparisonRows; private set => Set(ref _comparisonRows, value); }
    public ObservableCollection<BillingInvoice> Invoices { get; } = [];
    public ObservableCollection<BillingRefundRequestViewModel> RefundRequests { get; } = [];

    public bool IsYearly
    {
        get => _yearly;
        // The cycle changes the prices and which tile matches the pending checkout, so the tiles
        // are rebuilt.
        set { if (Set(ref _yearly, value)) { Raise(nameof(BillingCycle)); RefreshTiers(); } }
    }
    public string BillingCycle => _yearly ? "YEARLY" : "MONTHLY";
    /// <summary>
    /// Each change re-queries the commands, because CanBuy depends on IsBusy.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) NotifyCommands(); } }
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    /// <summary>
    /// Stays false until a billing summary has loaded.
    /// </summary>
    public bool BillingSupported => _billing?.Supported == true;
    public bool IsTestMode => _billing?.TestMode == true;
    public bool HasInvoices => Invoices.Count > 0;
    public bool HasRefundRequests => RefundRequests.Count > 0;

    // Account card
    public string AccountName => string.IsNullOrWhiteSpace(_runtime.Account.Current.Name) ? Localization["NotSignedIn"] : _runtime.Account.Current.Name;
    public string AccountEmail => _runtime.Account.Current.Email;
    public string AvatarSource => string.IsNullOrWhiteSpace(_runtime.Account.Current.AvatarUrl)
        ? "pack://application:,,,/WELVINEX;component/Assets/default-avatar.png"
        : _runtime.Account.Current.AvatarUrl;
    public string PlanCode => _runtime.CurrentPlan.Code;
    /// <summary>
    /// Falls back to the plan code when the plan has no display name.
    /// </summary>
    public string PlanName => string.IsNullOrWhiteSpace(_runtime.CurrentPlan.DisplayName) ? PlanCode : _runtime.CurrentPlan.DisplayName;
    public string PlanAccent => _runtime.CurrentPlan.Accent;
    public string CurrentPlanText => string.Format(Localization["CurrentPlanFormat"], PlanName);
    public string PlanExpiryText => PlanExpiryDisplay.ExactText(_runtime.Account.Current.PlanExpiresAtUtc, Localization);
    public string PlanRemainingText => PlanExpiryDisplay.RemainingText(_runtime.Account.Current.PlanExpiresAtUtc, Localization);

    // Subscription and pending checkout
    public string SubscriptionText => _billing?.Subscription switch
    {
        { Cancelled: true, EndsAt: { } endsAt } => string.Format(Localization["BillingCancelledUntil"], PlanExpiryDisplay.ToLocalTime(endsAt).ToString("d")),
        { RenewsAt: { } renewsAt } => string.Format(Localization["BillingRenewsAt"], PlanExpiryDisplay.ToLocalTime(renewsAt).ToString("d")),
        _ => Localization["BillingNoSubscription"]
    };
    /// <summary>
    /// Empty until the first billing summary arrives.
    /// </summary>
    public string PolicyText => _billing is null ? string.Empty
        : string.Format(Localization["BillingPolicyWindow"], _billing.Policy.RefundWindowHours, _billing.Policy.Version);
    public bool HasPendingCheckout => _pending?.IsPending == true;
    public string PendingCheckoutText => _pending is not { IsPending: true } pending ? string.Empty
        : string.Format(Localization["BuyPlanResumeHint"], PlanPolicy.ForCode(pending.Plan).DisplayName, CycleLabel(pending.BillingCycle)) +
          (pending.ExpiresAt is { } expiresAt
              ? "\n" + string.Format(Localization["CheckoutExpiresAt"], PlanExpiryDisplay.ToLocalTime(expiresAt).ToString("g"))
              : string.Empty);

    // Refund request
    public BillingInvoice? RefundInvoice
    {
        get => _refundInvoice;
        set { if (Set(ref _refundInvoice, value)) _requestRefundCommand.NotifyCanExecuteChanged(); }
    }
    public string RefundReason
    {
        get => _refundReason;
        set { if (Set(ref _refundReason, value ?? string.Empty)) _requestRefundCommand.NotifyCanExecuteChanged(); }
    }

    public ICommand BuyCommand => _buyCommand;
    public ICommand SetCycleCommand { get; }
    public ICommand ResumeCheckoutCommand { get; }
    public ICommand CancelCheckoutCommand { get; }
    public ICommand CheckPaymentCommand { get; }
    public ICommand ManageSubscriptionCommand { get; }
    public ICommand RequestRefundCommand => _requestRefundCommand;

    /// <summary>Called once a minute by the shell so the expiry texts keep counting down.</summary>
    public void RefreshTime()
    {
        Raise(nameof(PlanExpiryText));
        Raise(nameof(PlanRemainingText));
        Raise(nameof(PendingCheckoutText));
    }

    /// <summary>Rebuilds everything that depends on the account, plan or language.</summary>
    public void Refresh()
    {
        // Tiers come first, then the comparison, then every account and billing text, because all
        // of them read the current plan or language.
        RefreshTiers();
        ComparisonRows = BuildComparison();
        foreach (var name in new[] { nameof(AccountName), nameof(AccountEmail), nameof(AvatarSource), nameof(PlanCode), nameof(PlanName), nameof(PlanAccent),
            nameof(CurrentPlanText), nameof(PlanExpiryText), nameof(PlanRemainingText), nameof(SubscriptionText), nameof(PolicyText), nameof(PendingCheckoutText) })
            Raise(name);
        // Refund request rows hold their own status text, so each row is told to re-raise it.
        foreach (var request in RefundRequests) request.RefreshLocalization();
    }

    public Task SetPresentationActiveAsync(bool active)
    {
        // Becoming visible rebuilds everything; becoming hidden does nothing.
        if (active) Refresh();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads subscription, invoices, refunds and any pending checkout; within a minute of the last
    /// load nothing is asked again unless forced. A failure keeps the last figures and shows why.
    /// </summary>
    public async Task LoadBillingAsync(bool force)
    {
        // For example, an unforced call 30 seconds after the last successful load returns at once.
        // The time is stamped only after a success, so a failed load is tried again on the next
        // call.
        if (!force && DateTime.UtcNow - _billingLoadedAt < BillingFreshFor) return;
        try
        {
            var summary = await _runtime.Account.LoadBillingSummaryAsync();
            _billing = summary;
            _billingLoadedAt = DateTime.UtcNow;
            Invoices.Clear();
            // Invoices are listed newest first by payment time; refund requests below are listed
            // newest first by creation time.
            foreach (var invoice in summary.Invoices.OrderByDescending(item => item.PaidAt)) Invoices.Add(invoice);
            RefundRequests.Clear();
            // Each request is paired with its invoice by key so the row can show the invoice
            // label; a request with no matching invoice gets null and shows its key instead.
            foreach (var request in summary.RefundRequests.OrderByDescending(item => item.CreatedAt))
                RefundRequests.Add(new BillingRefundRequestViewModel(request, summary.Invoices.FirstOrDefault(invoice => invoice.InvoiceKey == request.InvoiceKey), Localization));
            if (RefundInvoice is not null) RefundInvoice = Invoices.FirstOrDefault(invoice => invoice.InvoiceKey == RefundInvoice.InvoiceKey);
            // The server's pending checkout wins. Otherwise a tracked checkout that is still
            // pending is kept when the summary reports none. Otherwise nothing is pending.
            SetPending(summary.Pending is { IsPending: true } pending ? pending : _pending is { } tracked && tracked.IsPending ? tracked : null);
            // A PENDING or PROCESSING billing action only sets a status text; any other state
            // leaves Status as it was.
            if (summary.BillingActions.Any(action => action.Status is "PENDING" or "PROCESSING")) Status = Localization["BillingActionPending"];
            foreach (var name in new[] { nameof(BillingSupported), nameof(IsTestMode), nameof(HasInvoices), nameof(HasRefundRequests), nameof(SubscriptionText), nameof(PolicyText) })
                Raise(name);
            // The tiles depend on BillingSupported, which may just have changed.
            RefreshTiers();
        }
        catch (Exception exception) { Status = exception.Message; }
    }

    /// <summary>
    /// Coming back to the window after paying in the browser checks the open checkout once, so the
    /// new plan shows without waiting for the next scheduled check.
    /// </summary>
    public async Task CheckCheckoutOnFocusAsync()
    {
        // Skipped while another billing call runs. The check passes final as false, so no "not
        // confirmed" text appears for a checkout that is still open.
        if (_pending is not { IsPending: true } pending || IsBusy) return;
        await CheckOperationAsync(pending.OperationId, pending.Plan, final: false);
    }

    /// <summary>
    /// Buying needs purchase actions enabled, no call running, a tile whose action is enabled and a
    /// signed-in account.
    /// </summary>
    private bool CanBuy(PlanTierViewModel? tier) =>
        _enablePurchaseActions && !IsBusy && tier is { IsActionEnabled: true } && _runtime.Account.Current.IsAuthenticated;

    /// <summary>
    /// An open checkout for the same plan and cycle is reopened. One for another choice is cancelled
    /// first; if the server cannot cancel it (payment in progress) nothing new starts. An upgrade of
    /// a running subscription is shown for confirmation before the saved payment method is charged.
    /// </summary>
    private async Task BuyAsync(PlanTierViewModel? tier)
    {
        // The command's condition is checked again here, which also guarantees tier is not null
        // below.
        if (!CanBuy(tier)) return;
        var plan = tier!.Code;
        // The cycle is read once, so a toggle during the awaits below cannot change what is bought
        // or what the answer is compared with.
        var cycle = BillingCycle;
        IsBusy = true;
        try
        {
            if (_pending is { IsPending: true } pending)
            {
                // When the plan and cycle match ignoring case and a checkout address exists, the
                // same checkout is reopened and polling restarts; nothing new is started.
                if (pending.Plan.Equals(plan, StringComparison.OrdinalIgnoreCase) && pending.BillingCycle.Equals(cycle, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(pending.CheckoutUrl))
                {
                    OpenUrl(pending.CheckoutUrl);
                    Status = Localization["WaitingForPayment"];
                    StartPolling(pending.OperationId, pending.Plan);
                    return;
                }
                Status = Localization["ReplacingCheckout"];
                var cancelled = await _runtime.Account.CancelBillingOperationAsync(pending.OperationId);
                // A null answer or a still-pending operation means the old checkout was not
                // cancelled, so the method stops and the old checkout stays in _pending.
                if (cancelled is null || cancelled.IsPending)
                {
                    Status = Localization["BillingActionPending"];
                    return;
                }
                SetPending(null);
            }

            Status = Localization["OpeningCheckout"];
            var result = await _runtime.Account.StartPlanPurchaseAsync(plan, cycle);
            if (result is null)
            {
                Status = Localization["BillingServerRequired"];
                return;
            }
            // The answer must be for what was chosen; anything else is never opened.
            if (!result.Plan.Equals(plan, StringComparison.OrdinalIgnoreCase) || !result.BillingCycle.Equals(cycle, StringComparison.OrdinalIgnoreCase))
            {
                Status = Localization["CheckoutSelectionMismatch"];
                return;
            }
            // For an upgrade, the dialog's Decision is awaited and the server is told the answer
            // either way, with cancel set when the user declined.
            if (result.RequiresConfirmation)
            {
                var dialog = new UpgradePlanDialogViewModel(Localization, plan, cycle, result.Preview!);
                _showDialog(dialog);
                var confirmed = await dialog.Decision;
                var answer = await _runtime.Account.ConfirmPlanPurchaseAsync(result.OperationId, result.ConfirmationToken, cancel: !confirmed);
                if (!confirmed)
                {
                    Status = Localization["CheckoutCancelled"];
                    return;
                }
                Status = Localization["WaitingForApproval"];
                // A checkout page opens only if the server returned one. Polling uses the server's
                // new operation id, or the original id when the new one is blank; no local pending
                // record is made on this path.
                if (!string.IsNullOrWhiteSpace(answer.CheckoutUrl)) OpenUrl(answer.CheckoutUrl);
                StartPolling(string.IsNullOrWhiteSpace(answer.OperationId) ? result.OperationId : answer.OperationId, plan);
                return;
            }
            // A missing or non-web checkout address ends here, before anything is recorded as
            // pending.
            if (!OpenUrl(result.CheckoutUrl))
            {
                Status = Localization["BillingServerRequired"];
                return;
            }
            // Recorded locally so the tile and the resume button show the open checkout at once.
            // The status gets a default when the server sent none, and CreatedAt comes from the
            // local clock.
            SetPending(new BillingOperation
            {
                OperationId = result.OperationId,
                Status = string.IsNullOrWhiteSpace(result.Status) ? "AWAITING_PAYMENT" : result.Status,
                Plan = result.Plan,
                BillingCycle = result.BillingCycle,
                CheckoutUrl = result.CheckoutUrl,
                CreatedAt = DateTime.UtcNow,
                CanCancel = true,
            });
            Status = Localization["WaitingForPayment"];
            StartPolling(result.OperationId, plan);
        }
        catch (Exception exception) { Status = exception.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Checks the operation at the times the polling policy gives, counted from now.</summary>
    private void StartPolling(string operationId, string plan)
    {
        // Cancelling the previous source before storing the new one leaves only the newest loop
        // running once older loops reach their next wait.
        _polling?.Cancel();
        // The local copy is passed on, so a later StartPolling that replaces _polling does not
        // change this loop's token.
        var polling = _polling = new CancellationTokenSource();
        // Not awaited: PollAsync swallows cancellation, and CheckOperationAsync catches its own
        // errors.
        _ = PollAsync(operationId, plan, polling.Token);
    }

    private async Task PollAsync(string operationId, string plan, CancellationToken cancellationToken)
    {
        // Offsets count from this start, not from the previous check, so a slow check does not
        // push later checks back. With offsets of 5 and 15, a first check taking 4 seconds still
        // gives a second check at about 15 seconds.
        var started = DateTime.UtcNow;
        try
        {
            var offsets = BillingPollingPolicy.CheckAtSeconds;
            for (var index = 0; index < offsets.Count; index++)
            {
                var wait = started.AddSeconds(offsets[index]) - DateTime.UtcNow;
                // A check that is already overdue runs at once.
                if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken);
                // Only the last check is final, so the "not confirmed" text appears once, after
                // every offset has passed; a settled operation ends the loop early.
                if (await CheckOperationAsync(operationId, plan, final: index == offsets.Count - 1)) return;
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// True when the operation is settled. Only a confirmation of this operation for the plan that
    /// was asked for counts as paid; the account is then read again from the server, which is what
    /// changes the plan.
    /// </summary>
    private async Task<bool> CheckOperationAsync(string operationId, string plan, bool final)
    {
        try
        {
            var operation = await _runtime.Account.CheckBillingOperationAsync(operationId);
            // No answer counts as not settled.
            if (operation is null)
            {
                if (final) Status = Localization["PaymentNotConfirmed"];
                return false;
            }
            if (BillingPollingPolicy.IsConfirmed(operation, operationId, plan))
            {
                SetPending(null);
                // The plan changes only through this account refresh. Billing is then
                // force-loaded, bypassing the one-minute cache, and Refresh redraws the plan
                // texts.
                await _runtime.Account.RefreshAsync();
                Status = Localization["PlanUpdated"];
                await LoadBillingAsync(true);
                Refresh();
                return true;
            }
            // The operation is still open, so its newer state replaces _pending; REVIEW_REQUIRED
            // shows its own message on any check, not only the final one.
            if (operation.IsPending)
            {
                SetPending(operation);
                if (operation.Status == "REVIEW_REQUIRED") Status = Localization["PaymentNeedsReview"];
                else if (final) Status = Localization["PaymentNotConfirmed"];
                return false;
            }
            // Any other state ends the checkout. Both spellings of cancelled, and expired, show as
            // cancelled; refunded has its own text; everything else shows as failed.
            SetPending(null);
            Status = Localization[operation.Status switch
            {
                "CANCELLED" or "CANCELED" or "EXPIRED" => "CheckoutCancelled",
                "REFUNDED" => "PaymentRefunded",
                _ => "PaymentFailed"
            }];
            return true;
        }
        catch (Exception exception)
        {
            // An error is not a settled state, so polling moves on to the next offset.
            Status = exception.Message;
            return false;
        }
    }

    private async Task CheckPaymentAsync()
    {
        IsBusy = true;
        try
        {
            // Billing is force-loaded first so _pending is current. A pending checkout is then
            // checked once as final, and the account is refreshed whether or not one was pending.
            await LoadBillingAsync(true);
            if (_pending is { IsPending: true } pending) await CheckOperationAsync(pending.OperationId, pending.Plan, final: true);
            await _runtime.Account.RefreshAsync();
            Refresh();
        }
        catch (Exception exception) { Status = exception.Message; }
        finally { IsBusy = false; }
    }

    private async Task CancelCheckoutAsync()
    {
        // Does nothing when no operation is tracked.
        if (_pending is not { } pending) return;
        IsBusy = true;
        try
        {
            var operation = await _runtime.Account.CancelBillingOperationAsync(pending.OperationId);
            // A still-pending answer means the server did not cancel; polling is left running and
            // the newer state is kept.
            if (operation is { IsPending: true })
            {
                SetPending(operation);
                Status = Localization["BillingActionPending"];
                return;
            }
            // Polling stops before the checkout is cleared. A null answer is handled the same way
            // as a completed cancel.
            _polling?.Cancel();
            SetPending(null);
            Status = Localization["CheckoutCancelled"];
        }
        catch (Exception exception) { Status = exception.Message; }
        finally { IsBusy = false; }
    }

    private async Task OpenBillingPortalAsync()
    {
        IsBusy = true;
        try
        {
            var portal = await _runtime.Account.OpenBillingPortalAsync();
            // The portal address goes through OpenUrl, so only http or https links are opened.
            if (!OpenUrl(portal.Url)) Status = Localization["BillingServerRequired"];
        }
        catch (Exception exception) { Status = exception.Message; }
        finally { IsBusy = false; }
    }

    private async Task RequestRefundAsync()
    {
        // The command's conditions are checked again before the call.
        if (RefundInvoice is not { CanRequestRefund: true } invoice || string.IsNullOrWhiteSpace(RefundReason)) return;
        IsBusy = true;
        try
        {
            // The reason is trimmed before it is sent, and the invoice is identified by its key.
            var request = await _runtime.Account.RequestBillingRefundAsync(invoice.InvoiceKey, RefundReason.Trim());
            if (request is null)
            {
                Status = Localization["BillingServerRequired"];
                return;
            }
            // Clearing the reason also disables the refund command until a new reason is typed.
            RefundReason = string.Empty;
            Status = Localization["RefundRequestSent"];
            // A forced reload makes the new request appear in the list right away.
            await LoadBillingAsync(true);
        }
        catch (Exception exception) { Status = exception.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Every change to the tracked checkout passes through here, so the pending texts, the tiles
    /// and the command states are refreshed together.
    /// </summary>
    private void SetPending(BillingOperation? operation)
    {
        _pending = operation;
        Raise(nameof(HasPendingCheckout));
        Raise(nameof(PendingCheckoutText));
        RefreshTiers();
        NotifyCommands();
    }

    private void RefreshTiers()
    {
        var current = _runtime.CurrentPlan;
        // Tiles offer purchase only when the page allows it and the server reports billing
        // support.
        var billingSupported = _enablePurchaseActions && BillingSupported;
        // One tile per public plan. A tile is marked pending only when both the plan and the cycle
        // of the pending checkout match the cycle now shown; for example, a pending yearly
        // checkout marks no tile while monthly is selected.
        Tiers = PlanPolicy.PublicPlans.Select(limits => new PlanTierViewModel(
            limits,
            limits.Code.Equals(current.Code, StringComparison.OrdinalIgnoreCase),
            _yearly,
            current.Rank,
            Localization,
            billingSupported,
            _pending is { IsPending: true } pending && pending.Plan.Equals(limits.Code, StringComparison.OrdinalIgnoreCase) &&
                pending.BillingCycle.Equals(BillingCycle, StringComparison.OrdinalIgnoreCase))).ToArray();
        // The new tiles carry new IsActionEnabled values, so the buy command is re-queried.
        NotifyCommands();
    }

    private void NotifyCommands()
    {
        _buyCommand.NotifyCanExecuteChanged();
        _requestRefundCommand.NotifyCanExecuteChanged();
        (ResumeCheckoutCommand as RelayCommand)?.NotifyCanExecuteChanged();
        (CancelCheckoutCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
    }

    /// <summary>The comparison table of the three public plans, from the plan catalog in force.</summary>
    private IReadOnlyList<PlanComparisonRowViewModel> BuildComparison()
    {
        // The comparison columns are fixed to these three plans, in this order.
        var plans = new[] { PlanPolicy.Free, PlanPolicy.Pro, PlanPolicy.Premium };
        string Mark(bool value) => value ? "✓" : "✕";
        // Row looks up the label by key, prefixes the icon path and evaluates the cell function
        // once per plan; Flag turns a yes/no capability into a check mark or a cross.
        PlanComparisonRowViewModel Row(string key, string icon, Func<PlanLimits, string> value, bool symbols = false, bool emphasized = false) =>
            new(Localization[key], SystemIcons + icon, value(plans[0]), value(plans[1]), value(plans[2]), symbols, emphasized);
        PlanComparisonRowViewModel Flag(string key, string icon, Func<PlanLimits, bool> value) => Row(key, icon, limits => Mark(value(limits)), symbols: true);
        return
        [
            Row(_yearly ? "PlanYearlyPrice" : "PlanMonthlyPrice", "coin.png", limits => _yearly ? limits.YearlyPrice : limits.MonthlyPrice, emphasized: true),
            Row("Presets", "plan.png", limits => limits.MaxPresets.ToString(CultureInfo.CurrentCulture)),
            Row("PlanEventsPerPreset", "plan.png", limits => limits.MaxEventsPerPreset.ToString(CultureInfo.CurrentCulture)),
            Row("PlanCommandsPerEvent", "plan.png", limits => limits.MaxCommandsPerEvent.ToString(CultureInfo.CurrentCulture)),
            Row("PlanOverlayLayout", "overlay.png", limits => !limits.CanSelectOverlayLayout ? "✕"
                : limits.MaxOverlayLayouts >= 10 ? Localization["PlanAll"] : limits.MaxOverlayLayouts.ToString(CultureInfo.CurrentCulture)),
            Flag("PlanOverlayColumns", "overlay.png", limits => limits.CanAdjustOverlayColumns),
            Flag("PlanOverlayFont", "overlay.png", limits => limits.CanChangeOverlayFont),
            Flag("PlanCardSpacing", "overlay.png", limits => limits.CanAdjustCardSpacing),
            Flag("PlanOverlayAnimation", "overlay.png", limits => limits.CanUseCardAnimation),
            Flag("PlanOverlayFlags", "overlay.png", limits => limits.CanToggleOverlayFlags),
            Flag("PlanOverlayColors", "overlay.png", limits => limits.CanChooseOverlayColors),
            Flag("PlanCustomizeTab", "overlay.png", limits => limits.CanCustomizeOverlay),
            Row("PlanBrand", "overlay.png", limits => Localization[limits.CanToggleBrand ? "PlanOnOff" : "PlanLockedOn"]),
            Flag("PlanGachaOverlay", "gacha.png", limits => limits.CanUseGachaOverlay),
            Flag("PlanStartGachaOverlay", "gacha.png", limits => limits.CanStartGachaFromEvent),
            Flag("PlanChatComments", "chaticon.png", limits => limits.CanUseChatCommentOverlay),
            Flag("TextToSpeech", "chaticon.png", limits => limits.CanUseTextToSpeech),
        ];
    }

    /// <summary>
    /// Any cycle other than YEARLY, ignoring case, is labelled monthly.
    /// </summary>
    private string CycleLabel(string cycle) => Localization[cycle.Equals("YEARLY", StringComparison.OrdinalIgnoreCase) ? "PlanYearly" : "PlanMonthly"];

    /// <summary>Only web addresses are handed to the browser; false for anything else.</summary>
    private static bool OpenUrl(string? url)
    {
        // Null, relative and non-web addresses are refused before any process starts; for example,
        // a file path returns false.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) return false;
        // UseShellExecute lets the system open the address with its default handler for web links.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        return true;
    }
}

/// <summary>A refund request with its invoice and the status in the user's language.</summary>
public sealed class BillingRefundRequestViewModel(BillingRefundRequest model, BillingInvoice? invoice, LocalizationManager localization) : ObservableObject
{
    public BillingRefundRequest Model { get; } = model;
    /// <summary>
    /// Falls back to the raw invoice key when no invoice matched.
    /// </summary>
    public string InvoiceLabel { get; } = invoice?.DisplayLabel ?? model.InvoiceKey;
    public string AdminNote => Model.AdminNote;
    /// <summary>
    /// The status label is looked up by joining a fixed prefix and the request's status text, so
    /// each status value needs its own localization key.
    /// </summary>
    public string StatusText => localization["BillingRefundStatus"] + ": " + localization["BillingRefund" + Model.Status];
    /// <summary>
    /// Called from Refresh after a language change, because StatusText is computed on each read.
    /// </summary>
    public void RefreshLocalization() => Raise(nameof(StatusText));
}
