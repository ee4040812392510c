using System.Runtime.InteropServices;

namespace SolriVan;

/// <summary>
/// Noise suppressor that rides in front of the encoder, backed by a native RNNoise build.
/// </summary>
public sealed class Denoiser : IDisposable
{
    const int Size = 480;
    nint state;

    [DllImport("unicorn_denoise", CallingConvention = CallingConvention.Cdecl)]
    static extern nint ud_create();

    [DllImport("unicorn_denoise", CallingConvention = CallingConvention.Cdecl)]
    static extern void ud_destroy(nint st);

    [DllImport("unicorn_denoise", CallingConvention = CallingConvention.Cdecl)]
    static extern float ud_process(nint st, [Out] float[] output, [In] float[] input);

    public bool Available => state != nint.Zero;

    /// <summary>
    /// How much of the last processed audio RNNoise thought was a human voice, zero to one. The meter
    /// should be drawn from this rather than from the mic level.
    /// </summary>
    public float VoiceProbability { get; private set; }

    readonly float[] inBuf = new float[Size];

    /// <summary>
    /// RNNoise works on samples of the scale -32768..32768, and returns into the same range,
    /// whereas this pipeline works in the normalised -1..1.
    /// </summary>
    readonly float[] outBuf = new float[Size];

    public Denoiser()
    {
        // If the native library cannot be loaded, the exception is swallowed and state stays zero.
        // Available is then false and Process leaves the samples untouched.
        try { state = ud_create(); }
        catch { state = nint.Zero; }
    }

    /// <summary>
    /// Cleans the samples in place, blending by the given strength: 1 is the full suppression and 0
    /// leaves the voice untouched.
    /// </summary>
    public void Process(float[] samples, int count, double strength)
    {
        if (state == nint.Zero || strength <= 0) return;
        // Holds the highest reading across the frames of this call. With fewer than 480 samples no
        // frame runs, and the reading becomes zero.
        float vad = 0;
        // RNNoise works on 480 sample frames, 10 ms at 48k. An incomplete frame at the end is left
        // untouched.
        for (int i = 0; i + Size <= count; i += Size)
        {
            // Scales up to the range RNNoise expects, so 0.5 becomes 16384.
            for (int j = 0; j < Size; j++) inBuf[j] = samples[i + j] * 32768f;
            try { vad = Math.Max(vad, ud_process(state, outBuf, inBuf)); }
            catch
            {
                // The library failed, and the state behind the pointer may now be beyond mending.
                // Let it go rather than take the encode loop down with an exception: voice in the
                // clear is tolerable; silence is not.
                Dispose();
                return;
            }
            // A strength of 0.7 gives 70% of the cleaned sample and 30% of the original.
            for (int j = 0; j < Size; j++)
                samples[i + j] = (float)(outBuf[j] / 32768f * strength + samples[i + j] * (1 - strength));
        }
        // Only ever set from here, so that the meter holds its last reading while nothing is running.
        VoiceProbability = vad;
    }

    public void Dispose()
    {
        // Can be called repeatedly. Zeroing the state makes later calls, and every later Process,
        // return at once.
        if (state != nint.Zero) { try { ud_destroy(state); } catch { } state = nint.Zero; }
    }
}
