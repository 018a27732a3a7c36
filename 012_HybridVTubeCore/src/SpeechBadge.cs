namespace HybridVTube.Core;

public sealed class AudioSettings
{
    /// <summary>
    /// Speaking starts above SpeakThreshold and stops below the lower of the two, so levels
    /// in between keep the previous state.
    /// </summary>
    public double SpeakThreshold { get; set; } = 100;
    public double SilenceThreshold { get; set; } = 70;
    public double AttackMs { get; set; } = 60;
    public double ReleaseMs { get; set; } = 250;
    public double SmoothingMs { get; set; } = 80;
    public double MinimumSpeakingMs { get; set; } = 150;
    public double NoiseGate { get; set; } = .008;
    public double Sensitivity { get; set; } = 4;
}

public record AudioFrame(double Level, bool Speaking, bool Available, DateTimeOffset Timestamp);
