/*
 * Holds the signed-in account's profile, plan and feature flags as a plain mutable object, and
 * turns plan limits into overlay branding and canvas settings. OverlayBrandingPolicy reads a
 * PlanLimits instance: an explicit branding flag wins, and when it is null the free-plan flag
 * decides. Payload bundles those answers with clamped timings and a filtered key list into an
 * anonymous object. OverlayCanvasAppearance rewrites a PresetState in place, clamping counts and
 * mapping free-text choices onto fixed lists, with "None" as the fallback.
 */
namespace CybeRia.Core;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

/// <summary>
/// Starts unauthenticated with empty strings and the "USER", "FREE" and "ACTIVE" defaults, so a
/// fresh instance is never null-valued in its string fields.
/// </summary>
public sealed class AccountState
{
    public bool IsAuthenticated { get; set; }
    public string Id { get; set; } = "";
    public string GoogleId { get; set; } = "";
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    public string Role { get; set; } = "USER";
    public string Plan { get; set; } = "FREE";
    public DateTime? PlanStartedAtUtc { get; set; }
    public DateTime? PlanExpiresAtUtc { get; set; }
    public string Status { get; set; } = "ACTIVE";
    public string ServerUrl { get; set; } = "";
    public DateTime? SessionExpiresAtUtc { get; set; }
    public bool CanUsePresets { get; set; }
    public bool CanUseOverlays { get; set; }
    public bool HasUnlimitedEvents { get; set; }
    public bool IsAdmin { get; set; }
    public string LastError { get; set; } = "";
}

public static class OverlayBrandingPolicy
{
    /// <summary>
    /// The full set of overlay keys that may carry branding; Keys filters any requested list
    /// against it.
    /// </summary>
    public static readonly string[] OverlayKeys =
    [
        "trigger-actions", "likes", "follow", "top-gift", "top-streak", "countdown",
        "win-count", "smart-bar", "gacha", "top-donators", "top-likes", "chat-command"
    ];

    /// <summary>
    /// When AlertBrandingEnabled is null the result follows IsFree, so a free plan shows the alert
    /// logo unless the limits say otherwise.
    /// </summary>
    public static bool ShowAlertLogo(PlanLimits limits) =>
        limits.AlertBrandingEnabled ?? limits.IsFree;
    public static bool ShowPeriodicLogo(PlanLimits limits) =>
        limits.OverlayBrandingEnabled ?? limits.IsFree;
    /// <summary>
    /// Keeps only keys found here by case-sensitive match and drops repeats in first-seen order,
    /// e.g. ["likes","LIKES","likes","foo"] gives ["likes"]; a null list means every key, while an
    /// empty list gives none.
    /// </summary>
    public static IReadOnlyList<string> Keys(PlanLimits limits) =>
        limits.OverlayBrandingKeys?.Where(key => OverlayKeys.Contains(key, StringComparer.Ordinal)).Distinct().ToArray()
        ?? OverlayKeys;
    /// <summary>
    /// Interval is held to 60..86400 seconds and duration to 1..30, so an interval of 10 becomes 60
    /// and a duration of 0 becomes 1.
    /// </summary>
    public static object Payload(PlanLimits limits) => new
    {
        alert = ShowAlertLogo(limits),
        periodic = ShowPeriodicLogo(limits),
        interval = Math.Clamp(limits.OverlayBrandingIntervalSeconds, 60, 86400),
        duration = Math.Clamp(limits.OverlayBrandingDurationSeconds, 1, 30),
        keys = Keys(limits)
    };
}

public static class OverlayCanvasAppearance
{
    public static IReadOnlyList<string> Filters { get; } =
        ["None", "Grayscale", "Opacity 50%", "Sepia", "Cool Tint"];
    /// <summary>
    /// Page animations are the card animations minus Float and Pulse.
    /// </summary>
    public static IReadOnlyList<string> PageAnimations { get; } =
        OverlayCardAppearance.Animations.Where(value => value is not "Float" and not "Pulse").ToArray();

    /// <summary>
    /// Matching trims and ignores case but returns the list's own spelling, so " sepia " becomes
    /// "Sepia"; null or unknown input gives "None".
    /// </summary>
    public static string Filter(string? value) =>
        Filters.FirstOrDefault(item => item.Equals(value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "None";
    public static string PageAnimation(string? value) =>
        PageAnimations.FirstOrDefault(item => item.Equals(value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "None";
    /// <summary>
    /// Changes the preset in place; calling it again leaves an already normalized preset unchanged.
    /// </summary>
    public static void Normalize(PresetState preset)
    {
        preset.OverlayEventsPerPage = Math.Clamp(preset.OverlayEventsPerPage, 1, 100);
        preset.OverlayPageSeconds = Math.Clamp(preset.OverlayPageSeconds, 1, 300);
        preset.OverlayPageAnimation = PageAnimation(preset.OverlayPageAnimation);
        preset.OverlayFilter = Filter(preset.OverlayFilter);
        // Only the exact, case-sensitive "Image" survives; every other value, including "image",
        // becomes "Color".
        preset.OverlayBackgroundMode = preset.OverlayBackgroundMode == "Image" ? "Image" : "Color";
        preset.OverlayBackgroundImagePath ??= "";
        // With multi-page on, the card animation is forced to "None" and its repeat interval to 0.
        if (preset.OverlayMultiPageEnabled) { preset.OverlayCardAnimation = "None"; preset.OverlayAnimationRepeatSeconds = 0; }
    }
}
