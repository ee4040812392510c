namespace SolriVan.Tests;

/// Settings.Load reads settings.json under the app-data folder and brings older files up to date.
public class SettingsTests
{
    static readonly string FilePath = Path.Combine(Sandbox.Config, "SolriVan", "settings.json");

    static Settings LoadFrom(string? json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        if (json == null) File.Delete(FilePath); else File.WriteAllText(FilePath, json);
        return Settings.Load();
    }

    [Fact]
    public void Load_reads_the_saved_file()
    {
        var s = LoadFrom("""
            {"SettingsVersion":5,"Server":"http://127.0.0.1:9","Key":"k1","SteamId":"76561190000000001",
             "MapZoom":0.8,"VoiceDenoise":false,"Layers":{"water":false},"Visited":["a:1"]}
            """);
        Assert.Equal(("http://127.0.0.1:9", "k1", "76561190000000001", 0.8, false), (s.Server, s.Key, s.SteamId, s.MapZoom, s.VoiceDenoise));
        Assert.False(s.Layers["water"]);
        Assert.Equal(new[] { "a:1" }, s.Visited);
    }

    [Theory]
    [InlineData(0, "1.0", "0.12", 0.52, 0.10)] // every step in order: zoom 1.0 → 0.6 → 0.52
    [InlineData(1, "1.0", "0.12", 1.0, 0.10)]  // from version 1 a zoom of 1.0 is the user's own
    [InlineData(0, "0.8", "0.2", 0.8, 0.2)]    // values other than the old defaults stay
    [InlineData(2, "0.6", "0.12", 0.6, 0.10)]  // from version 2 a zoom of 0.6 is the user's own
    [InlineData(3, "0.6", "0.12", 0.6, 0.12)]  // from version 3 only denoise is turned on
    [InlineData(5, "1.0", "0.12", 1.0, 0.12)]  // a current file is left as it is
    public void Older_files_are_migrated_once(int version, string zoom, string threshold, double wantZoom, double wantThreshold)
    {
        var s = LoadFrom($$"""{"SettingsVersion":{{version}},"MapZoom":{{zoom}},"VoiceThreshold":{{threshold}},"VoiceDenoise":false}""");
        Assert.Equal((5, version < 5), (s.SettingsVersion, s.VoiceDenoise));
        Assert.Equal(wantZoom, s.MapZoom, 6);
        Assert.Equal(wantThreshold, s.VoiceThreshold, 6);
    }

    [Fact]
    public void Device_step_that_cannot_query_devices_still_completes()
    {
        // Version 3 with stored device indexes: the device query has no audio system to ask here.
        var s = LoadFrom("""{"SettingsVersion":3,"VoiceInputDevice":0,"VoiceOutputDevice":0,"VoiceInputName":"Mic A","VoiceOutputName":"Out B"}""");
        Assert.Equal((5, "Mic A", "Out B"), (s.SettingsVersion, s.VoiceInputName, s.VoiceOutputName));
    }

    [Theory]
    [InlineData(null)]         // no file
    [InlineData("{\"Key\":")]  // unreadable JSON
    [InlineData("null")]       // JSON null
    public void Missing_or_bad_file_gives_current_defaults(string? json)
    {
        var s = LoadFrom(json);
        var d = new Settings();
        Assert.Equal((d.Server, "", 0.52, true, 5), (s.Server, s.Key, s.MapZoom, s.VoiceDenoise, s.SettingsVersion));
    }
}
