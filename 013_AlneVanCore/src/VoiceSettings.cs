/*
 * Holds one immutable snapshot of voice-processing parameters. Properties are init-only, so
 * callers change settings with a `with` expression, which yields a new record. Value equality
 * compares every property.
 */
namespace AlneVan.Core;

public sealed record VoiceSettings
{
    /// <summary>
    /// Pitch, tone and EQ values default to zero, unlike the gains below.
    /// </summary>
    public float Pitch { get; init; }
    public float Timbre { get; init; }
    public float Brightness { get; init; }
    public float Bass { get; init; }
    public float Mid { get; init; }
    public float Treble { get; init; }
    public float Eq125 { get; init; }
    public float Eq500 { get; init; }
    public float Eq2000 { get; init; }
    public float Eq4000 { get; init; }
    public float Eq8000 { get; init; }
    /// <summary>
    /// Both gains start at 1.0 rather than zero.
    /// </summary>
    public float InputGain { get; init; } = 1.0f;
    public float OutputGain { get; init; } = 1.0f;
    /// <summary>
    /// Of these switches, only NoiseGate and Limiter default to true; the rest start off.
    /// </summary>
    public bool MicMute { get; init; }
    public bool OutputMute { get; init; }
    public bool Bypass { get; init; }
    public bool NoiseGate { get; init; } = true;
    public float GateThresholdDb { get; init; } = -48.0f;
    public float GateAttackMs { get; init; } = 2.0f;
    public float GateReleaseMs { get; init; } = 120.0f;
    public float GateHoldMs { get; init; } = 80.0f;
    public bool NoiseReduction { get; init; }
    public float Suppression { get; init; } = 1.0f;
    /// <summary>
    /// Most effect flags are followed by an amount with a non-zero default, which is set even while
    /// the flag is false.
    /// </summary>
    public bool Echo { get; init; }
    public float EchoMix { get; init; } = 0.2f;
    public bool Reverb { get; init; }
    public float ReverbMix { get; init; } = 0.18f;
    public bool Chorus { get; init; }
    public float ChorusMix { get; init; } = 0.25f;
    public bool Robot { get; init; }
    public float RobotHz { get; init; } = 65.0f;
    public bool Distortion { get; init; }
    public float Drive { get; init; } = 3.0f;
    public bool Telephone { get; init; }
    public bool Compressor { get; init; }
    public bool Limiter { get; init; } = true;
    public float IndexRate { get; init; } = 0.5f;
    public float RmsMix { get; init; } = 0.5f;
    public float Protect { get; init; } = 0.33f;
}
