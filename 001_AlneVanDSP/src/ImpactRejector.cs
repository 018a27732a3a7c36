/*
 * Briefly attenuates frames that look like isolated knocks or clicks; it is fed one frame per call
 * on a ±32768 scale. Each call measures RMS and peak, tracks recent speech, and tests the frame
 * from two calls earlier against its neighbours. A hit ramps gain toward 0.04 for two frames,
 * unless speech is being held or the current frame jumps with likely speech.
 */
namespace AlneVan.DSP;

internal sealed class ImpactRejector
{
    private float _beforeOlderRms;
    private float _olderRms;
    private float _olderPeak;
    private float _previousRms;
    private float _previousPeak;
    private int _speechStreak;
    private int _speechHold;
    private int _rejectFrames;
    private float _gain = 1;

    public void Process(ReadOnlySpan<float> input, Span<float> output, float probability, bool enabled, float strength)
    {
        double energy = 0;
        var peak = 0f;
        foreach (var sample in input)
        {
            var value = sample / 32768f;
            energy += value * value;
            peak = Math.Max(peak, Math.Abs(value));
        }
        var rms = (float)Math.Sqrt(energy / input.Length);
        _speechStreak = probability > .6f && rms > .002f ? _speechStreak + 1 : 0;
        if (_speechStreak >= 3)
        {
            _speechHold = 20;
        }
        else if (_speechHold > 0)
        {
            _speechHold--;
        }

        var baseline = Math.Max(0.0001f, Math.Max(_beforeOlderRms, _previousRms));
        // The older frame counts as an impact when its RMS exceeds 3.5 times the louder neighbour
        // and its peak exceeds 3.5 times its own RMS.
        var impact = _olderPeak > .012f && _olderRms > baseline * 3.5f && _olderPeak > _olderRms * 3.5f;
        if (enabled && strength >= 0.95f && impact && _speechHold == 0) _rejectFrames = 2;
        if (rms > Math.Max(.002f, _previousRms * 3) && probability > .55f) _rejectFrames = 0;
        var target = enabled && _rejectFrames > 0 ? .04f : 1f;
        for (var i = 0; i < output.Length; i++)
        {
            // Gain falls at 0.15 per sample and recovers ten times slower.
            _gain += (target - _gain) * (target < _gain ? .15f : .015f);
            output[i] *= _gain;
        }
        if (_rejectFrames > 0) _rejectFrames--;
        _beforeOlderRms = _olderRms;
        _olderRms = _previousRms;
        _olderPeak = _previousPeak;
        _previousRms = rms;
        _previousPeak = peak;
    }
}
