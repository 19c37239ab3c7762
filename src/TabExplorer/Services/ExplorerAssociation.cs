using System.IO;
using Microsoft.Win32;

namespace TabExplorer.Services;

/// <summary>
/// Wires TabExplorer into a folder's right-click menu - under both Win11's "show more options" and
/// Win10's full one. Directory/shell and Drive/shell govern empty space inside, and what's clicked
/// *is* the current folder here (that's the whole point - the right-click acts on where you are);
/// Folder/shell governs a folder sitting on the desktop, where what's clicked is the folder itself.
/// Everything's scoped to HKCU, so it's per-user and needs no elevation.
/// </summary>
public static class ExplorerAssociation
{
    private const string Verb = "TabExplorer";

    /// <summary>
    /// Only Directory\shell is checked, on the assumption that Enable and Disable always touch all
    /// three roots together.
    /// </summary>
    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\shell");
            return string.Equals(key?.GetValue("") as string, Verb, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static void Enable()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            throw new InvalidOperationException("Couldn't find TabExplorer.exe.");

        // Quoted once, filled in by the shell at click time - %1 being whatever the right-click
        // landed on (a folder, a drive root, or a desktop folder).
        var command = $"\"{exe}\" \"%1\"";

        var s = AppSettings.Current;
        // Backups are read before Register overwrites the default verb. The ??= keeps the first
        // captured value; where that was no default at all, a repeat Enable records our own verb,
        // which Unregister takes as no previous handler.
        s.DirectoryShellBackup ??= ReadDefault(@"Software\Classes\Directory\shell");
        s.DriveShellBackup ??= ReadDefault(@"Software\Classes\Drive\shell");
        s.FolderShellBackup ??= ReadDefault(@"Software\Classes\Folder\shell");

        Register(@"Software\Classes\Directory", command, exe);
        Register(@"Software\Classes\Drive", command, exe);
        Register(@"Software\Classes\Folder", command, exe);

        AppSettings.Current.ReplaceExplorer = true;
        AppSettings.Save();
    }

    public static void Disable()
    {
        Unregister(@"Software\Classes\Directory", AppSettings.Current.DirectoryShellBackup);
        Unregister(@"Software\Classes\Drive", AppSettings.Current.DriveShellBackup);
        Unregister(@"Software\Classes\Folder", AppSettings.Current.FolderShellBackup);

        AppSettings.Current.ReplaceExplorer = false;
        AppSettings.Save();
    }

    /// <summary>
    /// A flat single verb (no ExtendedSubCommandsKey) shows up under every menu - Win11's
    /// "show more options" and the full one Win10 opens straight away - so there's no
    /// second-level "show more options" entry to click through.
    /// </summary>
    private static void Register(string classRoot, string command, string exe)
    {
        using var shell = Registry.CurrentUser.CreateSubKey($@"{classRoot}\shell");
        using var verb = shell.CreateSubKey(Verb);

        verb.SetValue("", "Open with Tab Explorer");
        verb.SetValue("Icon", exe);

        using var cmd = verb.CreateSubKey("command");
        cmd.SetValue("", command);

        // Resolves to Verb - see Unregister for why that self-reference is never restored as a prior handler.
        shell.SetValue("", Verb);
    }

    /// <summary>
    /// Null or empty backup means there was no default before, so the value is removed. So does a
    /// backup equal to Verb, which would point at the key deleted just below.
    /// </summary>
    private static void Unregister(string classRoot, string? backup)
    {
        using var shell = Registry.CurrentUser.CreateSubKey($@"{classRoot}\shell");

        if (string.IsNullOrEmpty(backup) || string.Equals(backup, Verb, StringComparison.OrdinalIgnoreCase))
        {
            try { shell.DeleteValue("", throwOnMissingValue: false); } catch { }
        }
        else
        {
            shell.SetValue("", backup);
        }

        // This runs after the default has been changed, so the shell is never left defaulting to a
        // verb that no longer exists.
        try { shell.DeleteSubKeyTree(Verb, throwOnMissingSubKey: false); } catch { }
    }

    private static string? ReadDefault(string path)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        return key?.GetValue("") as string;
    }
}
