namespace HybridVTube.Core;

/// <summary>
/// One moment of the avatar as the sprite controller, the studio, the PNG view and the renderer read
/// it. Head pose is in degrees, blink/smile/mouth/brow as tracked, and VoiceLevel on the 0–1000 scale
/// that LoudThreshold uses; Sprite is filled in once the sprite controller has run.
/// </summary>
public sealed record AvatarFrame
{
    public double Time { get; init; }
    public double Pitch { get; init; }
    public double Yaw { get; init; }
    public double Roll { get; init; }
    public double BlinkLeft { get; init; }
    public double BlinkRight { get; init; }
    public double Smile { get; init; }
    public double Mouth { get; init; }
    public double Brow { get; init; }
    public double VoiceLevel { get; init; }
    public bool FaceAvailable { get; init; }
    public bool AudioAvailable { get; init; }
    public BaseState State { get; init; }
    public SpritePlayback? Sprite { get; init; }
}
