using System.Text.Json.Serialization;

namespace AlneVan.Core;

/// <summary>One voice of the library: a basic DSP preset or an RVC model.</summary>
public sealed record VoiceProfile
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; init; } = "";
    public string Category { get; init; } = "Custom";
    public string Description { get; init; } = "";
    public string? Thumbnail { get; init; }
    public string? ModelPath { get; init; }
    public string? IndexPath { get; init; }
    public string AvailabilityStatus { get; init; } = "Model Not Installed";
    public string LicenseMetadata { get; init; } = "";
    public string? ModelVersion { get; init; }
    public int ModelSampleRate { get; init; }
    public bool HasF0 { get; init; }
    public string? Sha256 { get; init; }
    public VoiceSettings RecommendedSettings { get; init; } = new();
    public AiVoiceTuning? SavedTuning { get; init; }
    /// <summary>Stored, not derived: AI showcase profiles have no model either.</summary>
    public bool IsBasic { get; init; }

    [JsonIgnore]
    public bool CanUse => IsBasic || AvailabilityStatus == "Ready" && ModelPath is not null;
}
