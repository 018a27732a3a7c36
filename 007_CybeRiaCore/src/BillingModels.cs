/*
 * Plain data holders for subscription billing state, plus helpers that format amounts and decide
 * when a checkout operation counts as confirmed. BillingSummary gathers the subscription, any
 * pending operation, policy, invoices, refund requests and actions into one object. Amounts are
 * stored as long minor units with a currency code and turned into text by BillingMoney.Format,
 * which BillingInvoice.DisplayLabel also uses.
 */
namespace CybeRia.Core;

public sealed class BillingOperation
{
    public string OperationId { get; set; } = "";
    public string Status { get; set; } = "";
    public string Plan { get; set; } = "";
    public string BillingCycle { get; set; } = "";
    public string CheckoutUrl { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool CanCancel { get; set; }
    /// <summary>
    /// Only these four exact, case-sensitive status strings count as pending; any other value,
    /// including an empty status, is not pending.
    /// </summary>
    public bool IsPending => Status is "PROCESSING" or "AWAITING_PAYMENT" or "AWAITING_APPROVAL" or "REVIEW_REQUIRED";
}

public sealed class BillingPolicySettings
{
    public int RefundWindowHours { get; set; } = 72;
    public int GracePeriodHours { get; set; } = 72;
    public int CheckoutExpiryMinutes { get; set; } = 60;
    public bool AllowRenewalRefundRequests { get; set; }
    public bool AllowUpgradeRefundRequests { get; set; }
    public string Version { get; set; } = "";
    public DateTime? EffectiveAt { get; set; }
}

public sealed class BillingSubscription
{
    public string Status { get; set; } = "";
    public string Plan { get; set; } = "";
    public string BillingCycle { get; set; } = "";
    public bool Cancelled { get; set; }
    public DateTime? RenewsAt { get; set; }
    public DateTime? EndsAt { get; set; }
}

public sealed class BillingInvoice
{
    public string InvoiceKey { get; set; } = "";
    public string Plan { get; set; } = "";
    public string BillingReason { get; set; } = "";
    public string Currency { get; set; } = "";
    public long Total { get; set; }
    public long RefundedAmount { get; set; }
    public DateTime PaidAt { get; set; }
    public DateTime PeriodEnd { get; set; }
    public string Status { get; set; } = "";
    public int RefundWindowHours { get; set; } = 72;
    public bool CanRequestRefund { get; set; }
    public string PolicyVersion { get; set; } = "";
    /// <summary>
    /// Shows the paid date converted to local time in short date form, then plan, formatted total
    /// and status, separated by middle dots.
    /// </summary>
    public string DisplayLabel => $"{PaidAt.ToLocalTime():d} · {Plan} · {CybeRia.Core.BillingMoney.Format(Total, Currency)} · {Status}";
}

public sealed class BillingRefundRequest
{
    public string Id { get; set; } = "";
    public string InvoiceKey { get; set; } = "";
    public string Status { get; set; } = "";
    public string AdminNote { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public sealed class BillingSummary
{
    public bool Supported { get; set; }
    public bool TestMode { get; set; }
    public string Provider { get; set; } = "";
    public BillingSubscription? Subscription { get; set; }
    public BillingOperation? Pending { get; set; }
    public BillingPolicySettings Policy { get; set; } = new();
    public List<BillingInvoice> Invoices { get; set; } = [];
    public List<BillingRefundRequest> RefundRequests { get; set; } = [];
    public List<BillingAction> BillingActions { get; set; } = [];
}

public sealed class BillingAction
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Status { get; set; } = "";
}

public static class BillingMoney
{
    /// <summary>
    /// Divides minor units by 100 and prints two decimals, except for JPY, KRW and VND, which print
    /// whole numbers; e.g. 123456 USD gives 1,234.56 USD under an en-US culture, and 1500 JPY gives
    /// 1,500 JPY. The currency match is case-sensitive, so a lowercase code is treated as
    /// two-decimal.
    /// </summary>
    public static string Format(long minorUnits, string currency)
    {
        var zeroDecimal = currency is "JPY" or "KRW" or "VND";
        var value = minorUnits / (zeroDecimal ? 1m : 100m);
        return value.ToString(zeroDecimal ? "N0" : "N2") + " " + currency;
    }
}

public sealed class BillingPortalResult
{
    public string Url { get; set; } = "";
}

public static class BillingPollingPolicy
{
    /// <summary>
    /// Ascending schedule of seconds, ending at 300, exposed through a read-only wrapper so callers
    /// cannot change it.
    /// </summary>
    public static IReadOnlyList<int> CheckAtSeconds { get; } = Array.AsReadOnly(new[] { 5, 15, 35, 75, 135, 195, 255, 300 });

    /// <summary>
    /// True only when the ID and status match exactly and the plan matches ignoring case.
    /// </summary>
    public static bool IsConfirmed(BillingOperation operation, string operationId, string expectedPlan) =>
        operation.OperationId == operationId && operation.Status == "CONFIRMED" && operation.Plan.Equals(expectedPlan, StringComparison.OrdinalIgnoreCase);
}
