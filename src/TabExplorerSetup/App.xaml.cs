using System.Linq;
using System.Windows;

namespace TabExplorer.Setup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Silent uninstall path for the Apps & Features "Uninstall" button.
        if (e.Args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase) ||
                            a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            Installer.Uninstall();
            // Shutdown is required because no window was ever shown; returning before
            // base.OnStartup keeps StartupUri from creating MainWindow.
            Shutdown();
            return;
        }

        // Reached only when no uninstall switch is present, so the setup window appears only for a
        // normal run.
        base.OnStartup(e);
        // MainWindow is declared in App.xaml with StartupUri, so it is created and shown here.
    }
}
