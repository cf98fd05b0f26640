/*
 * Declares two enums: the states the update status can take, from checking through to error, and
 * the pages the launcher can show, namely home, account and settings.
 */
using System.Text.Json;
using System.Windows;
using RalleDex.Launcher.Core.Account;
using RalleDex.Launcher.Core.Configuration;
using RalleDex.Launcher.Core.Diagnostics;
using RalleDex.Launcher.Core.Launching;
using RalleDex.Launcher.Core.News;
using RalleDex.Launcher.Core.Status;
using RalleDex.Launcher.Core.Updates;
using RalleDex.Launcher.Desktop.Services;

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
