/*
 * Setup window. On Install it stops running copies of the app, runs Installer.Install off the UI
 * thread, then launches the app and closes; if anything fails, it re-enables the controls and
 * shows the error.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace TabExplorer.Setup;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The box is editable, so Install receives whatever text is in it.
        PathBox.Text = Installer.DefaultDirectory;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole run so a second click cannot start a parallel install; they are
        // re-enabled only on failure.
        InstallButton.IsEnabled = false;
        CancelButton.IsEnabled  = false;
        ReplaceBox.IsEnabled    = false;
        Progress.Visibility     = Visibility.Visible;
        StatusText.Text         = "Installing…";

        // Read on the UI thread before Task.Run, because WPF controls can't be touched from the
        // worker thread.
        var directory = PathBox.Text;
        var replace   = ReplaceBox.IsChecked == true;

        try
        {
            // Pre-kill TabExplorer.exe if the user is updating a running copy, and wait until it has
            // exited, as Kill returns before then and its files stay locked until it has.
            foreach (var p in Process.GetProcessesByName("TabExplorer"))
                try { p.Kill(); await p.WaitForExitAsync(); } catch { }

            // Install does blocking file and registry work, so it runs on the thread pool to keep
            // the window responsive; its exceptions are rethrown here and reach the catch.
            await Task.Run(() => Installer.Install(directory, replace));

            StatusText.Text = "Starting Tab Explorer…";
            Installer.Launch(directory);
            Close();
        }
        catch (Exception ex)
        {
            Progress.Visibility       = Visibility.Collapsed;
            InstallButton.IsEnabled   = true;
            CancelButton.IsEnabled    = true;
            ReplaceBox.IsEnabled      = true;
            StatusText.Text           = $"Install failed: {ex.Message}";
            MessageBox.Show(this, ex.Message, "Tab Explorer Setup",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
