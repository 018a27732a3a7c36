/*
 * Short-time Fourier processor with 1024-sample Hann frames and a 128-sample hop, fed one sample
 * at a time. Every 128 samples, Transform windows the frame, runs an in-place FFT and attenuates
 * stationary noise. Unless pitch and formant are both near zero, it then moves bins with a phase
 * vocoder and reshapes the spectral envelope. Synthesize inverts the frame, windows it,
 * overlap-adds it and advances the buffers by one hop.
 */
using System.Numerics;
namespace AlneVan.DSP;
public sealed class SpectralProcessor
{
    public const int Size = 1024, Hop = 128;
    private const int Bins = Size / 2 + 1;
    private readonly float[] _input = new float[Size];
    private readonly float[] _output = new float[Size];
    private readonly float[] _ola = new float[Size * 2];
    private readonly float[] _window = new float[Size];
    private readonly float[] _lastPhase = new float[Bins];
    private readonly float[] _sumPhase = new float[Bins];
    private readonly float[] _mag = new float[Bins];
    private readonly float[] _freq = new float[Bins];
    private readonly float[] _targetMag = new float[Bins];
    private readonly float[] _targetFreq = new float[Bins];
    private readonly float[] _env = new float[Bins];
    private readonly float[] _noisePower = new float[Bins];
    private readonly float[] _gain = new float[Bins];
    private readonly float[] _desiredGain = new float[Bins];
    private readonly Complex[] _fft = new Complex[Size];
    private int _position = Size - Hop;
    public SpectralProcessor() { for (var i = 0; i < Size; i++) _window[i] = .5f - .5f * MathF.Cos(MathF.Tau * i / Size); Array.Fill(_gain, 1f); }
    public float Process(float input, float semitones, float formant, bool denoise = false, float strength = .85f)
    {
        _input[_position] = input;
        // Reads the hop produced by the last transform at the same offset, so output lags input by
        // at least one hop.
        var delayed = _output[_position - (Size - Hop)];
        if (++_position == Size) { Transform(semitones, formant, denoise, strength); _position = Size - Hop; }
        return delayed;
    }
    private void Transform(float semitones, float formant, bool denoise, float strength)
    {
        for (var i = 0; i < Size; i++) _fft[i] = new Complex(_input[i] * _window[i], 0);
        Fft(_fft, false);
        SuppressStationaryResidual(denoise, strength);
        var ratio = MathF.Pow(2, Math.Clamp(semitones, -12, 12) / 12);
        var envelopeRatio = MathF.Pow(2, Math.Clamp(formant, -12, 12) / 12);
        // The expected phase advance per hop for bin 1 is 2π × 128 / 1024 = π/4.
        const float hopPhase = MathF.PI / 4f;
        for (var i = 0; i < Bins; i++)
        {
            var phase = (float)Math.Atan2(_fft[i].Imaginary, _fft[i].Real);
            // The deviation from the expected advance, wrapped to ±π, gives each bin's true
            // frequency in bin units.
            var delta = phase - _lastPhase[i] - i * hopPhase;
            _lastPhase[i] = phase; delta -= MathF.Tau * MathF.Round(delta / MathF.Tau);
            _freq[i] = i + delta / hopPhase;
            _mag[i] = (float)_fft[i].Magnitude;
        }
        if (MathF.Abs(semitones) < .0001f && MathF.Abs(formant) < .0001f)
        {
            // With no shift, the analysis phases are reused, so the possibly denoised spectrum is
            // resynthesized as is.
            for (var target = 0; target < Bins; target++) _sumPhase[target] = (float)Math.Atan2(_fft[target].Imaginary, _fft[target].Real);
            Synthesize();
            return;
        }
        for (var i = 0; i < Bins; i++)
        {
            double sum = 0;
            var from = Math.Max(0, i - 10); var to = Math.Min(Size / 2, i + 10);
            for (var k = from; k <= to; k++) sum += _mag[k];
            // The envelope is the mean magnitude over up to 21 neighbouring bins, plus a tiny
            // offset so later division never hits zero.
            _env[i] = (float)(sum / (to - from + 1)) + 1e-7f;
        }
        Array.Clear(_targetMag); Array.Clear(_targetFreq);
        for (var i = 0; i < Bins; i++)
        {
            // Bin i moves to round(i × ratio); with ratio 2, bin 100 lands in 200, and bins whose
            // target passes 512 are dropped.
            var to = (int)MathF.Round(i * ratio);
            if (to >= Bins) continue;
            var source = Math.Clamp((int)(to / envelopeRatio), 0, Size / 2);
            var gain = Math.Clamp(_env[source] / _env[i], .2f, 5f);
            var mag = _mag[i] * gain;
            _targetFreq[to] += _freq[i] * ratio * mag;
            _targetMag[to] += mag;
        }
        Array.Clear(_fft);
        for (var i = 0; i < Bins; i++)
        {
            // Each target frequency is the magnitude-weighted mean of the bins landing there;
            // empty bins keep their own index.
            var f = _targetMag[i] > 1e-9f ? _targetFreq[i] / _targetMag[i] : i;
            _sumPhase[i] += f * hopPhase;
            _sumPhase[i] = MathF.IEEERemainder(_sumPhase[i], MathF.Tau);
            _fft[i] = Complex.FromPolarCoordinates(_targetMag[i], _sumPhase[i]);
            if (i > 0 && i < Size / 2) _fft[Size - i] = Complex.Conjugate(_fft[i]);
        }
        Synthesize();
    }
    private void SuppressStationaryResidual(bool enabled, float strength)
    {
        double sum = 0;
        double logSum = 0;
        for (var i = 2; i < Bins; i++)
        {
            var power = _fft[i].Magnitude * _fft[i].Magnitude + 1e-12;
            sum += power;
            logSum += Math.Log(power);
        }
        var mean = sum / (Bins - 2);
        var geometricMean = Math.Exp(logSum / (Bins - 2));
        // Spectral flatness above 0.35 marks a noise-like frame, which lets the noise estimate
        // rise faster.
        var isDryFrame = geometricMean / (mean + 1e-12) > .35;
        var strengthAmount = Math.Clamp(strength, 0, 1);
        var floor = .1f + .08f * (1f - strengthAmount);
        var fallRate = .06f;
        var adaptationRate = isDryFrame ? .025f : .00002f;

        for (var i = 0; i < Bins; i++)
        {
            var power = (float)(_fft[i].Real * _fft[i].Real + _fft[i].Imaginary * _fft[i].Imaginary);
            var adaptation = power < _noisePower[i] ? fallRate : adaptationRate;
            _noisePower[i] += adaptation * (power - _noisePower[i]);
            // At strength 1 the floor is 0.1; noise at 20% of bin power gives sqrt(1 − 3 × 0.2) ≈
            // 0.63.
            _desiredGain[i] = enabled ? MathF.Sqrt(Math.Clamp(1 - (1 + strengthAmount * 2) * _noisePower[i] / (power + 1e-12f), floor * floor, 1f)) : 1f;
        }
        for (var i = 0; i < Bins; i++)
        {
            // Applies [1,2,1]/4 smoothing across bins; edge bins reuse their own value for the
            // missing neighbour.
            var spread = (_desiredGain[Math.Max(0, i - 1)] + _desiredGain[i] * 2 + _desiredGain[Math.Min(Size / 2, i + 1)]) / 4;
            _gain[i] += (spread - _gain[i]) * (spread > _gain[i] ? .7f : .25f);
            _fft[i] *= _gain[i];
            if (i > 0 && i < Size / 2) _fft[Size - i] = Complex.Conjugate(_fft[i]);
        }
    }
    private void Synthesize()
    {
        Fft(_fft, true);
        // Windowing twice at 8× overlap sums to 3, so dividing by 3 restores unity gain.
        for (var i = 0; i < Size; i++) _ola[i] += (float)_fft[i].Real * _window[i] / 3f;
        Array.Copy(_ola, _output, Hop);
        Array.Copy(_ola, Hop, _ola, 0, Size);
        Array.Clear(_ola, Size, Hop);
        Array.Copy(_input, Hop, _input, 0, Size - Hop);
    }
    private static void Fft(Complex[] a, bool inverse)
    {
        var n = a.Length;
        // Iterative radix-2 FFT: bit-reversal reordering, then butterflies; n must be a power of
        // two.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        for (var length = 2; length <= n; length <<= 1)
        {
            var step = Complex.FromPolarCoordinates(1, (inverse ? 2 : -2) * Math.PI / length);
            for (var start = 0; start < n; start += length)
            {
                var w = Complex.One;
                for (var i = 0; i < length / 2; i++)
                {
                    var even = a[start + i]; var odd = a[start + i + length / 2] * w;
                    a[start + i] = even + odd; a[start + i + length / 2] = even - odd; w *= step;
                }
            }
        }
        if (inverse) for (var i = 0; i < n; i++) a[i] /= n;
    }
}
