/*
 * Updates the launcher itself from its own manifest (LauncherManifestUrl, same schema as the
 * game's, paths relative to the manifest URL). CheckAsync yields the manifest when it is newer than
 * the running launcher; UpdateAsync downloads the entry named like the launcher's exe beside it,
 * renames the running exe aside (Windows allows that, not overwriting it) and moves the new one in.
 */
using RalleDex.Launcher.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace RalleDex.Launcher.Core.Patching;

public sealed class LauncherUpdater
{
    private readonly HttpClient http;
    private readonly PatchOptions options;
    private readonly FileDownloader downloader;
    private readonly ILogger<LauncherUpdater> logger;

    public LauncherUpdater(HttpClient http, PatchOptions options, FileDownloader downloader, ILogger<LauncherUpdater> logger)
    {
        this.http = http;
        this.options = options;
        this.downloader = downloader;
        this.logger = logger;
    }

    /// <summary>Il manifest del launcher se più recente della versione in uso; altrimenti null.</summary>
    public async Task<PatchManifest?> CheckAsync(string runningVersion, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(options.LauncherManifestUrl))
        {
            return null;
        }
        var manifest = await PatchService.FetchManifestAsync(http, options.LauncherManifestUrl, options.MaxFileBytes, token)
            .ConfigureAwait(false);
        return GameVersion.Compare(manifest.Version, runningVersion) > 0 ? manifest : null;
    }

    /// <summary>Sostituisce <paramref name="exePath"/> con la versione del manifest; la vecchia resta accanto come .old.</summary>
    public async Task UpdateAsync(PatchManifest manifest, string exePath, CancellationToken token = default)
    {
        var name = Path.GetFileName(exePath);
        var entry = manifest.Files.FirstOrDefault(f => string.Equals(f.Path, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new PatchException($"Il manifest del launcher non contiene {name}");
        var fresh = exePath + ".new";
        var old = exePath + ".old";
        await downloader.DownloadAsync(PatchService.FileUri(new Uri(options.LauncherManifestUrl!), entry.Path), fresh,
            entry.Size, entry.Sha256, _ => { }, token).ConfigureAwait(false);
        File.Move(exePath, old, overwrite: true);
        File.Move(fresh, exePath);
        logger.LogInformation("Launcher aggiornato alla versione {Version}", manifest.Version);
    }
}
