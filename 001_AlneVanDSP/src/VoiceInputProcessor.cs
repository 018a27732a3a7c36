/*
 * A lighter 48 kHz input chain: smoothed input gain, the suppressor in preserve-speech mode
 * analysing a 65 Hz high-passed copy, then a noise gate. Settings arrive with each call, and the
 * gate is reconfigured only when a different object arrives.
 */
using AlneVan.Core;
namespace AlneVan.DSP;
public sealed class VoiceInputProcessor : IDisposable
{
    /// <summary>
    /// 1440 samples at 48 kHz is 30 ms.
    /// </summary>
    public double LatencyMs => SpeechNoiseSuppressor.LatencySamples * 1000d / 48000;
    private readonly SpeechNoiseSuppressor _noise = new(preserveSpeech: true);
    private readonly Biquad _highPass = new();
    private readonly NoiseGate _gate = new(48000);
    private float _gain = 1;
    private VoiceSettings _previous;
    public VoiceInputProcessor() => _highPass.Configure(48000, 65, 0, .707, highPass: true);
    public void Process(Span<float> samples, VoiceSettings settings)
    {
        if (!ReferenceEquals(_previous, settings))
        {
            if (_previous is null) _gain = settings.MicMute ? 0 : settings.InputGain;
            // The threshold is capped at −60 dB and the hold raised to at least 200 ms, so this
            // gate opens at lower levels and stays open longer than the settings alone would give.
            _gate.Configure(settings with { GateThresholdDb = Math.Min(settings.GateThresholdDb, -60), GateHoldMs = Math.Max(settings.GateHoldMs, 200) });
            _previous = settings;
        }
        for (var i = 0; i < samples.Length; i++)
        {
            _gain += ((settings.MicMute ? 0 : settings.InputGain) - _gain) * .002f;
            var x = float.IsFinite(samples[i]) ? Math.Clamp(samples[i], -1, 1) * _gain : 0;
            var suppressed = _noise.Process(x, _highPass.Process(x), settings.NoiseReduction && !settings.Bypass, settings.Suppression);
            samples[i] = _gate.Process(suppressed, settings.NoiseGate && !settings.Bypass);
        }
    }
    public void Dispose() => _noise.Dispose();
}
