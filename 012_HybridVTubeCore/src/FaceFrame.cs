/*
 * Holds one timestamped set of face values, head angles, position and confidence as a positional
 * record with value equality.
 */
namespace HybridVTube.Core;

/// <summary>
/// Trailing parameters have defaults, so callers can omit them; VisualMouth stays null unless
/// given.
/// </summary>
public record FaceFrame(
    double Mouth,
    double BlinkLeft,
    double BlinkRight,
    double Smile,
    double Brow,
    double Pitch,
    double Yaw,
    double Roll,
    double X,
    double Y,
    double Confidence,
    DateTimeOffset Timestamp,
    double GazeX = 0,
    double GazeY = 0,
    bool PoseFiltered = false,
    double? VisualMouth = null,
    double Smirk = 0,
    double Surprise = 0);
