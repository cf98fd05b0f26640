/*
 * Keeps an editable copy of the settings held by MainViewModel, so edits on this screen stay local
 * until they are saved. Reset copies the current settings into the bound properties and clears any
 * message. Save parses the download limit, builds a new settings record, validates it, and only
 * then passes it to MainViewModel.ApplySettings. Message and HasErrors report the result of each
 * attempt to the view. The browse and open-logs actions run synchronously inside the async command
 * wrapper.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using RalleDex.Launcher.Core.Configuration;
using Microsoft.Win32;

namespace RalleDex.Launcher.Desktop.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private string _gameDirectory = "";
    private bool _autoCheck;
    private bool _launchAfter;
    private bool _minimize;
    private bool _close;
    private string _language = "it";
    private string _downloadLimit = "0";
    private string? _message;
    private bool _hasErrors;

    public SettingsViewModel(MainViewModel main, string logDirectory, string settingsPath)
    {
        _main = main;
        SettingsPath = settingsPath;
        // Reset fills every field from _main.Settings, so _main must already hold its settings
        // when this constructor runs.
        Reset();
        SaveCommand = new AsyncCommand(() => { Save(); return Task.CompletedTask; });
        ResetCommand = new AsyncCommand(() => { Reset(); return Task.CompletedTask; });
        BrowseCommand = new AsyncCommand(() =>
        {
            var dialog = new OpenFolderDialog
            {
                InitialDirectory = Directory.Exists(GameDirectory) ? GameDirectory : null
            };
            if (dialog.ShowDialog() == true)
            {
                GameDirectory = dialog.FolderName;
            }
            return Task.CompletedTask;
        });
        OpenLogsCommand = new AsyncCommand(() =>
        {
            // Creating the folder first means Explorer can open it even before any log has been
            // written.
            Directory.CreateDirectory(logDirectory);
            // Quoting the path keeps a folder name with spaces together as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + logDirectory + "\"") { UseShellExecute = true });
            return Task.CompletedTask;
        });
    }

    public ICommand SaveCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand BrowseCommand { get; }
    public ICommand RepairCommand => _main.RepairCommand;
    public ICommand OpenLogsCommand { get; }
    public string SettingsPath { get; }
    public IReadOnlyList<string> Languages => UserSettings.Languages;

    public string GameDirectory { get => _gameDirectory; set => Set(ref _gameDirectory, value); }
    public bool AutoCheckUpdates { get => _autoCheck; set => Set(ref _autoCheck, value); }
    public bool LaunchAfterUpdate { get => _launchAfter; set => Set(ref _launchAfter, value); }
    public bool MinimizeOnLaunch
    {
        get => _minimize;
        set
        {
            // Only switching a flag on clears the other one, so minimize and close can never both
            // be true; switching a flag off leaves the other unchanged.
            if (Set(ref _minimize, value) && value)
            {
                CloseOnLaunch = false;
            }
        }
    }
    public bool CloseOnLaunch
    {
        get => _close;
        set
        {
            if (Set(ref _close, value) && value)
            {
                // This cannot loop, because the MinimizeOnLaunch setter acts only when its value
                // is true.
                MinimizeOnLaunch = false;
            }
        }
    }
    public string Language { get => _language; set => Set(ref _language, value); }
    public string DownloadLimit { get => _downloadLimit; set => Set(ref _downloadLimit, value); }
    public string? Message { get => _message; private set => Set(ref _message, value); }
    public bool HasErrors { get => _hasErrors; private set => Set(ref _hasErrors, value); }

    private void Reset()
    {
        var source = _main.Settings;
        GameDirectory = source.GameDirectory;
        AutoCheckUpdates = source.AutoCheckUpdates;
        LaunchAfterUpdate = source.LaunchAfterUpdate;
        MinimizeOnLaunch = source.MinimizeOnLaunch;
        // Close is set after minimize, so if the stored settings have both flags true, close wins
        // and minimize is cleared.
        CloseOnLaunch = source.CloseOnLaunch;
        Language = source.Language;
        // The limit is held as text so the box can hold any input until Save checks it.
        DownloadLimit = source.DownloadLimitKilobytes.ToString();
        Message = null;
        HasErrors = false;
    }

    private void Save()
    {
        // Empty text, decimals such as "1.5" and values beyond int.MaxValue fail to parse, while a
        // negative number passes this check.
        if (!int.TryParse(DownloadLimit, out var downloadLimit))
        {
            Message = Loc.T("InvalidNumber");
            HasErrors = true;
            return;
        }

        // The with expression copies the current settings, so fields this screen does not edit
        // keep their values.
        var settings = _main.Settings with
        {
            GameDirectory = GameDirectory.Trim(),
            AutoCheckUpdates = AutoCheckUpdates,
            LaunchAfterUpdate = LaunchAfterUpdate,
            MinimizeOnLaunch = MinimizeOnLaunch,
            CloseOnLaunch = CloseOnLaunch,
            Language = Language,
            DownloadLimitKilobytes = downloadLimit
        };
        var errors = settings.Validate();
        // Any error stops the save, and each error is shown on its own line.
        if (errors.Count > 0)
        {
            Message = string.Join(Environment.NewLine, errors);
            HasErrors = true;
            return;
        }

        // Only IOException is turned into a message; any other exception leaves the command
        // unhandled.
        try
        {
            _main.ApplySettings(settings);
            Message = Loc.T("SettingsSaved");
            HasErrors = false;
        }
        catch (IOException exception)
        {
            Message = exception.Message;
            HasErrors = true;
        }
    }
}
