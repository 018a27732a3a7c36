/*
 * Runs a 48 kHz mono voice-effects chain one sample at a time. The chain is input gain,
 * model-based noise suppression, noise gate, an optional spectral pitch/formant/denoise stage,
 * eight-band EQ, then blendable telephone, ring modulation, distortion, echo, chorus, reverb,
 * compression and bypass, and finally output gain and an optional limiter. Update publishes
 * settings, and each Process call picks them up at its start. Every toggle fades through a
 * per-sample smoother instead of switching. With the spectral stage on, InitializeAsync must run
 * before Process, because the dry delay line starts empty.
 */
using AlneVan.Core;

namespace AlneVan.DSP;

public sealed class BasicVoiceEngine : IVoiceEngine, IAsyncDisposable
{
    public int BlockSize => 240;
    /// <summary>
    /// (1024 + 1440) samples at 48 kHz is about 51.3 ms; without the spectral stage this is zero.
    /// </summary>
    public double AlgorithmicLatencyMs => _useSpectral ? (SpectralProcessor.Size + SpeechNoiseSuppressor.LatencySamples) * 1000d / _rate : 0;
    public string Name => "Basic DSP · phase vocoder";
    private readonly bool _useSpectral;
    private VoiceSettings _settings = new(), _applied;
    private SpectralProcessor _spectral = new();
    private SpeechNoiseSuppressor _suppression;
    /// <summary>
    /// Sized in InitializeAsync to the same sample count AlgorithmicLatencyMs reports, so the
    /// bypass signal lags by as much as the processed one.
    /// </summary>
    private float[] _dryDelay = [];
    private int _dryCursor;
    private NoiseGate _gate = new(48000);
    private readonly Biquad[] _eq = [.. Enumerable.Range(0, 8).Select(_ => new Biquad())];
    private readonly Biquad _highPass = new(), _phoneHigh = new(), _phoneLow = new();
    /// <summary>
    /// _delay holds two seconds of echo/chorus history and _reverb one second of reverb feedback;
    /// InitializeAsync reallocates both from the rate.
    /// </summary>
    private float[] _delay = new float[96000], _reverb = new float[48000];
    private int _cursor, _rate = 48000;
    private float _inputGain = 1, _outputGain = 1, _pitch, _timbre;
    private float _echoMix, _reverbMix, _chorusMix, _robotMix, _distMix, _phoneMix, _compressionMix, _bypassMix;
    private double _phase;
    private readonly float[] _eqGains = new float[8];

    public BasicVoiceEngine(bool useSpectral = true)
    {
        _useSpectral = useSpectral;
    }

