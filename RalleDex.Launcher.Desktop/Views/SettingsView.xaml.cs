/*
 * Loads the settings page's XAML: game folder, launch and update choices, language, download
 * limit and the save, reset, repair and log actions.
 */
using System.Windows.Controls;

namespace RalleDex.Launcher.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
