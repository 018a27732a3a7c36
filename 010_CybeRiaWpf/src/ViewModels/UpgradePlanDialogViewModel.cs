/*
 * Turns a plan code, billing cycle and price preview into dialog text, and exposes the user's
 * choice as a task that completes true on confirm or false when the dialog closes first.
 */
namespace CybeRia.Wpf.ViewModels;

using System.Threading.Tasks;
using CybeRia.Core;

public sealed class UpgradePlanDialogViewModel : DialogViewModel
{
    /// <summary>
    /// Asynchronous continuations keep code awaiting Decision from running inside the command or
    /// close handlers.
    /// </summary>
    readonly TaskCompletionSource<bool> _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public Task<bool> Decision => _decision.Task;
    public string PlanName { get; }
    public string CrownSource { get; }
    public string PayNow { get; }
    public string RecurringTotal { get; }
    public string BillingCycle { get; }
    public System.Windows.Input.ICommand ConfirmCommand { get; }

    public UpgradePlanDialogViewModel(Services.LocalizationManager localization, string plan, string cycle,
        BillingUpgradePreview preview) : base(localization)
    {
        PlanName = PlanPolicy.ForCode(plan).DisplayName;
        CrownSource = $"/WELVINEX;component/Assets/Plans/{plan.ToLowerInvariant()}.png";
        PayNow = BillingMoney.Format(preview.Amount, preview.Currency);
        RecurringTotal = BillingMoney.Format(preview.RecurringAmount, preview.Currency);
        // Any cycle other than exactly "YEARLY" gets the monthly label.
        BillingCycle = localization[cycle == "YEARLY" ? "PlanYearly" : "PlanMonthly"];
        RequestClose += (_, _) => _decision.TrySetResult(false);
        Closed += (_, _) => _decision.TrySetResult(false);
        // Setting true before Close makes the close handlers' false a no-op; once decided, the
        // command can no longer execute.
        ConfirmCommand = new RelayCommand(_ => { _decision.TrySetResult(true); Close(); }, _ => !_decision.Task.IsCompleted);
    }
}
