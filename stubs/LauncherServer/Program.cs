/*
 * STAND-IN for the launcher's servers, for trying the launcher on this machine; not the real
 * services. One small ASP.NET Core app on the address given with --urls serves:
 *   /patch/manifest.json, /patch/files/...     the game manifest and files (--game DIR --version V)
 *   /launcher/manifest.json, /launcher/...     the launcher's own (--launcher DIR --launcher-version V)
 *   /status, /news                            what HttpServerStatusProvider and HttpNewsProvider read
 *   /api/auth/...                             Remote sign-in; /api/launcher/... Master sign-in (Accounts.cs)
 * Options: --status online|maintenance|offline (default online), --channels N (default 1),
 * --totp off (the server's two factors switched off).
 */
using System.Security.Cryptography;
using RalleDex.Stubs.LauncherServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;
var accounts = new Accounts(config["totp"] != "off");

MapPatch(app, "/patch/manifest.json", "/patch/files", config["game"], config["version"] ?? "1.0.0");
MapPatch(app, "/launcher/manifest.json", "/launcher", config["launcher"], config["launcher-version"] ?? "1.0.0");

var started = DateTimeOffset.UtcNow;
app.MapGet("/status", () =>
{
    var status = config["status"] ?? "online";
    var body = new
    {
        status,
        message = status == "maintenance" ? "Manutenzione in corso (stand-in)" : null,
        playersOnline = accounts.SignedIn,
        channels = int.Parse(config["channels"] ?? "1"),
    };
    // Come il server vero: 503 in manutenzione, con lo stesso corpo.
    return Results.Json(body, statusCode: status == "maintenance" ? 503 : 200);
});
app.MapGet("/news", () => new[]
{
    new { title = "Server di prova avviato", date = started, text = "Questo è il server stand-in del launcher.", link = (string?)null },
    new { title = "Patch disponibile", date = started.AddDays(-1), text = "I file di gioco arrivano dalla cartella indicata con --game.", link = (string?)"https://example.org/" },
});

accounts.Map(app);
app.Run();

// Builds a manifest of every file under the folder (sizes and SHA-256 computed now) and serves
// the files below filesPrefix with range requests; without a folder the manifest is a 404.
static void MapPatch(WebApplication app, string manifestPath, string filesPrefix, string? folder, string version)
{
    if (string.IsNullOrWhiteSpace(folder)) return;
    var root = Path.GetFullPath(folder);
    var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
        .ToDictionary(f => Path.GetRelativePath(root, f).Replace('\\', '/'), StringComparer.OrdinalIgnoreCase);
    var manifest = new
    {
        schemaVersion = 1,
        version,
        mandatory = false,
        files = files.Select(f => new
        {
            path = f.Key,
            size = new FileInfo(f.Value).Length,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f.Value))),
        }).ToList(),
    };
    app.Logger.LogInformation("{Manifest}: {Count} file da {Root}, versione {Version}", manifestPath, files.Count, root, version);
    app.MapGet(manifestPath, () => manifest);
    // Solo i file del manifest: niente percorsi fuori dalla cartella.
    app.MapGet(filesPrefix + "/{**path}", (string path) => files.TryGetValue(path, out var file)
        ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound());
}
