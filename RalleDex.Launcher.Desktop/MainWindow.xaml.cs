/*
 * The launcher's window over MainViewModel: after a launch it minimises, or hides until the game
 * exits and then closes, as the settings say; comes back when the game exits, asks before a
 * launcher update and restarts into the new launcher once it is in place.
 */
using System.Diagnostics;
using System.Windows;
using RalleDex.Launcher.Desktop.ViewModels;

namespace RalleDex.Launcher.Desktop;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel main)
    {
        InitializeComponent();
        DataContext = main;
        main.GameLaunched += (_, _) =>
        {
            // Hidden, not closed: the launcher lives on until the game exits, so the hand-over completes.
            if (main.Settings.CloseOnLaunch) Hide();
            else if (main.Settings.MinimizeOnLaunch) WindowState = WindowState.Minimized;
        };
        main.GameExited += (_, _) =>
        {
            if (!IsVisible) Close();
            else if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        };
        main.ConfirmLauncherUpdate = version => MessageBox.Show(this, Loc.T("LauncherUpdateAsk", version), Title,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        main.LauncherUpdated += (_, _) =>
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
            Application.Current.Shutdown();
        };
    }
}
