/*
 * Reduces alert settings to what the account's plan allows, for both the editable
 * AlertConfiguration and the OverlayPublishedEvent record. Both overloads disable non-gift
 * triggers without all-trigger access and video media without video upload (the configuration
 * overload exempts gift-image alerts). Without customization they force a one-second duration
 * except for some GIFs and remove animation, username and event name. Both set branding from
 * OverlayBrandingPolicy.
 */
namespace CybeRia.Core;

public static class EventAlertPolicy
{
    public static bool IsGif(string? mediaKind) => string.Equals(mediaKind, "Gif", StringComparison.OrdinalIgnoreCase);

    public static bool CanUseTrigger(string? type, PlanLimits limits) =>
        limits.CanUseAlertsOnAllTriggers || string.Equals(type, "gift", StringComparison.OrdinalIgnoreCase);

    public static AlertConfiguration Effective(AlertConfiguration source, PlanLimits limits, string triggerType = "Gift")
    {
        var effective = source.Clone();
        if (!CanUseTrigger(triggerType, limits)) effective.Enabled = false;
        effective.ShowBrand = OverlayBrandingPolicy.ShowAlertLogo(limits);
        if (!limits.CanCustomizeEventAlert)
        {
            // A GIF that plays for its own media duration keeps its timing; any other media gets a
            // fixed one second.
            if (!IsGif(effective.MediaKind) || !effective.UseMediaDuration)
            {
                effective.DurationMs = 1000;
                effective.UseMediaDuration = false;
            }
            effective.Animation = "None";
            effective.ShowUsername = false;
            effective.ShowEventName = false;
        }
        if (!limits.CanUploadAlertVideo && !effective.UseGiftImage && effective.MediaKind.Equals("Video", StringComparison.OrdinalIgnoreCase))
            effective.Enabled = false;
        return effective;
    }

    /// <summary>
    /// Unlike the configuration overload, any GIF keeps its stored duration here, while the
    /// use-media-duration flag is cleared without customization.
    /// </summary>
    public static OverlayPublishedEvent Effective(OverlayPublishedEvent source, PlanLimits limits) =>
        source with
        {
            AlertEnabled = source.AlertEnabled && CanUseTrigger(source.Type, limits) && (limits.CanUploadAlertVideo || !source.AlertMediaKind.Equals("Video", StringComparison.OrdinalIgnoreCase)),
            AlertDurationMs = limits.CanCustomizeEventAlert || IsGif(source.AlertMediaKind)
                ? source.AlertDurationMs
                : 1000,
            AlertUseMediaDuration = limits.CanCustomizeEventAlert && source.AlertUseMediaDuration,
            AlertAnimation = limits.CanCustomizeEventAlert ? source.AlertAnimation : "None",
            AlertShowUsername = limits.CanCustomizeEventAlert && source.AlertShowUsername,
            AlertShowEventName = limits.CanCustomizeEventAlert && source.AlertShowEventName,
            AlertShowBrand = OverlayBrandingPolicy.ShowAlertLogo(limits)
        };
}
