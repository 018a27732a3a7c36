/*
 * Sample-by-sample noise gate with hysteresis: an envelope follower opens it at the threshold, and
 * it closes only when the envelope drops below 60% of the threshold and the hold count runs out.
 * Gain fades with the attack and release coefficients set in Configure.
 */
using AlneVan.Core;
namespace AlneVan.DSP;
public sealed class NoiseGate(int sampleRate)
{
    float env, gain = 1;
    bool open = true;
    int hold;
    float threshold, attack, release;
    int holdSamples;
    public void Configure(VoiceSettings s)
    {
        threshold = MathF.Pow(10, s.GateThresholdDb / 20);
        attack = 1 - MathF.Exp(-1 / (sampleRate * Math.Max(.0005f, s.GateAttackMs / 1000)));
        release = 1 - MathF.Exp(-1 / (sampleRate * Math.Max(.005f, s.GateReleaseMs / 1000)));
        holdSamples = (int)(sampleRate * s.GateHoldMs / 1000);
    }
    public float Process(float x, bool enabled)
    {
        env += (Math.Abs(x) - env) * (Math.Abs(x) > env ? .3f : .002f);
        if (env >= threshold) { open = true; hold = holdSamples; }
        else if (env < threshold * .6f && --hold <= 0) open = false;
        var target = enabled && !open ? 0 : 1;
        gain += (target - gain) * (target > gain ? attack : release);
        return x * gain;
    }
}
