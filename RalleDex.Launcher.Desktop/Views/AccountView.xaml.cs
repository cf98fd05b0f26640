/*
 * Loads the account page's XAML: sign-in with the PasswordBox named Password (the login command's
 * parameter), the session, and the two-factor panel.
 */
using System.Windows.Controls;

namespace RalleDex.Launcher.Desktop.Views;

public partial class AccountView : UserControl
{
    public AccountView() => InitializeComponent();
}
