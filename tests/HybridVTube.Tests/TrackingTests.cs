/*
 * Checks face calibration and learned gestures using synthetic tracker frames. Each frame is built
 * from a fixed start time plus a number of seconds, so the timing is exact. Calibration is fed
 * eight seconds of frames, with yaw either steady or jumping back and forth, and must complete or
 * fail and update the settings to match. A gesture is recorded from a sine head sway, and a
 * recognizer must fire it once on a new sway and never on a still head.
 */
using HybridVTube.Core;

namespace HybridVTube.Tests;

/// <summary>Face calibration and learned gestures, fed with camera frames as the tracker sends them.</summary>
public class TrackingTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Everything but yaw, pitch and time stays constant, so any motion the processors see comes
    /// only from those two inputs.
    /// </summary>
    private static FaceFrame Face(double seconds, double yaw = 0, double pitch = 0) =>
        new(Mouth: .1, BlinkLeft: .1, BlinkRight: .1, Smile: 0, Brow: 0, Pitch: pitch, Yaw: yaw, Roll: 2, X: 0, Y: 0, Confidence: 1, Timestamp: T0.AddSeconds(seconds));

    [Theory]
    [InlineData(0, "Complete", 6)]
    [InlineData(10, "Failed", 0)]
    public void Calibration_completes_on_a_steady_face_and_fails_on_a_restless_one(double jitter, string state, double centerPitch)
    {
        var settings = new FaceTrackingSettings { YawOffset = 5 };
        var processor = new FaceTrackingProcessor(settings);
        processor.BeginCalibration(T0);

        // 161 frames at 0.05 s cover 0 to 8 s with yaw at -4; jitter 10 makes it alternate between
        // 6 and -14.
        for (var i = 0; i <= 160; i++) processor.Process(Face(i * .05, yaw: -4 + (i % 2 == 0 ? jitter : -jitter), pitch: 6));

        Assert.Equal(state, processor.CalibrationState);
        Assert.Equal(centerPitch, settings.CenterPitch);
        // A completed calibration is expected to set YawOffset from 5 to 0, while a failed one
        // leaves it at 5 and CenterPitch at 0.
        Assert.Equal(state == "Complete" ? 0 : 5, settings.YawOffset);
    }

    [Fact]
    public void Recorded_head_sway_is_recognised_but_a_still_head_is_not()
    {
        // Yaw swings ±20 degrees with a 2-second period.
        double Sway(double t) => 20 * Math.Sin(2 * Math.PI * t / 2);
        var recorder = new GestureRecorder();
        recorder.Start("Sway", "assets/live2d/wave.motion3.json", false, 2, T0);
        // 31 frames at 0.1 s span 3 s, and the sway is shifted back by one second; only yaw moves,
        // so the gesture is expected to use channel 0 alone.
        for (var i = 0; i <= 30; i++) recorder.Push(Face(i * .1, yaw: Sway(i * .1 - 1)));
        Assert.Equal("Ready", recorder.State);
        var gesture = recorder.Pending!;
        Assert.Equal([0], gesture.Channels);
        Assert.Throws<ArgumentOutOfRangeException>(() => recorder.Start("Bad", "f", false, 2, T0, (GestureParts)64));

        var recognizer = new GestureRecognizer();
        // Five seconds of sway starting at t = 10 must trigger the gesture exactly once, not once
        // per period.
        var fired = Enumerable.Range(0, 50).Select(i => recognizer.Push(Face(10 + i * .1, yaw: Sway(i * .1)), [gesture])).ToList();
        Assert.Same(gesture, fired.First(g => g is not null));
        Assert.Equal(1, fired.Count(g => g is not null));

        var still = new GestureRecognizer();
        Assert.All(Enumerable.Range(0, 50), i => Assert.Null(still.Push(Face(20 + i * .1), [gesture])));
    }
}
