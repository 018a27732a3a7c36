/*
 * Holds the active plan catalog and the rules that derive each plan's entitlements from it.
 * PlanPolicy keeps one shared PlanConfiguration behind a lock. It starts from CreateDefault and
 * can be replaced through TryApply, which checks and clamps an incoming catalog before swapping it
 * in, or restored by Reset. Free, Pro and Premium are looked up in that catalog on every access,
 * God is built from Premium, and For and ForCode map an account or a code string to one of them.
 * PlanStatePolicy then takes a PlanLimits and rewrites an AppState in place so presets, event
 * alerts and overlay widgets stay within it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CybeRia.Core;

/// <summary>
/// Runtime catalog of the three subscription plans.
///
/// The built-in revision is the default catalog. A remote catalog may
/// replace it; proposed limits are clamped to fixed bounds.
/// </summary>
public sealed class PlanConfiguration
{
    /// <summary>
    /// TryApply copies Id, Name, Revision and UpdatedAt unchanged from the applied catalog; no
    /// bounds are applied to them.
    /// </summary>
    public string Id { get; set; } = "built-in-default";

    public string Name { get; set; } = "WELVINEX default";

    public string Revision { get; set; } = "built-in-v107";

    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Empty by default; PlanPolicy only installs catalogs holding FREE, PRO and PREMIUM, either
    /// from CreateDefault or after TryApply has found all three.
    /// </summary>
    public List<PlanLimits> Plans { get; set; } = new();
}

/// <summary>
/// Canonical personal plan entitlements.
///
/// GOD is a legacy administrator plan only.
/// </summary>
public static class PlanPolicy
{
    /// <summary>
    /// Guards swaps of _catalog; readers take the reference under the same lock, but a returned
    /// catalog and its list are not locked after that.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Starts as the built-in catalog, so lookups work before any TryApply.
    /// </summary>
    private static PlanConfiguration _catalog = CreateDefault();

    /// <summary>Current catalog in rank order: FREE, PRO, PREMIUM.</summary>
    public static PlanConfiguration Catalog
    {
        get
        {
            lock (Sync) return _catalog;
        }
    }

    /// <summary>
    /// Each access re-reads the current catalog, so values change after TryApply or Reset; the
    /// First call in ForPublicCode would throw on an absent code, which the installed catalogs
    /// never have.
    /// </summary>
    public static PlanLimits Free => ForPublicCode("FREE");
    public static PlanLimits Pro => ForPublicCode("PRO");
    public static PlanLimits Premium => ForPublicCode("PREMIUM");

    /// <summary>
    /// Rebuilt from the current Premium on each access, so fields not overridden here, such as
    /// MediaStorageBytes and the branding settings, follow Premium; Rank 3 places it above the
    /// public plans.
    /// </summary>
    public static PlanLimits God => Premium with
    {
        Code = "GOD",
        Rank = 3,
        MaxPresets = 100,
        MaxEventsPerPreset = 222,
        MaxCommandsPerEvent = 50,
        Accent = "#FF3048",
        Foreground = "#FFFFFF",
        DisplayName = "GOD",
        Description = "Legacy administrator plan",
        MonthlyPrice = "$0",
        YearlyPrice = "$0",
        IsFeatured = false,
        CanUseOverlayMultiPage = true,
        CanUseOverlayFilter = true,
        CanUseLikesGoalOverlay = true,
        CanUseFollowGoalOverlay = true,
        CanUseAlertsOnAllTriggers = true
    };

    /// <summary>
    /// Ascending rank order matters: the RequiredFor helpers take the first match, so they return
    /// the cheapest plan that qualifies. Leaving GOD out means capability and layout queries never
    /// name it.
    /// </summary>
    public static IReadOnlyList<PlanLimits> PublicPlans => [Free, Pro, Premium];
    /// <summary>
    /// GOD comes last, so count-based queries can answer GOD when no public plan allows the count.
    /// </summary>
    public static IReadOnlyList<PlanLimits> All => [Free, Pro, Premium, God];

    /// <summary>
    /// Returns a new instance on each call, so Reset never shares list objects with an earlier
    /// catalog. Storage is given in bytes: 500 MiB, 5 GiB and 10 GiB for FREE, PRO and PREMIUM.
    /// </summary>
    public static PlanConfiguration CreateDefault() => new()
    {
        Plans =
        [
            new PlanLimits("FREE", 0, 4, 14, 2, 2, false, false, false, false, false, false, "#22DDEB", "#061417")
            {
                MediaStorageBytes = 524288000L,
                CanAdjustOverlayColumns = true,
                CanChangeOverlayFont = true,
                CanAdjustCardSpacing = false,
                CanSelectOverlayLayout = true,
                CanUseCardAnimation = false,
                CanToggleOverlayFlags = true,
                CanChooseOverlayColors = false,
                DisplayName = "FREE",
                Description = "Start streaming with the essential WELVINEX tools.",
                MonthlyPrice = "$0",
                YearlyPrice = "$0"
            },
            new PlanLimits("PRO", 1, 20, 67, 20, 10, true, false, true, true, false, false, "#A855F7", "#FFFFFF")
            {
                MediaStorageBytes = 5368709120L,
                CanAdjustOverlayColumns = true,
                CanChangeOverlayFont = true,
                CanAdjustCardSpacing = true,
                CanSelectOverlayLayout = true,
                CanUseCardAnimation = true,
                CanToggleOverlayFlags = true,
                CanChooseOverlayColors = true,
                DisplayName = "PRO",
                Description = "More events, presets and complete overlay customization.",
                MonthlyPrice = "$9.99",
                YearlyPrice = "$99.99"
            },
            new PlanLimits("PREMIUM", 2, 50, 111, 40, 10, true, true, true, true, true, true, "#FFD766", "#281B00")
            {
                MediaStorageBytes = 10737418240L,
                CanAdjustOverlayColumns = true,
                CanChangeOverlayFont = true,
                CanAdjustCardSpacing = true,
                CanSelectOverlayLayout = true,
                CanUseCardAnimation = true,
                CanToggleOverlayFlags = true,
                CanChooseOverlayColors = true,
                DisplayName = "PREMIUM",
                Description = "Every WELVINEX overlay, Gacha and chat command feature.",
                MonthlyPrice = "$19.99",
                YearlyPrice = "$199.99",
                IsFeatured = true
            }
        ]
    };

    /// <summary>Apply a catalog, clamping every limit to its bounds.</summary>
    public static bool TryApply(PlanConfiguration? configuration)
    {
        // Rejects null, a null plan list or fewer than three entries; the catalog is left
        // unchanged on any false return.
        if (configuration?.Plans is not { Count: >= 3 }) return false;
        var result = new List<PlanLimits>(3);
        var order = new[] { ("FREE", 0), ("PRO", 1), ("PREMIUM", 2) };
        foreach (var (code, rank) in order)
        {
            // Matching is case-insensitive and the first entry for a code wins; duplicates and
            // codes other than the three are ignored. Example: entries "free", "Pro", "PREMIUM"
            // and "TRIAL" yield the three plans and drop TRIAL.
            var item = configuration.Plans.FirstOrDefault(p =>
                p.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
            // One missing code aborts the whole apply, so a partial catalog is never installed.
            if (item is null) return false;
            // Code and Rank are forced from the order table, so input can't reorder plans.
            // Example: MaxPresets 0 becomes 1 and 2000 becomes 1000. CanSelectOverlayLayout comes
            // from the unclamped MaxOverlayLayouts, so an input of 0 stores MaxOverlayLayouts 1
            // with layout selection off. Branding keys are derived from the input item, not from
            // the clamped copy. Storage is bounded to 50 MiB through 1 TiB, a blank DisplayName
            // becomes the code, and colors that fail SafeColor fall back to per-plan defaults.
            result.Add(item with
            {
                Code = code,
                Rank = rank,
                MaxPresets = Math.Clamp(item.MaxPresets, 1, 1000),
                MaxEventsPerPreset = Math.Clamp(item.MaxEventsPerPreset, 1, 5000),
                MaxCommandsPerEvent = Math.Clamp(item.MaxCommandsPerEvent, 1, 500),
                MaxOverlayLayouts = Math.Clamp(item.MaxOverlayLayouts, 1, 10),
                CanSelectOverlayLayout = item.MaxOverlayLayouts > 0,
                // FREE always keeps the overlay flag toggles.
                CanToggleOverlayFlags = code == "FREE" || item.CanToggleOverlayFlags,
                OverlayBrandingIntervalSeconds = Math.Clamp(
                    item.OverlayBrandingIntervalSeconds,
                    60,
                    86400),
                OverlayBrandingDurationSeconds = Math.Clamp(
                    item.OverlayBrandingDurationSeconds,
                    1,
                    30),
                OverlayBrandingKeys = OverlayBrandingPolicy.Keys(item).ToArray(),
                MediaStorageBytes = Math.Clamp(
                    item.MediaStorageBytes,
                    52428800L,
                    1099511627776L),
                DisplayName = string.IsNullOrWhiteSpace(item.DisplayName)
                    ? code : item.DisplayName.Trim(),
                Accent = SafeColor(item.Accent, code == "FREE" ? "#22DDEB" :
                    code == "PRO" ? "#A855F7" : "#FFD766"),
                Foreground = SafeColor(item.Foreground, code == "PREMIUM" ? "#281B00" : "#FFFFFF")
            });
        }
        // The new catalog is built in full before the lock is taken, so readers see either the old
        // catalog or the new one, never a mix.
        lock (Sync)
        {
            _catalog = new PlanConfiguration
            {
                Id = configuration.Id,
                Name = configuration.Name,
                Revision = configuration.Revision,
                UpdatedAt = configuration.UpdatedAt,
                Plans = result
            };
        }
        return true;
    }

    public static void Reset()
    {
        // Later reads of Free, Pro, Premium and God reflect the built-in values again.
        lock (Sync) _catalog = CreateDefault();
    }

    public static PlanLimits For(AccountState? account)
    {
        // Admin status is checked before expiry, so an admin with an expired plan still gets GOD;
        // Role is compared case-insensitively.
        if (account?.IsAdmin == true || account?.Role.Equals("ADMIN", StringComparison.OrdinalIgnoreCase) == true)
            return God;
        // An expiry at or before the current UTC time drops the account to FREE whatever its Plan
        // says, and a null expiry never expires. A null account falls through to ForCode(null),
        // which gives FREE.
        if (account?.PlanExpiresAtUtc is { } expiry && expiry <= DateTime.UtcNow)
            return Free;
        return ForCode(account?.Plan);
    }

    public static PlanLimits ForCode(string? plan)
    {
        // Characters that are not letters or digits are removed before upper-casing, so " pro "
        // and "Premium!" map to PRO and PREMIUM. Null, empty or unknown codes map to FREE.
        var normalized = new string((plan ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
        return normalized switch
        {
            "GOD" => God,
            "PREMIUM" => Premium,
            "PRO" => Pro,
            _ => Free
        };
    }

    /// <summary>
    /// Each returns the code of the first plan in All whose limit is at least count. Under an
    /// applied catalog every limit is clamped to at least 1, so any count up to 1 matches FREE.
    /// </summary>
    public static string RequiredForPresetCount(int count) =>
        RequiredFor(count, limits => limits.MaxPresets);

    public static string RequiredForEventCount(int count) =>
        RequiredFor(count, limits => limits.MaxEventsPerPreset);

    public static string RequiredForCommandCount(int count) =>
        RequiredFor(count, limits => limits.MaxCommandsPerEvent);

    /// <summary>
    /// The layout is clamped to 1..10 first, so 0 is treated as 1 and 15 as 10. Only plans with
    /// layout selection enabled qualify, and if none does, PREMIUM's code is returned rather than
    /// GOD's.
    /// </summary>
    public static string RequiredForOverlayLayout(int layout)
    {
        var value = Math.Clamp(layout, 1, 10);
        return PublicPlans.FirstOrDefault(limits =>
            limits.CanSelectOverlayLayout && value <= limits.MaxOverlayLayouts)?.Code
            ?? Premium.Code;
    }

    /// <summary>
    /// The selector is tested on FREE, PRO and PREMIUM in that order; when no public plan passes,
    /// the answer is still PREMIUM's code, even though PREMIUM failed the test.
    /// </summary>
    public static string RequiredForCapability(Func<PlanLimits, bool> selector) =>
        PublicPlans.FirstOrDefault(selector)?.Code ?? Premium.Code;

    private static PlanLimits ForPublicCode(string code)
    {
        lock (Sync)
            return _catalog.Plans.First(item =>
                item.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// When even GOD's limit is below count, GOD's code is still returned, so callers always get a
    /// code.
    /// </summary>
    private static string RequiredFor(int count, Func<PlanLimits, int> selector) =>
        All.FirstOrDefault(item => count <= selector(item))?.Code ?? God.Code;

    private static string SafeColor(string? value, string fallback)
    {
        // After trimming, accepts '#' followed by 6 or 8 hex digits and returns it upper-cased.
        // Example: " #a855f7 " gives "#A855F7", while "purple" or "#12345" give the fallback.
        var color = (value ?? string.Empty).Trim();
        return (color.Length is 7 or 9) && color[0] == '#' &&
            color[1..].All(Uri.IsHexDigit) ? color.ToUpperInvariant() : fallback;
    }
}

/// <summary>
/// Reduces a persisted or imported configuration to what its current plan permits.
/// </summary>
public static class PlanStatePolicy
{
    /// <summary>
    /// Works in place on the given state and returns true only when at least one value actually
    /// changed, so callers can tell whether the state was altered. Each check is independent, so a
    /// plan lacking several features has each related setting forced to its default.
    /// </summary>
    public static bool Normalize(AppState state, PlanLimits limits)
    {
        var changed = false;
        if (!limits.CanUseTextToSpeech && state.Settings.TextToSpeechEnabled)
        {
            state.Settings.TextToSpeechEnabled = false;
            changed = true;
        }

        foreach (var preset in state.Presets)
        {
            // The |= operator evaluates Set every time; with || the later assignments would be
            // skipped once one change had been found, leaving those fields unreduced.
            if (!limits.CanUseOverlayMultiPage) changed |= Set(preset.OverlayMultiPageEnabled, false, value => preset.OverlayMultiPageEnabled = value);
            if (!limits.CanUseOverlayFilter) changed |= Set(preset.OverlayFilter, "None", value => preset.OverlayFilter = value);
            // OverlayLayout is also reset to 1 when selection is allowed but the value lies
            // outside 1..MaxOverlayLayouts, for example layout 7 on a plan with 5 layouts.
            if (!limits.CanSelectOverlayLayout || preset.OverlayLayout < 1 || preset.OverlayLayout > limits.MaxOverlayLayouts)
                changed |= Set(preset.OverlayLayout, 1, value => preset.OverlayLayout = value);
            if (!limits.CanAdjustOverlayColumns) changed |= Set(preset.OverlayColumns, 8, value => preset.OverlayColumns = value);
            if (!limits.CanChangeOverlayFont) changed |= Set(preset.OverlayFontFamily, "Default", value => preset.OverlayFontFamily = value);
            // Spacing is cleared to null rather than set to a number.
            if (!limits.CanAdjustCardSpacing) changed |= Set(preset.OverlayCardMargin, (int?)null, value => preset.OverlayCardMargin = value);
            if (!limits.CanChooseOverlayColors)
            {
                changed |= Set(preset.OverlayBackgroundMode, "Color", value => preset.OverlayBackgroundMode = value);
                changed |= Set(preset.OverlayBackgroundColor, "Transparent", value => preset.OverlayBackgroundColor = value);
                changed |= Set(preset.OverlayCardColor, "#111923", value => preset.OverlayCardColor = value);
                changed |= Set(preset.OverlayCardBorderColor, "Default", value => preset.OverlayCardBorderColor = value);
            }
            if (!limits.CanToggleOverlayFlags)
            {
                changed |= Set(preset.OverlayShowChatValue, true, value => preset.OverlayShowChatValue = value);
                changed |= Set(preset.OverlayShowLikesRequired, true, value => preset.OverlayShowLikesRequired = value);
                changed |= Set(preset.OverlayShowAllLikesRequired, true, value => preset.OverlayShowAllLikesRequired = value);
                changed |= Set(preset.OverlayShowRepetition, true, value => preset.OverlayShowRepetition = value);
                changed |= Set(preset.OverlayShowFunctionName, true, value => preset.OverlayShowFunctionName = value);
                changed |= Set(preset.OverlayShowFunctionImage, true, value => preset.OverlayShowFunctionImage = value);
            }
            if (!limits.CanUseCardAnimation)
            {
                changed |= Set(preset.OverlayPageAnimation, "None", value => preset.OverlayPageAnimation = value);
                changed |= Set(preset.OverlayCardAnimation, "None", value => preset.OverlayCardAnimation = value);
                changed |= Set(preset.OverlayAnimationRepeatSeconds, 0, value => preset.OverlayAnimationRepeatSeconds = value);
            }
            // Every event of every preset is visited, even for plans that allow all alert
            // customization, because ShowBrand is set without any condition.
            foreach (var eventItem in preset.Events)
            {
                // The alert logo always follows the plan.
                changed |= Set(eventItem.Alert.ShowBrand,
                    OverlayBrandingPolicy.ShowAlertLogo(limits),
                    value => eventItem.Alert.ShowBrand = value);
                // Animation, username and event-name display are cleared whatever the media kind.
                if (!limits.CanCustomizeEventAlert)
                {
                    // A GIF that plays for its own duration keeps it; everything else falls back to 1000 ms.
                    if (!EventAlertPolicy.IsGif(eventItem.Alert.MediaKind) || !eventItem.Alert.UseMediaDuration)
                    {
                        changed |= Set(eventItem.Alert.DurationMs, 1000, value => eventItem.Alert.DurationMs = value);
                        changed |= Set(eventItem.Alert.UseMediaDuration, false, value => eventItem.Alert.UseMediaDuration = value);
                    }
                    changed |= Set(eventItem.Alert.Animation, "None", value => eventItem.Alert.Animation = value);
                    changed |= Set(eventItem.Alert.ShowUsername, false, value => eventItem.Alert.ShowUsername = value);
                    changed |= Set(eventItem.Alert.ShowEventName, false, value => eventItem.Alert.ShowEventName = value);
                }
                if (!limits.CanStartGachaFromEvent)
                {
                    // Only enabled gacha actions are touched, with WidgetKey compared
                    // case-insensitively; they stay in the list and are only disabled.
                    foreach (var action in eventItem.OverlayActions.Where(action =>
                        action.WidgetKey.Equals("gacha", StringComparison.OrdinalIgnoreCase) &&
                        action.Enabled))
                    {
                        action.Enabled = false;
                        changed = true;
                    }
                }
            }
        }

        // Each widget is compared with a newly created default for its own key.
        if (!limits.CanCustomizeOverlay)
        {
            foreach (var target in state.OverlayWidgets)
                changed |= ResetWidgetAppearance(target, OverlayWidgetSettings.CreateDefault(target.Key));
        }
        return changed;
    }

    // Restores every appearance field of the widget to its defaults.
    private static bool ResetWidgetAppearance(OverlayWidgetSettings target, OverlayWidgetSettings defaults)
    {
        // Fields outside this list, such as Key, are left as they are; the result is true if any
        // listed field differed.
        var changed = false;
        changed |= Set(target.Title, defaults.Title, value => target.Title = value);
        changed |= Set(target.Style, defaults.Style, value => target.Style = value);
        changed |= Set(target.FontFamily, defaults.FontFamily, value => target.FontFamily = value);
        changed |= Set(target.TextColor, defaults.TextColor, value => target.TextColor = value);
        changed |= Set(target.BackgroundColor, defaults.BackgroundColor, value => target.BackgroundColor = value);
        changed |= Set(target.AccentColor, defaults.AccentColor, value => target.AccentColor = value);
        changed |= Set(target.ImagePath, defaults.ImagePath, value => target.ImagePath = value);
        changed |= Set(target.ShowWinCount, defaults.ShowWinCount, value => target.ShowWinCount = value);
        changed |= Set(target.ShowLiveDuration, defaults.ShowLiveDuration, value => target.ShowLiveDuration = value);
        changed |= Set(target.ShowTotalFollows, defaults.ShowTotalFollows, value => target.ShowTotalFollows = value);
        changed |= Set(target.ShowTotalCoins, defaults.ShowTotalCoins, value => target.ShowTotalCoins = value);
        changed |= Set(target.ShowTotalLikes, defaults.ShowTotalLikes, value => target.ShowTotalLikes = value);
        changed |= Set(target.ShowViewerCount, defaults.ShowViewerCount, value => target.ShowViewerCount = value);
        changed |= Set(target.ShowCountdown, defaults.ShowCountdown, value => target.ShowCountdown = value);
        changed |= Set(target.ShowFunctionName, defaults.ShowFunctionName, value => target.ShowFunctionName = value);
        changed |= Set(target.SoundEnabled, defaults.SoundEnabled, value => target.SoundEnabled = value);
        changed |= Set(target.SoundAssetId, defaults.SoundAssetId, value => target.SoundAssetId = value);
        changed |= Set(target.SoundFileName, defaults.SoundFileName, value => target.SoundFileName = value);
        changed |= Set(target.SoundVolume, defaults.SoundVolume, value => target.SoundVolume = value);
        return changed;
    }

    private static bool Set<T>(T current, T value, Action<T> apply)
    {
        // Uses the type's default equality, so strings compare ordinally and case-sensitively: a
        // font "default" is replaced with "Default" and counts as a change.
        if (EqualityComparer<T>.Default.Equals(current, value)) return false;
        apply(value);
        return true;
    }
}