    public ValueTask InitializeAsync(int sampleRate, CancellationToken cancellationToken = default)
    {
        if (sampleRate != 48000)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "Voice processing requires 48 kHz mono.");
        }

        _rate = sampleRate;
        _spectral = new SpectralProcessor();
        _gate = new NoiseGate(sampleRate);
        // A null _applied makes the next Process call jump gains, pitch and bypass straight to the
        // settings instead of fading from old values.
        _applied = null;
        _suppression?.Dispose();
        _suppression = _useSpectral ? new SpeechNoiseSuppressor() : null;
        _dryDelay = new float[_useSpectral ? SpectralProcessor.Size + SpeechNoiseSuppressor.LatencySamples : 1];
        _dryCursor = 0;
        foreach (var filter in _eq)
        {
            filter.Reset();
        }
        _highPass.Reset();
        _phoneHigh.Reset();
        _phoneLow.Reset();
        Array.Clear(_eqGains);
        _delay = new float[sampleRate * 2];
        _reverb = new float[sampleRate];
        _cursor = 0;
        _highPass.Configure(sampleRate, 75, 0, .707, highPass: true);
        _phoneHigh.Configure(sampleRate, 330, 0, .707, highPass: true);
        _phoneLow.Configure(sampleRate, 3300, 0, .707, lowPass: true);
        return default;
    }

    /// <summary>
    /// Only the reference is published; Process compares references, so the gate is reconfigured
    /// only when a new settings object is passed.
    /// </summary>
    public void Update(VoiceSettings settings) => Volatile.Write(ref _settings, settings);
    public ValueTask ProcessAsync(Memory<float> samples, CancellationToken cancellationToken = default)
    {
        Process(samples.Span);
        return default;
    }

    public void Process(Span<float> samples)
    {
        var settings = Volatile.Read(ref _settings);
        if (!ReferenceEquals(settings, _applied))
        {
            if (_applied is null)
            {
                _inputGain = settings.MicMute ? 0 : settings.InputGain;
                _outputGain = settings.OutputMute ? 0 : settings.OutputGain;
                _pitch = settings.Pitch; _timbre = settings.Timbre;
                _bypassMix = settings.Bypass ? 1 : 0;
            }
            _gate.Configure(settings);
            _applied = settings;
        }

        // Treble and Brightness share the 7 kHz band; each slot pairs with the frequency at the
        // same index below.
        Span<float> bands = [settings.Bass, settings.Mid, settings.Treble + settings.Brightness, settings.Eq125, settings.Eq500, settings.Eq2000, settings.Eq4000, settings.Eq8000];
        ReadOnlySpan<float> freqs = [150f, 1000f, 7000f, 125f, 500f, 2000f, 4000f, 8000f];
        for (var f = 0; f < _eq.Length; f++)
        {
            // Band gains move at most 0.25 dB per call, so going from 0 to 6 dB takes 24 calls,
            // about 120 ms with 240-sample blocks.
            _eqGains[f] += Math.Clamp(bands[f] - _eqGains[f], -.25f, .25f);
            _eq[f].Configure(_rate, freqs[f], _eqGains[f], 0.85);
        }

        for (var i = 0; i < samples.Length; i++)
        {
            // One-pole smoothing: 0.002 per sample gives a time constant of about 500 samples
            // (about 10 ms); pitch and timbre use 0.001, about 21 ms.
            _inputGain += ((settings.MicMute ? 0 : settings.InputGain) - _inputGain) * 0.002f;
            _outputGain += ((settings.OutputMute ? 0 : settings.OutputGain) - _outputGain) * 0.002f;
            _pitch += (settings.Pitch - _pitch) * 0.001f;
            _timbre += (settings.Timbre - _timbre) * 0.001f;
            var clean = float.IsFinite(samples[i]) ? Math.Clamp(samples[i], -1f, 1f) * _inputGain : 0;
            var dry = clean;
            // The dry sample is read before the new one is written, so bypass lags by the full
            // line length.
            if (_useSpectral)
            {
                dry = _dryDelay[_dryCursor];
                _dryDelay[_dryCursor] = clean;
                if (++_dryCursor == _dryDelay.Length)
                {
                    _dryCursor = 0;
                }
            }
            var highPassed = _highPass.Process(clean);
            // The suppressor keeps the unfiltered sample for its dry path and analyses the 75 Hz
            // high-passed copy; without a suppressor the sample passes through.
            var denoised = _suppression?.Process(clean, highPassed, settings.NoiseReduction && !settings.Bypass, settings.Suppression) ?? clean;
            var x = _gate.Process(denoised, settings.NoiseGate && !settings.Bypass);

            if (_useSpectral) x = _spectral.Process(x, _pitch, _timbre, settings.NoiseReduction && !settings.Bypass, settings.Suppression);
            foreach (var filter in _eq)
            {
                x = filter.Process(x);
            }

            _phoneMix = Smooth(_phoneMix, settings.Telephone ? 1 : 0);
            var phone = _phoneLow.Process(_phoneHigh.Process(x));
            x += (phone - x) * _phoneMix;
            _robotMix = Smooth(_robotMix, settings.Robot ? 1 : 0);
            // At full mix this multiplies by a cosine at RobotHz, with _phase as elapsed seconds;
            // at zero mix the factor is 1.
            x *= 1 - _robotMix + _robotMix * (float)Math.Cos(_phase * settings.RobotHz * Math.PI * 2);
            _distMix = Smooth(_distMix, settings.Distortion ? 1 : 0);
            x += (MathF.Tanh(x * settings.Drive) / MathF.Max(1, MathF.Tanh(settings.Drive)) - x) * _distMix;
            _echoMix = Smooth(_echoMix, settings.Echo ? settings.EchoMix : 0);
            _chorusMix = Smooth(_chorusMix, settings.Chorus ? settings.ChorusMix : 0);
            // The echo tap sits 0.23 s back (11040 samples); rewriting the line with 0.28 of that
            // tap makes the repeats decay.
            var echoRead = (_cursor - (int)(_rate * 0.23) + _delay.Length) % _delay.Length;
            // Chorus reads 16 ms back, swept by ±4 ms with a 0.7 Hz sine.
            var chorusRead = (_cursor - (int)(_rate * (0.016 + .004 * Math.Sin(_phase * Math.PI * 2 * .7))) + _delay.Length) % _delay.Length;
            var delayed = _delay[echoRead];
            _delay[_cursor % _delay.Length] = x + delayed * .28f;
            x += delayed * _echoMix + _delay[chorusRead] * _chorusMix;
            _reverbMix = Smooth(_reverbMix, settings.Reverb ? settings.ReverbMix : 0);
            var w = _cursor % _reverb.Length;
            // Averages taps 1423, 2137 and 3251 samples back; adding _rate before the modulo keeps
            // indices non-negative, since the buffer is _rate long.
            var tail = (_reverb[(w + _rate - 1423) % _reverb.Length] + _reverb[(w + _rate - 2137) % _reverb.Length] + _reverb[(w + _rate - 3251) % _reverb.Length]) / 3;
            _reverb[w] = x + .62f * tail;
            x += tail * _reverbMix;
            _compressionMix = Smooth(_compressionMix, settings.Compressor ? 1 : 0);
            var amount = Math.Abs(x);
            // Above 0.25 the excess is divided by four, so 0.65 becomes 0.35.
            var compressed = amount > .25f ? MathF.CopySign(.25f + (amount - .25f) / 4f, x) : x;
            x += (compressed - x) * _compressionMix;
            _bypassMix = Smooth(_bypassMix, settings.Bypass ? 1 : 0);
            x += (dry - x) * _bypassMix;
            x *= _outputGain;
            if (settings.Limiter) x = Math.Clamp(x, -.98f, .98f);
            samples[i] = float.IsFinite(x) ? x : 0;
            // The cursor wraps at the echo length, a multiple of the reverb length, so reverb
            // indexing stays continuous.
            _cursor = (_cursor + 1) % _delay.Length;
            _phase += 1d / _rate;
        }
    }
    /// <summary>
    /// Shared by the effect mixes; the time constant is about 1000 samples.
    /// </summary>
    private static float Smooth(float current, float target) => current + (target - current) * 0.001f;
    public ValueTask DisposeAsync() { _suppression?.Dispose(); _suppression = null; return default; }
}
