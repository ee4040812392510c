/* STAND-IN for the native denoise library behind src/Denoiser.cs (its DllImport), a thin shim over
 * RNNoise (rnnoise_create / rnnoise_destroy / rnnoise_process_frame), which no registry reachable
 * here serves. Same three Cdecl entry points; it suppresses nothing: each 480-sample frame
 * (10 ms at 48 kHz, samples in the -32768..32768 range) is passed through unchanged, and the
 * voice probability is guessed from the frame's RMS level. A real RNNoise build can replace it. */
#include <math.h>
#include <stdlib.h>

#define FRAME 480

/* Nothing to keep between frames; the allocation only gives the caller a non-null handle. */
typedef struct { char unused; } ud_state;

void *ud_create(void)
{
    return calloc(1, sizeof(ud_state));
}

void ud_destroy(void *st)
{
    free(st);
}

/* Copies input to output and returns 0..1: 0 at or below -50 dBFS, 1 at or above -20 dBFS,
 * linear in dB between. */
float ud_process(void *st, float *output, const float *input)
{
    double sum = 0;
    for (int i = 0; i < FRAME; i++) {
        output[i] = input[i];
        sum += (double)input[i] * input[i];
    }
    (void)st;
    double rms = sqrt(sum / FRAME) / 32768.0;
    if (rms <= 0) return 0;
    double p = (20 * log10(rms) + 50) / 30;
    return (float)(p < 0 ? 0 : p > 1 ? 1 : p);
}
