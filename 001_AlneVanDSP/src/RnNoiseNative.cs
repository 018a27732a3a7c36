/*
 * Cdecl P/Invoke bindings to a native noise-suppression library: create a state handle, process
 * one frame from input into output while returning a float, and destroy the handle.
 */
using System.Runtime.InteropServices;

namespace AlneVan.DSP;

internal static unsafe class RnNoiseNative
{
    private const string Library = "h2_rnnoise";

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint rnnoise_create(nint model);

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void rnnoise_destroy(nint state);

    [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern float rnnoise_process_frame(nint state, float* output, float* input);
}
