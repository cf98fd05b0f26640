/*
 * Installs, updates and repairs the game from the patch manifest. CheckAsync only compares sizes;
 * UpdateAsync hashes what may be stale, downloads what differs into part files kept under the game
 * folder (so an interrupted run resumes), moves them over their targets and records the version.
 */
using System.Diagnostics;
using RalleDex.Launcher.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace RalleDex.Launcher.Core.Patching;

public sealed class PatchService
{
    /// <summary>File of the game folder holding the version of the last successful update.</summary>
    private const string VersionFile = ".ralledex-version";
    /// <summary>Folder of the game folder holding the part files of unfinished downloads.</summary>
    private const string PartFolder = ".ralledex-parts";

    private readonly HttpClient http;
    private readonly PatchOptions options;
    private readonly FileDownloader downloader;
    private readonly ILogger<PatchService> logger;

    public PatchService(HttpClient http, PatchOptions options, FileDownloader downloader, ILogger<PatchService> logger)
    {
        this.http = http;
        this.options = options;
        this.downloader = downloader;
        this.logger = logger;
    }

    public long MaxBytesPerSecond
    {
        get => downloader.MaxBytesPerSecond;
        set => downloader.MaxBytesPerSecond = value;
    }

    /// <summary>Versione registrata dall'ultimo aggiornamento riuscito; null se assente o non valida.</summary>
    public static string? InstalledVersion(string gameDirectory)
    {
        var path = Path.Combine(gameDirectory, VersionFile);
        var text = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        return GameVersion.TryParse(text, out _) ? text : null;
    }

    /// <summary>Fase 1: solo metadati, nessun hash.</summary>
    public async Task<UpdateCheck> CheckAsync(string gameDirectory, CancellationToken token = default)
    {
        var manifest = await FetchManifestAsync(http, options.ManifestUrl, options.MaxFileBytes, token).ConfigureAwait(false);
        var missing = manifest.Files.Where(f => !SizeMatches(gameDirectory, f)).ToList();
        return new UpdateCheck(InstalledVersion(gameDirectory), manifest.Version, manifest.Mandatory,
            missing.Count, missing.Sum(f => f.Size));
    }

    /// <summary>Fase 2: verifica, scarica e applica; con fullVerify ogni file viene controllato.</summary>
    public async Task<PatchResult> UpdateAsync(string gameDirectory, bool fullVerify,
        IProgress<PatchProgress>? progress, CancellationToken token)
    {
        progress?.Report(new(PatchPhase.Checking, 0, 0, 0, null, 0, 0));
        var manifest = await FetchManifestAsync(http, options.ManifestUrl, options.MaxFileBytes, token).ConfigureAwait(false);
        var installed = InstalledVersion(gameDirectory);
        // Same version and no repair: a file of the right size is taken as sound.
        var hashAll = fullVerify || installed is null || GameVersion.Compare(installed, manifest.Version) != 0;

        var needed = manifest.Files.Where(f => !SizeMatches(gameDirectory, f)).ToList();
        var toHash = hashAll ? manifest.Files.Except(needed).ToList() : [];
        long verifyTotal = toHash.Sum(f => f.Size), verified = 0;
        for (var i = 0; i < toHash.Count; i++)
        {
            var file = toHash[i];
            var index = i;
            var hash = await FileHasher.Sha256Async(Target(gameDirectory, file), new Reporter(bytes => progress?.Report(
                new(PatchPhase.Verifying, verifyTotal, verified + bytes, 0, file.Path, index, toHash.Count))), token)
                .ConfigureAwait(false);
            verified += file.Size;
            if (hash != file.Sha256)
            {
                logger.LogInformation("File da riscaricare: {Path}", file.Path);
                needed.Add(file);
            }
        }

        // The bytes already in part files count as done, as FileDownloader's onBytes assumes.
        long total = needed.Sum(f => f.Size);
        long done = needed.Sum(f => new FileInfo(PartPath(gameDirectory, f)) is { Exists: true } part ? part.Length : 0);
        long downloaded = 0;
        var clock = Stopwatch.StartNew();
        var baseUri = new Uri(options.FilesBaseUrl.TrimEnd('/') + "/");
        for (var i = 0; i < needed.Count; i++)
        {
            var file = needed[i];
            var index = i;
            progress?.Report(new(PatchPhase.Downloading, total, done, 0, file.Path, i, needed.Count));
            await downloader.DownloadAsync(FileUri(baseUri, file.Path), PartPath(gameDirectory, file), file.Size, file.Sha256,
                bytes =>
                {
                    done += bytes;
                    if (bytes > 0) downloaded += bytes;
                    progress?.Report(new(PatchPhase.Downloading, total, done,
                        downloaded / Math.Max(clock.Elapsed.TotalSeconds, 0.001), file.Path, index, needed.Count));
                }, token).ConfigureAwait(false);
        }

        progress?.Report(new(PatchPhase.Applying, total, done, 0, null, needed.Count, needed.Count));
        foreach (var file in needed)
        {
            var target = Target(gameDirectory, file);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(PartPath(gameDirectory, file), target, overwrite: true);
        }
        File.WriteAllText(Path.Combine(gameDirectory, VersionFile), manifest.Version);
        progress?.Report(new(PatchPhase.Done, total, total, 0, null, needed.Count, needed.Count));
        logger.LogInformation("Gioco alla versione {Version}: {Files} file aggiornati", manifest.Version, needed.Count);
        return new PatchResult(manifest.Version, needed.Count, downloaded);
    }

    /// <summary>
    /// Fetches and parses a manifest; a manifest that can't be fetched becomes a PatchException,
    /// while the caller's cancellation propagates.
    /// </summary>
    internal static async Task<PatchManifest> FetchManifestAsync(HttpClient http, string url, long maxFileBytes,
        CancellationToken token)
    {
        byte[] bytes;
        try
        {
            bytes = await http.GetByteArrayAsync(url, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            throw new PatchException($"Impossibile scaricare il manifest degli aggiornamenti ({ex.Message})", ex);
        }
        return ManifestParser.Parse(bytes, maxFileBytes);
    }

    /// <summary>The manifest path under a base URL, each segment escaped.</summary>
    internal static Uri FileUri(Uri baseUri, string path)
        => new(baseUri, string.Join('/', path.Split('/').Select(Uri.EscapeDataString)));

    private static string Target(string gameDirectory, ManifestFile file) => Path.Combine(gameDirectory, file.Path);

    private static string PartPath(string gameDirectory, ManifestFile file)
        => Path.Combine(gameDirectory, PartFolder, file.Path + ".part");

    private static bool SizeMatches(string gameDirectory, ManifestFile file)
    {
        var info = new FileInfo(Target(gameDirectory, file));
        return info.Exists && info.Length == file.Size;
    }

    /// <summary>Reports at once on the calling thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class Reporter(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
