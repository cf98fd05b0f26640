/*
 * Loads the settings page's XAML, an empty grid.
 */
using System.Windows.Controls;

namespace RalleDex.Launcher.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
