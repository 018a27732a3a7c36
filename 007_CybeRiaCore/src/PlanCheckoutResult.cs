namespace CybeRia.Core;

/// <summary>
/// The answer to a plan purchase: a checkout to open in the browser, or, for an upgrade, a
/// preview that the user confirms with ConfirmationToken.
/// </summary>
public sealed class PlanCheckoutResult
{
    public string OperationId { get; set; } = "";
    public string Status { get; set; } = "";
    public string Plan { get; set; } = "";
    public string BillingCycle { get; set; } = "";
    public string CheckoutUrl { get; set; } = "";
    public string ConfirmationToken { get; set; } = "";
    public BillingUpgradePreview? Preview { get; set; }
    public bool RequiresConfirmation => Preview is not null && !string.IsNullOrWhiteSpace(ConfirmationToken);
}
