/*
 * Enforces upload limits on alert videos by throwing InvalidOperationException with a user-facing
 * message at the first rule broken. Validate runs the size check before the duration checks.
 */
using System;

namespace CybeRia.Core;

public static class AlertVideoPolicy
{
    public const long MaxBytes = 20 * 1024 * 1024;
    public const double MaxSeconds = 20.0;

    public static void ValidateSize(long bytes)
    {
        if (bytes <= 0) throw new InvalidOperationException("The video file is empty.");
        // The limit is exclusive: a file of exactly 20971520 bytes is rejected.
        if (bytes >= MaxBytes) throw new InvalidOperationException("Each video must be smaller than 20 MB.");
    }

    public static void Validate(long bytes, double? seconds)
    {
        ValidateSize(bytes);
        // Null, zero, negative and NaN fail the pattern test, and positive infinity passes it but
        // is caught by IsFinite.
        if (seconds is not > 0 || !double.IsFinite(seconds!.Value))
            throw new InvalidOperationException("Cannot read the video duration. Choose a playable MP4 or WebM video.");
        // Exactly 20.0 seconds is still accepted.
        if (seconds > MaxSeconds)
            throw new InvalidOperationException("Each video must be at most 20 seconds long.");
    }
}
