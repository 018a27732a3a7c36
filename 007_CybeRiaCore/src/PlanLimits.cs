/*
 * An immutable record describing one plan tier's limits and feature gates. The constructor
 * supplies the counts, flags and colours, while the numeric Rank drives the derived gates: rank 0
 * is free, 1 unlocks most extras, 2 adds alert video upload. The remaining init properties carry
 * display, pricing and branding settings with defaults.
 */
namespace CybeRia.Core;

public sealed record PlanLimits(
    string Code,
    int Rank,
    int MaxPresets,
    int MaxEventsPerPreset,
    int MaxCommandsPerEvent,
    int MaxOverlayLayouts,
    bool CanToggleBrand,
    bool CanStartGachaFromEvent,
    bool CanUseTextToSpeech,
    bool CanCustomizeOverlay,
    bool CanUseGachaOverlay,
    bool CanUseChatCommentOverlay,
    string Accent,
    string Foreground)
{
    public bool IsFree => Rank == 0;
    public bool CanCustomizeEventAlert => Rank >= 1;
    public bool CanUploadAlertVideo => Rank >= 2;
    public bool CanImportVoiceModel => Rank >= 1;
    public bool CanUseAdvancedChatSpeech => Rank >= 1;
    public bool CanUseLive2DOutput => Rank >= 1;
    /// <summary>
    /// These init properties take their default from the primary-constructor Rank but, unlike the
    /// expression-bodied gates above, can be overridden with an object initializer or `with`.
    /// </summary>
    public bool CanUseAlertsOnAllTriggers { get; init; } = Rank >= 1;
    public bool CanUseOverlayMultiPage { get; init; } = Rank >= 1;
    public bool CanUseOverlayFilter { get; init; } = Rank >= 1;
    public bool CanUseLikesGoalOverlay { get; init; } = Rank >= 1;
    public bool CanUseFollowGoalOverlay { get; init; } = Rank >= 1;
    /// <summary>
    /// A value of zero or less falls back to the rank quota: rank 0 gives 524,288,000 bytes, rank 1
    /// gives 5,368,709,120, and any other rank gives 10 GiB.
    /// </summary>
    public long MediaStorageBytes { get; init; } = 0;
    /// <summary>Effective limit. Uses the explicit limit when set; otherwise falls back to a fixed quota by rank.</summary>
    public long MaxMediaStorageBytes => MediaStorageBytes > 0
        ? MediaStorageBytes
        : (Rank == 0 ? 500L * 1024 * 1024 : (Rank == 1 ? 5L : 10L) * 1024 * 1024 * 1024);
    /// <summary>
    /// These two default to true, while the five gates below default to false.
    /// </summary>
    public bool CanAdjustOverlayColumns { get; init; } = true;
    public bool CanChangeOverlayFont { get; init; } = true;
    public bool CanAdjustCardSpacing { get; init; }
    public bool CanSelectOverlayLayout { get; init; }
    public bool CanUseCardAnimation { get; init; }
    public bool CanToggleOverlayFlags { get; init; }
    public bool CanChooseOverlayColors { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string MonthlyPrice { get; init; } = "$0";
    public string YearlyPrice { get; init; } = "$0";
    public string MonthlyPeriod { get; init; } = "/ month";
    public string YearlyPeriod { get; init; } = "/ year";
    public string MonthlyPriceId { get; init; } = string.Empty;
    public string YearlyPriceId { get; init; } = string.Empty;
    public bool IsFeatured { get; init; } = false;
    public bool? AlertBrandingEnabled { get; init; } = null;
    public bool? OverlayBrandingEnabled { get; init; } = null;
    /// <summary>
    /// By default, branding shows for 3 seconds every 900 seconds.
    /// </summary>
    public int OverlayBrandingIntervalSeconds { get; init; } = 900;
    public int OverlayBrandingDurationSeconds { get; init; } = 3;
    /// <summary>
    /// No initializer, so this stays null unless set.
    /// </summary>
    public string[] OverlayBrandingKeys { get; init; }
}
