/*
 * Installs the app for the current user: it unpacks an embedded zip into a chosen folder, adds
 * Start-menu and desktop shortcuts, writes an Apps & Features uninstall entry under HKCU, and can
 * make a custom shell verb the default for directories, drives and folders. Install throws if the
 * zip lacks TabExplorer.exe at its root, and it does so before any shortcut or registry step runs.
 * Uninstall undoes each step on a best-effort basis. It reads the install folder from the
 * uninstall key before deleting that key. A settings.json under roaming AppData records the
 * ReplaceExplorer choice in both directions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;

namespace TabExplorer.Setup;

/// <summary>
/// Installs / uninstalls Tab Explorer for the *current user*. The payload (the whole
/// self-contained app folder) is embedded in this executable as a zip resource.
/// </summary>
public static class Installer
{
    public const string ProductName = "Tab Explorer";
    public const string ExeName = "TabExplorer.exe";
    public const string Verb = "TabExplorer"; // registry shell verb

    /// <summary>
    /// Per-user folder, for example %LOCALAPPDATA%\Programs\TabExplorer. MainWindow shows it as the
    /// initial path, and Uninstall falls back to it when the uninstall key gives no
    /// InstallLocation.
    /// </summary>
    public static string DefaultDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", Verb);

    public static string ExePath(string directory) => Path.Combine(directory, ExeName);

    // ---------------------------------------------------------------- install / uninstall

    public static void Install(string directory, bool replaceExplorer)
    {
        // Created before extraction so the target exists even when the zip has no top-level
        // directory entries; this does nothing if the folder already exists.
        Directory.CreateDirectory(directory);
        // Overwrites an existing install in place, so a file held open by a running copy makes
        // this throw; MainWindow kills running copies before calling Install.
        ExtractPayload(directory);

        var exe = ExePath(directory);
        // Checked after extraction because the payload is only whatever was zipped; nothing is
        // registered if the main exe is absent.
        if (!File.Exists(exe))
            throw new InvalidOperationException("Install failed: TabExplorer.exe was not in the package.");

        // Start-menu + desktop shortcuts.
        CreateShortcut(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                         "Programs", $"{ProductName}.lnk"), exe);
        CreateShortcut(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                         $"{ProductName}.lnk"), exe);

        // Uninstall entry (Apps & Features).
        RegisterUninstall(directory, exe);

        // An unchecked option still writes ReplaceExplorer=false, so a settings file that held
        // true is reset.
        if (replaceExplorer) EnableExplorerReplacement(exe);
        else WriteReplaceSetting(false);
    }

    public static void Launch(string directory)
    {
        var exe = ExePath(directory);
        // The working directory is the install folder, the same as the shortcuts use.
        Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = directory,
            UseShellExecute = true,
        });
    }

    public static void Uninstall()
    {
        // Runs first and does not depend on the install folder, so the shell verbs are removed
        // even if the folder is already gone.
        DisableExplorerReplacement();

        var start    = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", $"{ProductName}.lnk");
        var desktop  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{ProductName}.lnk");
        TryDelete(start);
        TryDelete(desktop);

        // The folder the user installed to, as RegisterUninstall recorded it, read before its key goes.
        string dir;
        // If the key is missing, or InstallLocation is not a string value, dir falls back to
        // DefaultDirectory.
        using (var uninstallKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TabExplorer"))
            dir = uninstallKey?.GetValue("InstallLocation") as string ?? DefaultDirectory;

        // Passing false makes a missing key a no-op, so running uninstall twice does not fail
        // here.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TabExplorer", false); }
        catch { /* best effort */ }

        // Remove the installed folder, clearing read-only attributes first.
        try
        {
            if (!Directory.Exists(dir)) return;
            // The uninstall string runs the installer.exe in this folder, and a running exe can't be
            // deleted, only moved: it goes to the temp folder so that the folder can go whole.
            var self = Environment.ProcessPath;
            // Full paths are compared case-insensitively, so C:\X\installer.exe and
            // c:\x\INSTALLER.EXE match; a copy started from anywhere else skips the move.
            if (self is not null && string.Equals(Path.GetFullPath(self), Path.GetFullPath(Path.Combine(dir, "installer.exe")), StringComparison.OrdinalIgnoreCase))
            {
                // If the move fails, the Directory.Delete below throws on the locked file and the
                // outer catch swallows it, leaving whatever was not yet removed.
                try { File.Move(self, Path.Combine(Path.GetTempPath(), $"TabExplorer-uninstall-{Guid.NewGuid():N}.exe")); } catch { }
            }
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                // A recursive Directory.Delete throws on read-only files, so every file is reset
                // to Normal first.
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
            }
            Directory.Delete(dir, true);
        }
        catch { /* best effort */ }
    }

    // ---------------------------------------------------------------- internals

    private static void ExtractPayload(string directory)
    {
        var asm = Assembly.GetExecutingAssembly();
        // Matched by suffix because manifest resource names carry a namespace prefix; the first
        // name ending in payload.zip is used.
        var res = asm.GetManifestResourceNames()
                     .FirstOrDefault(n => n.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase));
        if (res is null)
            throw new InvalidOperationException("Installer is missing its payload. Rebuild with payload.zip.");

        using var stream = asm.GetManifestResourceStream(res)
                           ?? throw new InvalidOperationException("Could not read installer payload.");
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name)) continue; // directory entry
            // Zip entries use forward slashes; for example, runtimes/win-x64/a.dll becomes
            // directory\runtimes\win-x64\a.dll.
            var target = Path.Combine(directory, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            // Parents are created per file because directory entries are skipped and may not be in
            // the zip at all.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    /// <summary>Create a .lnk using the WScript.Shell COM object (no extra deps).</summary>
    private static void CreateShortcut(string linkPath, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(linkPath)!);
        // If WScript.Shell is not registered, the shortcut is skipped without error and Install
        // carries on.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null) return;
        // dynamic binds the COM calls at run time, so no interop assembly is referenced.
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic link = shell.CreateShortcut(linkPath);
        link.TargetPath = target;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        link.Description = ProductName;
        link.Save();
    }

    private static void RegisterUninstall(string directory, string exe)
    {
        // Keep a copy of ourselves as the uninstaller.
        var self = Environment.ProcessPath ?? Path.Combine(directory, "installer.exe");
        // A failed copy is ignored, and UninstallString below still points at this path.
        try { File.Copy(self, Path.Combine(directory, "installer.exe"), true); } catch { }

        // Opens the key if it already exists, so a reinstall overwrites these values in place.
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TabExplorer");
        key.SetValue("DisplayName", ProductName);
        key.SetValue("Publisher", ProductName);
        key.SetValue("DisplayIcon", exe);
        // Uninstall reads this value back to find the folder to delete.
        key.SetValue("InstallLocation", directory);
        // The path is quoted so it can contain spaces; App.OnStartup checks for --uninstall and
        // then runs Uninstall without showing the window.
        key.SetValue("UninstallString", $"\"{Path.Combine(directory, "installer.exe")}\" --uninstall");
        key.SetValue("DisplayVersion", "1.0.1");
        // With NoModify and NoRepair set to 1, Apps & Features offers only Uninstall for this
        // entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Register an Explorer "Open with Tab Explorer" shell verb for directories, drives
    /// and folders, bound to TabExplorer.exe, and make it the default verb there.
    /// </summary>
    private static void EnableExplorerReplacement(string exe)
    {
        // For example, C:\A\TabExplorer.exe gives "C:\A\TabExplorer.exe" "%1", and the shell
        // substitutes the folder path for %1.
        var command = $"\"{exe}\" \"%1\"";
        foreach (var verbBase in new[] { @"Software\Classes\Directory",
                                         @"Software\Classes\Drive",
                                         @"Software\Classes\Folder" })
        {
            // Keys under HKCU\Software\Classes apply to this user only and take precedence over
            // the machine-wide classes.
            using var shell = Registry.CurrentUser.CreateSubKey($@"{verbBase}\shell");
            using (var v = shell.CreateSubKey(Verb))
            {
                v.SetValue("", "Open with Tab Explorer");
                v.SetValue("Icon", exe);
                using var cmd = v.CreateSubKey("command");
                cmd.SetValue("", command);
            }
            // The shell key's default value names the verb used on a plain open, such as a
            // double-click.
            shell.SetValue("", Verb); // make ours the default verb
        }
        WriteReplaceSetting(true);
    }

    private static void DisableExplorerReplacement()
    {
        // Restore the default verb to the standard folder "open".
        foreach (var verbBase in new[] { @"Software\Classes\Directory",
                                         @"Software\Classes\Drive",
                                         @"Software\Classes\Folder" })
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, so the deletes
            // below always have a key to act on.
            using var shell = Registry.CurrentUser.CreateSubKey($@"{verbBase}\shell");
            // With the default value gone, the shell uses its standard verb again; false makes a
            // missing value or subkey a no-op.
            try { shell.DeleteValue("", false); } catch { }
            try { shell.DeleteSubKeyTree(Verb, false); } catch { }
        }
        WriteReplaceSetting(false);
    }

    private static void WriteReplaceSetting(bool replace)
    {
        try
        {
            // Roaming AppData, for example %APPDATA%\TabExplorer\settings.json. It is separate
            // from the install folder, so the folder delete in Uninstall leaves it in place.
            var dir  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Verb);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "settings.json");
            // Existing keys are read and written back, so only ReplaceExplorer changes; empty or
            // whitespace content counts as {}.
            var json = File.Exists(path) ? File.ReadAllText(path) : "{}";
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            // A root that is not a JSON object makes this throw, and the catch leaves the file
            // unchanged.
            var dict = JsonSerializer.Deserialize<Dictionary<string, object?>>(doc.RootElement.GetRawText())!;
            dict["ReplaceExplorer"] = replace;
            File.WriteAllText(path, JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* non-fatal: app simply won't auto-activate the override */ }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
