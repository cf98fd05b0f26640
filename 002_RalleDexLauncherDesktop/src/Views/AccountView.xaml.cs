/*
 * Loads the account page's XAML, a grid with one PasswordBox named Password.
 */
using System.Windows.Controls;

namespace RalleDex.Launcher.Desktop.Views;

public partial class AccountView : UserControl
{
    public AccountView() => InitializeComponent();
}
