/*
 * Builds read-only display models for subscription plan cards and for rows of a plan comparison
 * table. Each PlanTierViewModel is filled once in its constructor from a PlanLimits record, the
 * chosen billing period, the user's current plan rank and localized format strings. After
 * construction nothing changes, so the card never needs to raise change notifications.
 */
using System.Windows;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class PlanTierViewModel
{
    public PlanTierViewModel(PlanLimits limits, bool current, bool yearly, int currentRank, LocalizationManager localization, bool billingSupported = true, bool pendingCheckout = false)
    {
        Code = limits.Code;
        // A blank display name falls back to the plan code.
        DisplayName = string.IsNullOrWhiteSpace(limits.DisplayName) ? limits.Code : limits.DisplayName;
        // The image path comes from the lowercased code, so a plan with code "PRO" loads
        // ".../Assets/Plans/pro.png".
        CrownSource = "/WELVINEX;component/Assets/Plans/" + limits.Code.ToLowerInvariant() + ".png";
        Accent = limits.Accent;
        Foreground = limits.Foreground;
        PresetsText = string.Format(localization["PlanPresetLimitFormat"], limits.MaxPresets); EventsText = string.Format(localization["PlanEventLimitFormat"], limits.MaxEventsPerPreset);
        CommandsText = string.Format(localization["PlanCommandLimitFormat"], limits.MaxCommandsPerEvent);
        // If layout selection is allowed, a limit of 10 or more shows the localized "all" word
        // instead of the number; otherwise the label is followed by a cross mark.
        LayoutsText = limits.CanSelectOverlayLayout ? string.Format(localization["PlanLayoutLimitFormat"], limits.MaxOverlayLayouts >= 10 ? localization["PlanAll"] : limits.MaxOverlayLayouts) : localization["PlanOverlayLayout"] + ": ✕";
        // Without its own description, the text is looked up by a key built from the code, e.g.
        // "PlanPRODescription" for code "PRO".
        Description = string.IsNullOrWhiteSpace(limits.Description) ? localization["Plan" + limits.Code + "Description"] : limits.Description;
        TimeLabel = localization["PlanTime"]; TimeText = yearly ? localization["PlanOneYear"] : localization["PlanOneMonth"];
        PriceText = yearly ? limits.YearlyPrice : limits.MonthlyPrice; PriceSuffix = yearly ? limits.YearlyPeriod : limits.MonthlyPeriod;
        IsFeatured = limits.IsFeatured;
        IsCurrent = current;
        // ShowAction reads Code, so this line must stay after Code is assigned. The button is
        // enabled for a pending checkout, or for a plan that is not current and ranks higher than
        // the current one. For example, with currentRank 1, a non-current plan of rank 2 is
        // enabled, while the current plan of rank 1 is not.
        IsActionEnabled = billingSupported && ShowAction && (pendingCheckout || (!current && limits.Rank > currentRank));
        CurrentLabel = localization["CurrentPlan"];
        // A pending checkout keeps the buy label even on the current plan.
        ActionLabel = current && !pendingCheckout ? CurrentLabel : localization["BuyPlan"];
    }

    public string Code { get; }
    public string DisplayName { get; }
    public string CrownSource { get; }
    public string Accent { get; }
    public string Foreground { get; }
    public string PresetsText { get; }
    public string EventsText { get; }
    public string CommandsText { get; }
    public string LayoutsText { get; }
    public string Description { get; }
    public string TimeLabel { get; }
    public string TimeText { get; }
    public string PriceText { get; }
    public string PriceSuffix { get; }
    public string TimeIconSource => "/WELVINEX;component/Assets/SystemIcons/plan.png";
    public string PriceIconSource => "/WELVINEX;component/Assets/SystemIcons/coin.png";
    public bool IsCurrent { get; }
    public bool IsFeatured { get; }
    /// <summary>
    /// The FREE plan never offers a purchase button.
    /// </summary>
    public bool ShowAction => Code != "FREE";
    public string CurrentLabel { get; }
    public string ActionLabel { get; }
    public bool IsActionEnabled { get; }
}

public sealed record PlanComparisonRowViewModel(string Label, string IconSource, string Free, string Pro, string Premium, bool Symbols = false, bool IsEmphasized = false);
