/*
 * A second-order IIR filter holding five normalized coefficients and two state values. Configure
 * computes a peaking boost/cut, high-pass or low-pass response, and Process applies it to one
 * sample at a time.
 */
namespace AlneVan.DSP;

public sealed class Biquad
{
    private float _b0 = 1, _b1, _b2, _a1, _a2, _z1, _z2;
    public void Reset() => _z1 = _z2 = 0;

    public float Process(float input)
    {
        // Transposed direct form II: the two state values carry partial sums into the next sample.
        var output = _b0 * input + _z1;
        _z1 = _b1 * input - _a1 * output + _z2;
        _z2 = _b2 * input - _a2 * output;
        return output;
    }

    public void Configure(int rate, double frequency, double gainDb = 0, double q = .707, bool highPass = false, bool lowPass = false)
    {
        // The clamp keeps frequency between 10 Hz and 0.45 × rate, which is 21.6 kHz at 48 kHz.
        var omega = 2 * Math.PI * Math.Clamp(frequency, 10, rate * 0.45) / rate;
        var cos = Math.Cos(omega); var alpha = Math.Sin(omega) / (2 * q); var a = Math.Pow(10, gainDb / 40);
        double b0, b1, b2, a0, a1, a2;
        if (highPass || lowPass)
        {
            b0 = (1 + (highPass ? cos : -cos)) / 2;
            b1 = highPass ? -(1 + cos) : 1 - cos;
            // Here a0 is the term that every coefficient is normalized by.
            b2 = b0; a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
            _b0 = (float)(b0 / a0); _b1 = (float)(b1 / a0); _b2 = (float)(b2 / a0); _a1 = (float)(a1 / a0); _a2 = (float)(a2 / a0);
            return;
        }
        b0 = 1 + alpha * a; b1 = -2 * cos; b2 = 1 - alpha * a; a0 = 1 + alpha / a; a1 = -2 * cos; a2 = 1 - alpha / a;
        _b0 = (float)(b0 / a0); _b1 = (float)(b1 / a0); _b2 = (float)(b2 / a0); _a1 = (float)(a1 / a0); _a2 = (float)(a2 / a0);
    }
}
