namespace SolriVan.Tests;

/// Denoiser through the stand-in native library (stubs/denoise, copied next to the tests): it
/// passes each frame through and rates the voice by the frame's level.
public class DenoiserTests
{
    static float[] Tone(int count, int loudFrom, int loudTo) =>
        Enumerable.Range(0, count).Select(i => i >= loudFrom && i < loudTo ? 0.5f * MathF.Sin(i * 0.0576f) : 0f).ToArray();

    static Denoiser Open()
    {
        var d = new Denoiser();
        Assert.True(d.Available, "libunicorn_denoise is not next to the tests: bash stubs/denoise/build.sh tests/SolriVan.Tests/native");
        return d;
    }

    [Fact]
    public void Frames_go_through_the_native_library()
    {
        using var d = Open();
        var s = Tone(960, 0, 960);
        var before = s.ToArray();
        d.Process(s, s.Length, 0.7);
        Assert.Equal(1f, d.VoiceProbability);
        for (int i = 0; i < s.Length; i++) Assert.Equal(before[i], s[i], 5); // ±32768 scale and back
    }

    [Theory]
    [InlineData(960, 0, 480, 1f)]    // only the first frame is loud: the loudest frame counts
    [InlineData(960, 480, 960, 1f)]  // only the second frame is loud: every whole frame is run
    [InlineData(1000, 960, 1000, 0f)] // only the partial tail is loud: it is not processed
    public void Voice_probability_comes_from_whole_frames(int count, int loudFrom, int loudTo, float want)
    {
        using var d = Open();
        d.Process(Tone(count, loudFrom, loudTo), count, 1.0);
        Assert.Equal(want, d.VoiceProbability);
    }

    [Fact]
    public void Strength_zero_leaves_the_reading_as_it_was()
    {
        using var d = Open();
        d.Process(Tone(480, 0, 480), 480, 1.0);
        d.Process(Tone(480, 0, 0), 480, 0);
        Assert.Equal(1f, d.VoiceProbability);
        d.Process(Tone(480, 0, 0), 480, 0.5);
        Assert.Equal(0f, d.VoiceProbability);
    }
}
