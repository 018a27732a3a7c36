/*
 * Describes one published event as an immutable record whose init-only properties map to camelCase
 * JSON names. It carries who triggered the event, the gift or function involved, timing values and
 * the alert display options. Defaults such as volume 100, a 1000 ms duration and the shown-element
 * flags apply whenever a value is not set.
 */
using System.Text.Json.Serialization;

namespace CybeRia.Core;

/// <summary>
/// As a record, two instances with equal property values compare equal, and changed copies are made
/// with a with expression.
/// </summary>
public sealed record OverlayPublishedEvent
{
    [JsonPropertyName("sequence")]
    public long Sequence { get; init; }

    [JsonPropertyName("eventId")]
    public string EventId { get; init; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; init; } = string.Empty;

    [JsonPropertyName("nickname")]
    public string Nickname { get; init; } = string.Empty;

    [JsonPropertyName("giftName")]
    public string GiftName { get; init; } = string.Empty;

    [JsonPropertyName("count")]
    public int Count { get; init; }

    [JsonPropertyName("functionName")]
    public string FunctionName { get; init; } = string.Empty;

    [JsonPropertyName("giftImage")]
    public string GiftImage { get; init; } = string.Empty;

    [JsonPropertyName("functionImage")]
    public string FunctionImage { get; init; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public long CreatedAt { get; init; }

    /// <summary>
    /// Never serialized, so this flag stays on the publishing side, and a deserialized instance
    /// gets true from its initializer.
    /// </summary>
    [JsonIgnore]
    public bool ShowInTriggerOverlay { get; init; } = true;

    [JsonPropertyName("alertVolume")]
    public int AlertVolume { get; init; } = 100;

    [JsonPropertyName("alertEnabled")]
    public bool AlertEnabled { get; init; }

    [JsonPropertyName("alertMedia")]
    public string AlertMedia { get; init; } = string.Empty;

    [JsonPropertyName("alertMediaKind")]
    public string AlertMediaKind { get; init; } = string.Empty;

    [JsonPropertyName("alertDurationMs")]
    public int AlertDurationMs { get; init; } = 1000;

    [JsonPropertyName("alertUseMediaDuration")]
    public bool AlertUseMediaDuration { get; init; }

    [JsonPropertyName("alertShowUsername")]
    public bool AlertShowUsername { get; init; } = true;

    [JsonPropertyName("alertShowEventName")]
    public bool AlertShowEventName { get; init; } = true;

    [JsonPropertyName("alertShowBrand")]
    public bool AlertShowBrand { get; init; } = true;

    [JsonPropertyName("alertAnimation")]
    public string AlertAnimation { get; init; } = "None";

    [JsonPropertyName("alertPriority")]
    public int AlertPriority { get; init; }

    /// <summary>
    /// Nullable, so having no order stays distinct from an order of zero.
    /// </summary>
    [JsonPropertyName("alertEventOrder")]
    public int? AlertEventOrder { get; init; }
}
