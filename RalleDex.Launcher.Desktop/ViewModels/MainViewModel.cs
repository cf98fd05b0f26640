/*
 * Drives the launcher's main window. It loads saved settings in the constructor, then
 * InitializeAsync restores the account, loads server status and news, starts UpdateLauncherAsync
 * and checks for game updates, while a 60-second timer keeps status current. Play checks for
 * updates again, patches when the game is missing or outdated, then starts the client; Repair runs
 * the same patch path with full verification. The fields _update, _lastCheck, IsBusy and _work are
 * shared by the commands' CanExecute predicates and the text properties. RaiseTexts and
 * RaiseProgress push property changes to the view and prompt commands to re-evaluate.
 */
using System.Collections.ObjectModel;
using RalleDex.Launcher.Core.Auth;
using RalleDex.Launcher.Core.Configuration;
using RalleDex.Launcher.Core.Launch;
using RalleDex.Launcher.Core.News;
using RalleDex.Launcher.Core.Patching;
using RalleDex.Launcher.Core.Status;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RalleDex.Launcher.Desktop.ViewModels;

/// <summary>Stato dell'interfaccia principale ed esito dei comandi.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly LauncherOptions _options;
    private readonly SettingsStore _store;
    private readonly PatchService _patcher;
    private readonly GameLauncher _launcher;
    private readonly INewsProvider _news;
    private readonly IServerStatusProvider _status;
    private readonly ILogger<MainViewModel> _logger;
    private readonly LauncherUpdater _updater;
    private readonly string _updatableExe;
    /// <summary>
    /// Created for each patch run and passed to UpdateAsync; CancelCommand signals it, and
    /// RunPatchAsync disposes it and sets it back to null, so cancelling while idle does nothing.
    /// </summary>
    private CancellationTokenSource? _work;
    private Page _page = Page.Home;
    private string? _newsMessage;
    /// <summary>
    /// Starts as Unknown so the server texts have a value before the first status refresh
    /// completes.
    /// </summary>
    private ServerStatus _server = new(ServerState.Unknown, null);
    private UpdateState _update;
    /// <summary>
    /// Result of the last successful check; UpdateText reads its versions and sizes, and it keeps
    /// the old result when a later check fails.
    /// </summary>
    private UpdateCheck? _lastCheck;
    private bool _busy;
    /// <summary>
    /// Set only while LaunchAsync runs, and read only by PlayText to show the wait label.
    /// </summary>
    private bool _launching;
    private bool _gameRunning;
    private PatchProgress? _progress;
    private string? _statusLine;
    private string? _error;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread; InitializeAsync starts it.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(60) };

    public ObservableCollection<NewsItem> News { get; } = new();

    public MainViewModel(LauncherOptions options, SettingsStore store, PatchService patcher,
        GameLauncher launcher, INewsProvider news, IServerStatusProvider status, IAuthenticationService auth,
        LauncherUpdater updater, string updatableExe, string logDirectory, ILogger<MainViewModel> logger)
    {
        _options = options;
        _store = store;
        _patcher = patcher;
        _launcher = launcher;
        _news = news;
        _status = status;
        _logger = logger;
        _updater = updater;
        _updatableExe = updatableExe;
        // Settings are loaded here, not in InitializeAsync, so properties that read
        // Settings.GameDirectory already work when the view first binds.
        Settings = store.Load();
        Account = new AccountViewModel(auth, this);
        SettingsPage = new SettingsViewModel(this, logDirectory, store.FilePath);

        // The predicates read current state each time; RaiseTexts and the GameRunning setter call
        // InvalidateRequerySuggested so that buttons refresh their enabled state after that state
        // changes.
        PlayCommand = new AsyncCommand(PlayAsync, () => !IsBusy && !GameRunning && _update != UpdateState.Checking);
        RepairCommand = new AsyncCommand(() => RunPatchAsync(fullVerify: true), () => !IsBusy && !GameRunning && _options.Patch.Enabled);
        CheckUpdatesCommand = new AsyncCommand(CheckUpdatesAsync, () => !IsBusy && _options.Patch.Enabled);
        // Only signals the token; RunPatchAsync handles the cancellation and clears the busy
        // state.
        CancelCommand = new AsyncCommand(() => { _work?.Cancel(); return Task.CompletedTask; }, () => IsBusy);
        RefreshCommand = new AsyncCommand(() => Task.WhenAll(RefreshStatusAsync(), LoadNewsAsync()));
        DismissErrorCommand = new AsyncCommand(() => { ErrorMessage = null; return Task.CompletedTask; });
        OpenLinkCommand = new AsyncCommand(p =>
        {
            // Only http and https URIs are handed to the shell; other schemes and non-Uri
            // parameters are ignored.
            if (p is Uri { Scheme: "http" or "https" } uri)
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return Task.CompletedTask;
        });

        // Exited may be raised off the UI thread, so the handler runs on the dispatcher; when
        // Application.Current is null the update is skipped. Exit code 0 shows GameClosed, and any
        // other code, such as 1, is passed into GameClosedCode.
        _launcher.Exited += (_, code) => Application.Current?.Dispatcher.Invoke(() =>
        {
            GameRunning = false;
            StatusLine = code == 0 ? Loc.T("GameClosed") : Loc.T("GameClosedCode", code);
            GameExited?.Invoke(this, EventArgs.Empty);
        });
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        // A language change re-raises every localized text property.
        Loc.Instance.PropertyChanged += (_, _) => RaiseTexts();
    }

    public event EventHandler? GameLaunched;

    public event EventHandler? LauncherUpdated;
    public Func<string, bool>? ConfirmLauncherUpdate { get; set; }

    public event EventHandler? GameExited;

    public UserSettings Settings { get; private set; }

    public AccountViewModel Account { get; }

    public SettingsViewModel SettingsPage { get; }

    public LauncherOptions Options => _options;

    public string ServerName => _options.Branding.ServerName;

    public string Tagline => _options.Branding.Tagline;

    /// <summary>Link del sito esterno (Web del branding o implicita del profilo Master).</summary>
    public Uri? WebsiteUri
    {
        get
        {
            // A valid branding URL always wins; otherwise, with the Master provider, the root of
            // the auth URL is used, so an auth path of /api/login on a host yields that host with
            // path /.
            if (Uri.TryCreate(_options.Branding.WebsiteUrl, UriKind.Absolute, out var uri)) return uri;
            return string.Equals(_options.Auth.Provider, "Master", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(_options.Auth.Url, UriKind.Absolute, out var master)
                ? new Uri(master, "/") : null;
        }
    }

    /// <summary>Logo esterno; l&apos;interfaccia usa uno di default se assente.</summary>
    public ImageSource? Logo => LoadImage(_options.Branding.LogoPath);

    /// <summary>Immagine esterna principale; se assente la scena applica la composizione di default.</summary>
    public ImageSource? HeroImage => LoadImage(_options.Branding.HeroImagePath);

    /// <summary>Versione del launcher mostrata nel piè di pagina.</summary>
    public string LauncherVersion => typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "";

    private static ImageSource? LoadImage(string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative)) return null;
        // Relative paths resolve against the application folder; an already rooted path is kept as
        // it is.
        var path = Path.GetFullPath(relative, AppContext.BaseDirectory);
        if (!File.Exists(path)) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad; // sblocca il file e consente sostituzioni mentre l'app gira
        image.UriSource = new Uri(path);
        image.EndInit();
        // Freezing makes the bitmap immutable and usable from any thread.
        image.Freeze();
        return image;
    }

    public ICommand PlayCommand { get; }

    public ICommand RepairCommand { get; }

    public ICommand CheckUpdatesCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand DismissErrorCommand { get; }

    public ICommand OpenLinkCommand { get; }

    public Page CurrentPage
    {
        get => _page;
        set
        {
            // Set returns false when the page is unchanged, so the three flags are raised only on
            // a real change.
            if (!Set(ref _page, value)) return;
            Raise(nameof(IsHome));
            Raise(nameof(IsAccount));
            Raise(nameof(IsSettings));
        }
    }

    public bool IsHome
    {
        get => CurrentPage == Page.Home;
        set => SelectPage(Page.Home, value);
    }

    public bool IsAccount
    {
        get => CurrentPage == Page.Account;
        set => SelectPage(Page.Account, value);
    }

    public bool IsSettings
    {
        get => CurrentPage == Page.Settings;
        set => SelectPage(Page.Settings, value);
    }

    /// <summary>
    /// A false value is ignored, so unchecking one page's toggle never changes the page; only the
    /// toggle being selected sets it.
    /// </summary>
    private void SelectPage(Page page, bool selected) { if (selected) CurrentPage = page; }

    public ServerState ServerState => _server.State;

    /// <summary>
    /// The resource key is built from the enum name, for example Unknown becomes "ServerUnknown";
    /// mock data gets a visible suffix.
    /// </summary>
    public string ServerStateText => Loc.T("Server" + _server.State) + (_server.IsMock ? " [MOCK]" : "");

    /// <summary>
    /// The player count is preferred; without it the provider's message is shown, which may be
    /// null.
    /// </summary>
    public string ServerDetail => _server.PlayersOnline is { } players ? Loc.T("PlayersOnline", players) : _server.Message;

    public string? NewsMessage
    {
        get => _newsMessage;
        private set => Set(ref _newsMessage, value);
    }

    public UpdateState Update
    {
        get => _update;
        // Raising all texts here keeps UpdateText, PlayText and the version texts in step with the
        // state.
        private set { if (Set(ref _update, value)) RaiseTexts(); }
    }

    public string InstalledVersionText
    {
        get
        {
            // Read from the game folder on every get, so it reflects the disk after a patch or a
            // folder change.
            return PatchService.InstalledVersion(Settings.GameDirectory) ?? Loc.T("NotInstalled");
        }
    }

    public string ClientVersionText
    {
        get
        {
            try
            {
                var exe = _launcher.ExecutablePath(Settings.GameDirectory);
                // Shows "?" when the executable has no file version, and a dash when it is missing
                // or ExecutablePath throws UnsafePathException.
                return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "?" : "—";
            }
            catch (UnsafePathException) { return "—"; }
        }
    }

    /// <summary>
    /// Available with equal installed and remote versions means files differ at the same version,
    /// shown as a repair; NotInstalled before any check has an empty size.
    /// </summary>
    public string UpdateText => Update switch
    {
        UpdateState.Disabled => Loc.T("UpdatesDisabled"),
        UpdateState.Checking => Loc.T("UpdateChecking"),
        UpdateState.UpToDate => Loc.T("UpToDate"),
        UpdateState.Available when _lastCheck!.InstalledVersion == _lastCheck.RemoteVersion
            => Loc.T("RepairNeeded", _lastCheck.FilesToDownload, Size(_lastCheck.BytesToDownload)),
        UpdateState.Available => Loc.T(_lastCheck!.Mandatory ? "UpdateMandatory" : "UpdateAvailable",
            _lastCheck.RemoteVersion, Size(_lastCheck.BytesToDownload)),
        UpdateState.NotInstalled => Loc.T("InstallNeeded", _lastCheck is null ? "" : Size(_lastCheck.BytesToDownload)),
        UpdateState.Working => Loc.T("UpdateWorking"),
        UpdateState.Error => Loc.T("UpdateError"),
        _ => Loc.T("UpdateUnknown")
    };

    /// <summary>
    /// Priority order: game running, then busy or launching, then install, then update, else plain
    /// Play.
    /// </summary>
    public string PlayText => GameRunning ? Loc.T("PlayRunning")
        : IsBusy || _launching ? Loc.T("PlayWait")
        : _update == UpdateState.NotInstalled ? Loc.T("PlayInstall")
        : _update == UpdateState.Available ? Loc.T("PlayUpdate")
        : Loc.T("Play");

    public bool IsBusy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) Raise(nameof(PlayText)); }
    }

    public bool GameRunning
    {
        get => _gameRunning;
        // Play and Repair depend on this flag, so commands are asked to re-evaluate.
        private set { if (Set(ref _gameRunning, value)) { Raise(nameof(PlayText)); CommandManager.InvalidateRequerySuggested(); } }
    }

    /// <summary>
    /// Requires both a running patch and at least one progress report, so the bar appears only
    /// after the first report.
    /// </summary>
    public bool ProgressVisible => IsBusy && _progress is not null;

    public double ProgressPercent => (_progress?.Fraction ?? 0) * 100;

    /// <summary>
    /// The file counter is the current file, 1-based and capped at the total: 3 of 10 done shows
    /// "4/10", and 10 of 10 shows "10/10".
    /// </summary>
    public string ProgressTitle => _progress is null ? ""
        : Loc.T("Phase" + _progress.Phase) + (_progress.FilesTotal > 0 ? $" · {Math.Min(_progress.FilesDone + 1, _progress.FilesTotal)}/{_progress.FilesTotal}" : "");

    public string ProgressFile => _progress?.CurrentFile ?? "";

    public string ProgressSize => _progress is { TotalBytes: not 0 } p ? Loc.T("ProgressSize", Size(p.DoneBytes), Size(p.TotalBytes), Size(p.RemainingBytes)) : "";

    public string ProgressSpeed => _progress is { Phase: PatchPhase.Downloading, BytesPerSecond: > 0 } p ? Size((long)p.BytesPerSecond) + "/s" : "";

    public string? StatusLine
    {
        get => _statusLine;
        private set => Set(ref _statusLine, value);
    }

    public string? ErrorMessage
    {
        get => _error;
        set => Set(ref _error, value);
    }

    /// <summary>Carica dati locali, account, stato server e news, poi il controllo aggiornamenti.</summary>
    public async Task InitializeAsync()
    {
        Loc.Instance.SetLanguage(Settings.Language);
        // Kilobytes become bytes per second, for example 500 gives 512000; the 1024L keeps the
        // multiplication in long.
        _patcher.MaxBytesPerSecond = Settings.DownloadLimitKilobytes * 1024L;
        _statusTimer.Start();
        Update = _options.Patch.Enabled ? UpdateState.Unknown : UpdateState.Disabled;

        // Account, status, news and launcher tasks start together; the update check is awaited in
        // between, and WhenAll then waits for all of them and rethrows any failure.
        var account = Account.RestoreAsync();
        var server = RefreshStatusAsync();
        var news = LoadNewsAsync();
        var launcher = UpdateLauncherAsync();
        if (_options.Patch.Enabled && Settings.AutoCheckUpdates) await CheckUpdatesAsync();
        await Task.WhenAll(account, server, news, launcher);
    }

    /// <summary>
    /// Offers a newer launcher through ConfirmLauncherUpdate; once it is swapped in, LauncherUpdated
    /// lets the window restart it. A failure is only logged, so InitializeAsync goes on.
    /// </summary>
    private async Task UpdateLauncherAsync()
    {
        try
        {
            var manifest = await _updater.CheckAsync(LauncherVersion);
            if (manifest is null || ConfirmLauncherUpdate?.Invoke(manifest.Version) != true) return;
            await _updater.UpdateAsync(manifest, _updatableExe);
            LauncherUpdated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Aggiornamento del launcher non riuscito");
        }
    }

    /// <summary>Applica le impostazioni salvate, riavviando il controllo se la cartella è cambiata.</summary>
    public void ApplySettings(UserSettings settings)
    {
        // Compared case-insensitively, so a change only in letter case does not trigger a new
        // check; the settings are saved before they replace the current ones.
        var pathChanged = !string.Equals(settings.GameDirectory, Settings.GameDirectory, StringComparison.OrdinalIgnoreCase);
        _store.Save(settings);
        Settings = settings;
        _patcher.MaxBytesPerSecond = settings.DownloadLimitKilobytes * 1024L;
        if (Loc.Instance.Language != settings.Language) Loc.Instance.SetLanguage(settings.Language);
        RaiseTexts();
        // Not awaited; CheckUpdatesAsync returns at once if a patch is running.
        if (pathChanged && _options.Patch.Enabled) _ = CheckUpdatesAsync();
    }

    private async Task RefreshStatusAsync()
    {
        // There is no catch here, so a provider exception reaches the caller: the timer tick,
        // RefreshCommand or InitializeAsync.
        _server = await _status.GetStatusAsync();
        Raise(nameof(ServerState));
        Raise(nameof(ServerStateText));
        Raise(nameof(ServerDetail));
    }

    private async Task LoadNewsAsync()
    {
        NewsMessage = Loc.T("NewsLoading");
        try
        {
            var items = await _news.GetNewsAsync();
            // The list is cleared only after a successful fetch, so a failed load keeps the items
            // already shown.
            News.Clear();
            foreach (var item in items) News.Add(item);
            NewsMessage = items.Count == 0 ? Loc.T("NewsEmpty") : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            _logger.LogWarning("News non disponibili: {Error}", ex.Message);
            NewsMessage = Loc.T("NewsUnavailable");
        }
    }

    private async Task CheckUpdatesAsync()
    {
        // Skipped during a patch so the Working state is not overwritten.
        if (IsBusy) return;
        Update = UpdateState.Checking;
        try
        {
            _lastCheck = await _patcher.CheckAsync(Settings.GameDirectory);
            // No update gives UpToDate; an update with no installed version gives NotInstalled;
            // otherwise Available.
            Update = !_lastCheck.UpdateAvailable ? UpdateState.UpToDate
                : _lastCheck.InstalledVersion is null ? UpdateState.NotInstalled : UpdateState.Available;
        }
        catch (Exception ex)
        {
            // Any failure ends in Error, so Play is not left disabled by a Checking state.
            _logger.LogWarning("Controllo aggiornamenti non riuscito: {Error}", ex.Message);
            Update = UpdateState.Error;
        }
        RaiseTexts();
    }

    /// <summary>Aggiorna se serve e poi avvia il client, rispettando le impostazioni salvate.</summary>
    private async Task PlayAsync()
    {
        ErrorMessage = null;
        // Ogni avvio vale come riverifica degli aggiornamenti.
        if (_options.Patch.Enabled) await CheckUpdatesAsync();
        // Error with no installed version also counts, so a failed check on a missing install
        // still attempts an install.
        var needsPatch = _options.Patch.Enabled
                         && (_update == UpdateState.NotInstalled || _update == UpdateState.Available
                             || (_update == UpdateState.Error && PatchService.InstalledVersion(Settings.GameDirectory) is null));
        // A cancelled or failed patch stops the launch; after a successful patch, the client
        // starts only if LaunchAfterUpdate is set.
        if (needsPatch && !await RunPatchAsync(fullVerify: false)) return;
        if (needsPatch && !Settings.LaunchAfterUpdate) return;

        _launching = true;
        Raise(nameof(PlayText));
        try
        {
            await _launcher.LaunchAsync(Settings.GameDirectory);
            // Taken from the launcher after LaunchAsync, and GameLaunched fires only when the
            // process is still running.
            GameRunning = _launcher.IsRunning;
            StatusLine = Loc.T("GameStarted");
            if (GameRunning) GameLaunched?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Avvio non riuscito");
            // Launch errors from Core.Launch show their own message; anything else is wrapped in
            // UnexpectedError, and cancellation is not caught.
            ErrorMessage = ex is LaunchException
                ? ex.Message : Loc.T("UnexpectedError", ex.Message);
        }
        finally { _launching = false; Raise(nameof(PlayText)); }
    }

    private async Task<bool> RunPatchAsync(bool fullVerify)
    {
        ErrorMessage = null;
        _work = new CancellationTokenSource();
        IsBusy = true;
        Update = UpdateState.Working;
        // Progress created on the UI thread posts each report to the captured synchronization
        // context, so the handler updates bindings on that thread.
        var progress = new Progress<PatchProgress>(p => { _progress = p; RaiseProgress(); });
        try
        {
            var result = await _patcher.UpdateAsync(Settings.GameDirectory, fullVerify, progress, _work.Token);
            // A repair reports how many files changed, or RepairNothing when none did; a normal
            // update reports the new version.
            StatusLine = fullVerify ? Loc.T(result.FilesUpdated == 0 ? "RepairNothing" : "RepairDone", result.FilesUpdated)
                : Loc.T("UpdateDone", result.Version);
            Update = UpdateState.UpToDate;
            return true;
        }
        catch (OperationCanceledException)
        {
            StatusLine = Loc.T("Cancelled");
            // After cancelling, the state is Unknown because the install may be partly patched.
            Update = UpdateState.Unknown;
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Aggiornamento non riuscito");
            // Known patch, network and file errors show their own message; anything else is
            // wrapped in UnexpectedError.
            ErrorMessage = IsPatchError(ex) ? ex.Message : Loc.T("UnexpectedError", ex.Message);
            Update = UpdateState.Error;
            return false;
        }
        finally
        {
            IsBusy = false;
            // Clearing the progress hides the bar and blanks the progress texts raised just below.
            _progress = null;
            _work.Dispose();
            _work = null;
            RaiseProgress();
            RaiseTexts();
        }
    }

    /// <summary>
    /// Decides which patch errors show their raw message.
    /// </summary>
    private static bool IsPatchError(Exception ex) => ex is PatchException or ManifestException or DownloadFailedException
        or HttpRequestException or IOException or UnauthorizedAccessException or UnsafePathException;

    private void RaiseProgress()
    {
        foreach (var name in new[] { nameof(ProgressVisible), nameof(ProgressPercent), nameof(ProgressTitle),
                                     nameof(ProgressFile), nameof(ProgressSize), nameof(ProgressSpeed) })
            Raise(name);
    }

    private void RaiseTexts()
    {
        foreach (var name in new[] { nameof(UpdateText), nameof(PlayText), nameof(InstalledVersionText),
                                     nameof(ClientVersionText), nameof(ServerStateText), nameof(ServerDetail) })
            Raise(name);
        // Lets commands re-evaluate CanExecute after state changes that the view has no other way
        // to detect.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Uses 1024-based units with culture-formatted numbers: 1536 bytes gives "2 KB", 5242880 gives
    /// "5.0 MB", and 500 gives "500 B".
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024 / 1024:0.0} GB",
        >= 1024L * 1024 => $"{bytes / 1024.0 / 1024:0.0} MB",
        >= 1024L => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} B"
    };
}
