/* Stand-in for the native RNNoise library (libh2_rnnoise), which no package registry serves here.
 * It offers the three functions AlneVan.DSP calls. A frame passes through unchanged and the
 * returned voice probability follows the frame's energy (16-bit sample scale).
 * Built by .ci/run: cc -shared -fPIC -O2 -o stubs/rnnoise/bin/libh2_rnnoise.so stubs/rnnoise/h2_rnnoise.c
 * On Windows it is built as h2_rnnoise.dll beside the program (see the README). */
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT
#endif

#define FRAME_SIZE 480

typedef struct { int frames; } DenoiseState;

EXPORT DenoiseState *rnnoise_create(void *model) { (void)model; return calloc(1, sizeof(DenoiseState)); }

EXPORT void rnnoise_destroy(DenoiseState *state) { free(state); }

EXPORT float rnnoise_process_frame(DenoiseState *state, float *out, const float *in)
{
    double energy = 0;
    for (int i = 0; i < FRAME_SIZE; i++) energy += (double)in[i] * in[i];
    energy /= FRAME_SIZE;
    memmove(out, in, FRAME_SIZE * sizeof(float));
    state->frames++;
    /* Half probability at an RMS of 300 (about -40 dBFS). */
    return (float)(energy / (energy + 300.0 * 300.0));
}
