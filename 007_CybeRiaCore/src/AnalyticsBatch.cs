/*
 * Property-only classes with no logic: an AnalyticsBatch holds installation fields and a list of
 * AnalyticsSession records, and AnalyticsAck holds an acceptance flag, binding fields and a
 * country code. Every string and collection starts non-null.
 */
using System.Collections.Generic;

namespace CybeRia.Core;

public sealed class AnalyticsBatch
{
    public int Protocol { get; set; } = 1;
    public string InstallationId { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
    public string Source { get; set; } = "DIRECT";
    public string Language { get; set; } = "en";
    /// <summary>
    /// Starts as an empty list, so sessions can be added without a null check.
    /// </summary>
    public List<AnalyticsSession> Sessions { get; set; } = new();
}

public sealed class AnalyticsSession
{
    public string Bucket { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Binding { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string Day { get; set; } = string.Empty;
    public string Language { get; set; } = "en";
    public string Version { get; set; } = "1.3.3";
    public string Os { get; set; } = string.Empty;
    public int AppSeconds { get; set; }
    public int LiveSeconds { get; set; }
    public int ConnectAttempts { get; set; }
    public int ConnectSuccesses { get; set; }
    /// <summary>
    /// Maps string keys to int values and starts empty.
    /// </summary>
    public Dictionary<string, int> Features { get; set; } = new();
    public int Revision { get; set; }
}

public sealed class AnalyticsAck
{
    public bool Accepted { get; set; }
    public string Binding { get; set; } = string.Empty;
    public string BindingUserId { get; set; } = string.Empty;
    public string BindingPlan { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "ZZ", not to an empty string like the other string fields.
    /// </summary>
    public string Country { get; set; } = "ZZ";
}
