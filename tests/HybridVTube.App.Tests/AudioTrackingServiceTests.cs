/*
 * Checks the speaking hysteresis in AudioTrackingService by feeding constant-level 10 ms blocks
 * against a clock the test moves forward itself, so the results do not depend on real time.
 */
using HybridVTube.Core;
using HybridVTube.Tracking;

namespace HybridVTube.App.Tests;

public sealed class AudioTrackingServiceTests
{
    /// <summary>
    /// Starts at the Unix epoch and moves 10 ms per block.
    /// </summary>
    DateTimeOffset _now = DateTimeOffset.UnixEpoch;

    /// <summary>Feeds 10 ms blocks (48 kHz) of a constant signal whose RMS is amplitude.</summary>
    AudioFrame Feed(AudioTrackingService audio, float amplitude, int milliseconds)
    {
        // 480 samples at 48,000 Hz last 10 ms.
        var block = Enumerable.Repeat(amplitude, 480).ToArray();
        for (var t = 0; t < milliseconds; t += 10) { _now = _now.AddMilliseconds(10); audio.Accept(block, 48000, _now); }
        return audio.Latest;
    }

    [Fact]
    public void Speaking_starts_above_the_speak_threshold_and_holds_until_below_the_silence_threshold()
    {
        var audio = new AudioTrackingService(new AudioSettings());
        // RMS .05 times sensitivity 4 is level 200; .02 gives 80, between silence 70 and speak 100.
        Assert.False(Feed(audio, .05f, 60).Speaking);
        var loud = Feed(audio, .05f, 600);
        Assert.True(loud.Speaking);
        Assert.Equal(200, loud.Level, 0);
        var between = Feed(audio, .02f, 1000);
        Assert.True(between.Speaking);
        Assert.Equal(80, between.Level, 0);
        // 400 ms of silence ends speaking.
        Assert.False(Feed(audio, 0, 400).Speaking);

        var quiet = new AudioTrackingService(new AudioSettings());
        // A fresh tracker that only ever hears level 80 never starts speaking; that level only
        // keeps going speech that has already started.
        Assert.False(Feed(quiet, .02f, 1000).Speaking);
        Assert.Equal(0, Feed(quiet, .005f, 1000).Level, 0);
    }

    [Fact]
    public void With_the_speak_threshold_under_the_silence_threshold_a_level_between_them_keeps_speaking()
    {
        var audio = new AudioTrackingService(new AudioSettings { SpeakThreshold = 40 });
        // RMS .01375 gives level 55, above speak 40 and below silence 70.
        Assert.True(Feed(audio, .01375f, 300).Speaking);
        // Each of 300 further 10 ms blocks must still report speaking.
        Assert.All(Enumerable.Range(0, 300).Select(_ => Feed(audio, .01375f, 10).Speaking), Assert.True);
    }
}
