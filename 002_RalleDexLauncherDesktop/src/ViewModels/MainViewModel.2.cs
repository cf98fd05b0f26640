/*
 * Declares two enums: the states the update status can take, from checking through to error, and
 * the pages the launcher can show, namely home, account and settings.
 */
using System.Text.Json;
using System.Windows;
using RalleDex.Launcher.Core.Auth;
using RalleDex.Launcher.Core.Configuration;
using RalleDex.Launcher.Core.Launch;
using RalleDex.Launcher.Core.News;
using RalleDex.Launcher.Core.Status;
using RalleDex.Launcher.Core.Patching;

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
