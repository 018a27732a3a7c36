namespace AlneVan.Core;

/// <summary>The voice studio's persisted settings; changed with with-expressions and stored as JSON.</summary>
public sealed record AppSettings
{
    public VoiceSettings Voice { get; init; } = new();
    /// <summary>Null when no device of the kind is found; the store then writes null rather than failing.</summary>
    public string? InputDeviceId { get; init; } = "";
    public string? OutputDeviceId { get; init; } = "";
    public string? MonitoringDeviceId { get; init; } = "";
    public bool Monitoring { get; init; }
    public RecordingSource RecordingSource { get; init; }
    public VoiceMode Mode { get; init; }
    public AiQuality AiQuality { get; init; } = AiQuality.Balanced;
    public string PythonPath { get; init; } = "";
    public string RvcRoot { get; init; } = "";
    public string RuntimePreference { get; init; } = "auto";
    public bool HalfPrecision { get; init; } = true;
    public string ModelFolder { get; init; } = Path.Combine(AppPaths.Data, "Models");
    public string Language { get; init; } = "vi";
    public string SelectedVoiceId { get; init; } = "natural";
    public string? StreamingMicrophoneId { get; init; }

    /// <summary>
    /// Brings settings written by an older version up to date: a zero gain (which would silence the
    /// signal) and blank folder or voice fields take their defaults.
    /// </summary>
    public AppSettings UpgradeAudioSettings() => this with
    {
        Voice = Voice with { InputGain = Voice.InputGain > 0 ? Voice.InputGain : 1f, OutputGain = Voice.OutputGain > 0 ? Voice.OutputGain : 1f },
        ModelFolder = string.IsNullOrWhiteSpace(ModelFolder) ? Path.Combine(AppPaths.Data, "Models") : ModelFolder,
        SelectedVoiceId = string.IsNullOrWhiteSpace(SelectedVoiceId) ? "natural" : SelectedVoiceId,
        RuntimePreference = string.IsNullOrWhiteSpace(RuntimePreference) ? "auto" : RuntimePreference
    };
}
