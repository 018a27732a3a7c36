/*
 * Streams samples through the native suppressor in 480-sample frames scaled to ±32768. It returns
 * a crossfade between a dry sample delayed by LatencySamples and the previous frame's processed
 * output at the same position. When a frame fills, the native call yields a speech probability,
 * and the impact rejector may attenuate the frame. The output is then scaled back, with non-finite
 * values zeroed.
 */
namespace AlneVan.DSP;

public sealed class SpeechNoiseSuppressor : IDisposable
{
    public const int FrameSize = 480;
    public const int LatencySamples = 1440;
    private nint _state;
    private readonly float[] _input = new float[FrameSize];
    private readonly float[] _output = new float[FrameSize];
    private int _position;
    public float LastSpeechProbability { get; private set; }
    private readonly ImpactRejector _impacts = new();
    private readonly float[] _dry = new float[LatencySamples];
    private int _dryPosition;
    private float _mix;
    private bool _started;
    private readonly bool _preserveSpeech;

    public SpeechNoiseSuppressor(bool preserveSpeech = false)
    {
        _preserveSpeech = preserveSpeech;
        _state = RnNoiseNative.rnnoise_create(0);
        if (_state == 0)
        {
            throw new InvalidOperationException("Unable to initialize noise suppression.");
        }
    }

    public unsafe float Process(float input, float filteredInput, bool enabled, float strength)
    {
        var dry = _dry[_dryPosition];
        _dry[_dryPosition] = input;
        _dryPosition = (_dryPosition + 1) % _dry.Length;
        // The mix target is 0 when disabled and 1 normally; in preserve-speech mode it is 0.9 at
        // strength ≥ 0.95 and 0.65 otherwise.
        var target = enabled ? _preserveSpeech ? strength >= .95f ? .9f : .65f : 1f : 0f;
        // The first call snaps the mix, so output does not fade in.
        if (!_started)
        {
            _mix = target;
            _started = true;
        }

        _mix += (target - _mix) * 0.002f;
        var sample = dry + (_output[_position] - dry) * _mix;
        _input[_position] = filteredInput * 32768f;
        if (++_position == FrameSize)
        {
            fixed (float* output = _output, inputPointer = _input)
            {
                LastSpeechProbability = RnNoiseNative.rnnoise_process_frame(_state, output, inputPointer);
            }
            _impacts.Process(_input, _output, LastSpeechProbability, enabled && !_preserveSpeech, strength);
            for (var i = 0; i < _output.Length; i++)
            {
                _output[i] = float.IsFinite(_output[i]) ? _output[i] / 32768f : 0;
            }
            _position = 0;
        }
        return sample;
    }

    public void Dispose()
    {
        // Exchange ensures the native state is destroyed at most once, even if Dispose runs twice.
        var state = Interlocked.Exchange(ref _state, 0);
        if (state != 0)
        {
            RnNoiseNative.rnnoise_destroy(state);
        }
        Array.Clear(_input);
        Array.Clear(_output);
        Array.Clear(_dry);
    }
}
