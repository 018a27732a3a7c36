/*
 * Carries an upgrade price quote: the amount due, the recurring amount and the currency code.
 */
namespace CybeRia.Core;

public sealed class BillingUpgradePreview
{
    public long Amount { get; set; }
    public long RecurringAmount { get; set; }
    public string Currency { get; set; } = "";
}
