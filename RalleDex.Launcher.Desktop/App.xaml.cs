/*
 * The program's start: reads appsettings.json into LauncherOptions (and stops on its problems),
 * sets up the per-user data folder, logging to files and the HTTP clients, creates the providers
 * named in the options, the patcher, the launcher updater and the game launcher, then the main view
 * model and window, and initializes them.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;
using RalleDex.Launcher.Core.Auth;
using RalleDex.Launcher.Core.Configuration;
using RalleDex.Launcher.Core.Launch;
using RalleDex.Launcher.Core.News;
using RalleDex.Launcher.Core.Patching;
using RalleDex.Launcher.Core.Status;
using RalleDex.Launcher.Desktop.ViewModels;

namespace RalleDex.Launcher.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Because this override is async void, an exception thrown after an await, such as one from
    /// InitializeAsync at the end, is raised again on the dispatcher and reaches the
    /// DispatcherUnhandledException handler added below. An exception from any earlier step comes
    /// before that handler exists.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Properties that appsettings.json does not set keep the defaults of LauncherOptions.
        // Because the file is optional, a missing file binds nothing and the check below sees only
        // those defaults.
        var options = new LauncherOptions();
        new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build()
            .GetSection(LauncherOptions.SectionName)
            .Bind(options);
        // Validate returns one message per problem; an empty list lets startup go on.
        var problems = options.Validate();
        if (problems.Count > 0)
        {
            MessageBox.Show(string.Join(Environment.NewLine, problems), "appsettings.json",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a configuration failure, and the return stops any service or
            // window from being built.
            Shutdown(1);
            return;
        }

        // The folder is per user, under local application data, and holds logs, secrets and
        // settings.json.
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalleDexLauncher");
        var logs = Path.Combine(data, "logs");
        // The log file is limited to 5 × 1024 × 1024 = 5,242,880 bytes.
        var loggers = LoggerFactory.Create(b => b.AddFile(Path.Combine(logs, "launcher.log"), o => o.FileSizeLimitBytes = 5 * 1024 * 1024));
        // Closing the factory flushes the log file.
        Exit += (_, _) => loggers.Dispose();
        var logger = loggers.CreateLogger<App>();
        var secrets = new DpapiSecretStore(Path.Combine(data, "secrets"));
        // The default game folder is resolved against the application folder, so a relative "Game"
        // becomes that folder's Game subfolder, and an absolute path is kept as it is.
        var store = new SettingsStore(Path.Combine(data, "settings.json"),
            new UserSettings { GameDirectory = Path.GetFullPath(options.DefaultGameDirectory, AppContext.BaseDirectory) },
            loggers.CreateLogger<SettingsStore>());

        // BaseAddress is set only when baseUrl parses as an absolute URI; null or a relative
        // string leaves it null, as for the news, status and patch clients, which get no base URL
        // here.
        static HttpClient Http(int seconds, string? baseUrl = null) => new()
        {
            Timeout = TimeSpan.FromSeconds(seconds),
            BaseAddress = Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri : null,
        };
        var authHttp = Http(options.Auth.TimeoutSeconds, options.Auth.Url);
        // The match is exact and case-sensitive, so "remote", an empty value or any other name all
        // fall to the mock provider.
        IAuthenticationService auth = options.Auth.Provider switch
        {
            "Remote" => new RemoteAuthenticationProvider(authHttp, secrets, loggers.CreateLogger<RemoteAuthenticationProvider>()),
            "Master" => new MasterAuthenticationProvider(authHttp, secrets, TimeProvider.System,
                loggers.CreateLogger<MasterAuthenticationProvider>()),
            _ => new MockAuthenticationProvider(secrets),
        };
        INewsProvider news = options.News.Provider == "Http"
            ? new HttpNewsProvider(Http(options.News.TimeoutSeconds), options.News.Url!) : new MockNewsProvider();
        IServerStatusProvider status = options.Status.Provider == "Http"
            ? new HttpServerStatusProvider(Http(options.Status.TimeoutSeconds), options.Status.Url!) : new MockServerStatusProvider();
        // One client with the patch timeout is shared by the downloader, the patcher and the
        // launcher updater.
        var patchHttp = Http(options.Patch.TimeoutSeconds);
        var downloader = new FileDownloader(patchHttp, options.Patch, loggers.CreateLogger<FileDownloader>());
        var patcher = new PatchService(patchHttp, options.Patch, downloader, loggers.CreateLogger<PatchService>());
        var updater = new LauncherUpdater(patchHttp, options.Patch, downloader, loggers.CreateLogger<LauncherUpdater>());
        var launcher = new GameLauncher(options.Game, new GameProcessGuard(options.Game), auth, loggers.CreateLogger<GameLauncher>());

        // This replaces the AccentBrush application resource with the branding colour; for example
        // "#FF8800" becomes an orange brush.
        Resources["AccentBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(options.Branding.AccentColor));
        var main = new MainViewModel(options, store, patcher, launcher, news, status, auth, updater,
            Environment.ProcessPath!, logs, loggers.CreateLogger<MainViewModel>());
        // Errori non gestiti dei comandi: registrati e mostrati nel banner invece di chiudere il launcher.
        DispatcherUnhandledException += (_, args) =>
        {
            logger.LogError(args.Exception, "Errore non gestito");
            main.ErrorMessage = Loc.T("UnexpectedError", args.Exception.Message);
            // Marking the exception handled keeps the application running after it is shown in the
            // banner.
            args.Handled = true;
        };
        MainWindow = new MainWindow(main);
        MainWindow.Show();
        // Awaited only after Show, so the window is already on screen while account, status, news
        // and updates load.
        await main.InitializeAsync();
    }
}
