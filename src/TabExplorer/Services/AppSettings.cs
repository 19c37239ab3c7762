/*
 * Keeps one shared SettingsData in memory, stored as indented JSON in a TabExplorer folder under
 * the user's roaming application data folder. Load replaces Current only when that file exists: a
 * missing file leaves Current as it was, and unreadable or malformed JSON resets it to defaults.
 * Save creates the folder if needed, writes Current and then raises Changed, even when the write
 * failed.
 */
using System.IO;
using System.Text.Json;

namespace TabExplorer.Services;

public sealed class SettingsData
{
    public bool DarkMode { get; set; }
    public bool ReplaceExplorer { get; set; }

    // The default right-click verb Windows had before Tab Explorer registered itself there.
    public string? DirectoryShellBackup { get; set; }
    public string? DriveShellBackup { get; set; }
    public string? FolderShellBackup { get; set; }
}

public static class AppSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static SettingsData Current { get; private set; } = new();

    public static event EventHandler? Changed;

    public static void Load()
    {
        try
        {
            var path = StorePath();
            if (!File.Exists(path))
                return;

            // A file holding the JSON literal null deserializes to null, so the fallback keeps
            // Current from ever being null.
            Current = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(path), JsonOptions) ?? new();
        }
        catch
        {
            Current = new();
        }
    }

    public static void Save()
    {
        try
        {
            var path = StorePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(Current, JsonOptions));
        }
        catch
        {
            // Settings are a convenience; never let them bring anything down.
        }

        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static string StorePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "TabExplorer", "settings.json");
}
