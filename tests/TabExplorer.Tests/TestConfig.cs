namespace TabExplorer.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Linux) at one temporary folder for the whole run, so
/// the services' settings.json and pins.json never touch the real profile.
/// </summary>
internal static class TestConfig
{
    private static readonly Lazy<string> _folder = new(() =>
    {
        var folder = Directory.CreateTempSubdirectory("tabexplorer-config-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        return Directory.CreateDirectory(Path.Combine(folder, "TabExplorer")).FullName;
    });

    /// <summary>The app's own folder under the temporary ApplicationData, created, as the services name it.</summary>
    public static string AppFolder => _folder.Value;
}
