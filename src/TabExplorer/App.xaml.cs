using System.IO;
using System.Windows;
using TabExplorer.Services;

namespace TabExplorer;

public partial class App : Application
{
    private MainWindow? _main;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Resolve start path (file or folder) before forwarding to the running instance.
        string? startPath = e.Args.Length > 0 ? ResolveStartPath(e.Args) : null;

        // Single instance: if another TabExplorer already owns the lock, forward the
        // requested folder/file and exit immediately.
        if (!SingleInstance.TryTakeLock())
        {
            SingleInstance.SendToExisting(startPath);
            // Shutdown only queues the exit, so the return is needed to skip loading settings and
            // opening a window.
            Shutdown();
            return;
        }

        // Touch the cached small icons so they are loaded before the window opens.
        _ = ShellIconService.FolderSmall;
        _ = ShellIconService.FileSmall;

        AppSettings.Load();
        ThemeService.Apply(AppSettings.Current.DarkMode);
        PinService.Load();

        // Re-enable Replace-Explorer if the user opted in but the association is missing.
        if (AppSettings.Current.ReplaceExplorer && !ExplorerAssociation.IsEnabled())
        {
            // A failed re-registration must not block startup; the setting stays on, so the next
            // launch retries.
            try { ExplorerAssociation.Enable(); } catch { /* skip silently */ }
        }

        _main = new MainWindow(startPath ?? KnownFolders.ThisPC);
        MainWindow = _main;
        _main.Show();

        SingleInstance.Listen(path =>
        {
            // Incoming paths arrive off the UI thread, so opening the folder is marshalled onto
            // the dispatcher; the null check covers a message that lands after the window is gone.
            Dispatcher.Invoke(() => _main?.OpenIncomingFolder(path));
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Releases the instance lock so a later launch can become the primary copy instead of
        // forwarding.
        SingleInstance.Release();
        base.OnExit(e);
    }

    /// <summary>
    /// A file argument (e.g. <c>explorer.exe &lt;file&gt;</c>) would fail one filesystem check
    /// downstream (File.Exists is true, Directory.Exists false) and land on the This-PC page.
    /// Resolve it to the containing folder here so the tab opens the folder instead.
    /// </summary>
    private static string ResolveStartPath(string[] args)
    {
        if (args.Length == 0) return KnownFolders.ThisPC;
        string raw = args[0].Trim().Trim('"');
        // The two sentinel names pass through unchanged; a blank argument falls back to This PC.
        if (string.IsNullOrWhiteSpace(raw) || KnownFolders.IsSpecial(raw))
            return string.IsNullOrWhiteSpace(raw) ? KnownFolders.ThisPC : raw;
        try
        {
            if (Directory.Exists(raw)) return Path.GetFullPath(raw);
            // GetDirectoryName yields null for a root path, which also falls back to This PC.
            if (File.Exists(raw))      return Path.GetDirectoryName(Path.GetFullPath(raw)) ?? KnownFolders.ThisPC;
        }
        catch { /* bad path shape — fall back below */ }
        return KnownFolders.ThisPC;
    }
}
