/*
 * Declares two enums: the states the update status can take, from checking through to error, and
 * the pages the launcher can show, namely home, account and settings.
 */
namespace RalleDex.Launcher.Desktop.ViewModels;

public enum UpdateState
{
    Unknown,
    Disabled,
    Checking,
    UpToDate,
    Available,
    NotInstalled,
    Working,
    Error
}

public enum Page
{
    Home,
    Account,
    Settings
}
