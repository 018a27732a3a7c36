/*
 * Turns a plan expiry time into local display text, either an exact date and time or a count of
 * calendar days left.
 */
using CybeRia.Core;
using CybeRia.Wpf.Services;
using System.Windows;

namespace CybeRia.Wpf.ViewModels;

public static class PlanExpiryDisplay
{
    /// <summary>
    /// A value with unspecified kind is treated as UTC before converting to local time.
    /// </summary>
    public static DateTime ToLocalTime(DateTime value) => (value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    }).ToLocalTime();
    public static int RemainingCalendarDays(DateTime expiry, DateTime localNow)
    {
        var local = ToLocalTime(expiry);
        var current = localNow.Kind == DateTimeKind.Utc ? localNow.ToLocalTime() : localNow;
        // Counts calendar-date differences, but any expiry still ahead counts as at least 1, so
        // 23:00 today seen at 10:00 gives 1, not 0.
        return local <= current ? 0 : Math.Max(1, (local.Date - current.Date).Days);
    }
    public static string ExactText(DateTime? expiry, LocalizationManager localization) =>
        expiry is null ? localization["NoPlanExpiry"] : string.Format(localization["ExpiresFormat"], ToLocalTime(expiry.Value).ToString("dd/MM/yyyy HH:mm"));
    public static string RemainingText(DateTime? expiry, LocalizationManager localization, DateTime? localNow = null)
    {
        if (expiry is null) return localization["NoExpiryShort"];
        var days = RemainingCalendarDays(expiry.Value, localNow ?? DateTime.Now);
        if (days <= 0) return localization["Expired"];
        return days == 1 ? localization["OneDayLeft"] : string.Format(localization["DaysLeft"], days);
    }
}
