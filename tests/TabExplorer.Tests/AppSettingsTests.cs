/*
 * Checks that AppSettings keeps its two flags through settings.json and falls back to defaults
 * when the file cannot be parsed; both tests share the static AppSettings.Current.
 */
using TabExplorer.Services;

namespace TabExplorer.Tests;

public sealed class AppSettingsTests
{
    private readonly string _settings = Path.Combine(TestConfig.AppFolder, "settings.json");

    [Fact]
    public void SavedSettingsLoadBack()
    {
        AppSettings.Current.DarkMode = true;
        AppSettings.Current.ReplaceExplorer = true;
        AppSettings.Save();

        // Both flags are flipped after saving, so only Load can make the asserts below pass.
        AppSettings.Current.DarkMode = false;
        AppSettings.Current.ReplaceExplorer = false;
        AppSettings.Load();

        Assert.True(AppSettings.Current.DarkMode);
        Assert.True(AppSettings.Current.ReplaceExplorer);
    }

    [Fact]
    public void MalformedFileGivesDefaults()
    {
        // This is truncated JSON. Load is expected to reset Current to defaults, so the DarkMode
        // set true just below must come back false.
        File.WriteAllText(_settings, "{ \"DarkMode\": tru");
        AppSettings.Current.DarkMode = true;

        AppSettings.Load();

        Assert.False(AppSettings.Current.DarkMode);
        Assert.False(AppSettings.Current.ReplaceExplorer);
    }
}
