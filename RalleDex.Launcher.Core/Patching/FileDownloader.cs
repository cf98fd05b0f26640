/*
 * Downloads one file into a local part file, resuming from its current length with a Range request
 * when the server answers 206 from that exact offset. DownloadAsync drives a retry loop with
 * doubling delays and calls TransferAsync, which streams the response to disk. DownloadAsync then
 * checks the SHA-256 of the whole file. Each chunk written is passed to onBytes as a positive
 * count, and each deleted file as its negative length, so the caller's running total matches the
 * bytes on disk. Forbidden or missing resources fail at once, while transient errors and checksum
 * mismatches are retried.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using RalleDex.Launcher.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace RalleDex.Launcher.Core.Patching;

/// <summary>
/// Download con resume, retry esponenziale e verifica obbligatoria dello SHA-256.
/// Un SHA-256 non valido cancella il file parziale e ritenta da zero, mai dalla
/// stessa offset. Opzionalmente limita la velocita in byte/s.
/// </summary>
public sealed class FileDownloader
{
    private readonly HttpClient http;
    private readonly PatchOptions options;
    private readonly ILogger<FileDownloader> logger;

    public FileDownloader(HttpClient http, PatchOptions options, ILogger<FileDownloader> logger)
    {
        this.http = http;
        this.options = options;
        this.logger = logger;
    }

    /// <summary>
    /// Zero or less disables throttling. The value is read on every chunk, so changing it affects a
    /// transfer already running.
    /// </summary>
    public long MaxBytesPerSecond { get; set; }

    /// <summary>
    /// Scarica <paramref name="url"/> in <paramref name="partPath"/>. Se il file esiste
    /// gia con la dimensione attesa viene usato cosi com'e; viceversa viene ripreso
    /// dal byte raggiunto. Al termine lo SHA-256 viene verificato.
    /// </summary>
    public async Task DownloadAsync(Uri url, string partPath, long expectedSize,
        string expectedSha256, Action<long> onBytes, CancellationToken token)
    {
        Exception? lastError = null;

        // If MaxAttempts is zero or less, the loop never runs and DownloadFailedException is
        // thrown straight away with no inner error.
        for (var attempt = 1; attempt <= options.MaxAttempts; attempt++)
        {
            if (attempt > 1)
            {
                // Attempt n waits base times 2^(n-2). With a base of 1000 ms, attempts 2, 3 and 4
                // wait 1000, 2000 and 4000 ms.
                var delay = TimeSpan.FromMilliseconds(options.RetryBaseDelayMilliseconds * Math.Pow(2, attempt - 2));
                logger.LogWarning("Download di {Url} fallito ({Error}): nuovo tentativo {Attempt}/{Max} tra {Delay} ms",
                    url, lastError?.Message, attempt, options.MaxAttempts, delay.TotalMilliseconds);
                await Task.Delay(delay, token).ConfigureAwait(false);
            }

            try
            {
                await TransferAsync(url, partPath, expectedSize, onBytes, token).ConfigureAwait(false);

                // The hash is computed even when TransferAsync found the file already complete, so
                // a stale full-size file is still verified.
                var hash = await FileHasher.Sha256Async(partPath, null, token).ConfigureAwait(false);
                if (hash == expectedSha256)
                {
                    return;
                }

                // Corrotto: non si riprende, si riparte dalla prima offset.
                lastError = new InvalidDataException($"SHA-256 diverso da quello del manifest per {url}");
                // Deleting the file means the next TransferAsync finds nothing on disk and sends
                // no Range header.
                Discard(partPath, onBytes);
            }
            catch (PermanentDownloadException)
            {
                // Permanent failures skip the remaining attempts and reach the caller unwrapped.
                throw;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException
                                       or OperationCanceledException or InvalidDataException)
            {
                // An OperationCanceledException reaching here came from the internal timeouts, not
                // from the caller, so it is retried like a network error.
                lastError = ex;
                // Only the oversize case in TransferAsync raises InvalidDataException, so that
                // file is dropped. Other errors keep the partial file for resuming.
                if (ex is InvalidDataException) Discard(partPath, onBytes);
            }
        }

        throw new DownloadFailedException($"Download non riuscito dopo {options.MaxAttempts} tentativi: {url}", lastError);
    }

    private async Task TransferAsync(Uri url, string partPath, long expectedSize, Action<long> onBytes, CancellationToken token)
    {
        var existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        if (existing > expectedSize)
        {
            // A part file longer than expected cannot be a prefix of the target, so it is dropped
            // and the download restarts from zero.
            Discard(partPath, onBytes);
            existing = 0;
        }

        // Gia completo: lo SHA-256 verra verificato dal chiamante.
        if (existing == expectedSize)
        {
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // This limit covers only the wait for response headers, because reading the body uses
        // separate per-read limits.
        timeout.CancelAfter(TimeSpan.FromSeconds(options.TimeoutSeconds));

        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
            .ConfigureAwait(false);

        // Il server non supporta la ripresa e rifiuta la 206: si ricomincia da zero.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // The next attempt then starts from zero without a Range header.
            Discard(partPath, onBytes);
            throw new IOException("Il server ha rifiutato la ripresa del download");
        }

        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            throw new PermanentDownloadException($"Il server risponde {(int)response.StatusCode} per {url}");
        }

        // Other failures, such as 5xx codes, throw HttpRequestException, which DownloadAsync
        // retries.
        response.EnsureSuccessStatusCode();

        // The Content-Range start must equal the local length. A 206 from any other offset would
        // splice bytes in the wrong place, so it is treated as a fresh download.
        var resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent
                      && response.Content.Headers.ContentRange?.From == existing;

        // Risposta 200 a una richiesta di ripresa: il server ha inviato tutto da capo.
        if (existing > 0 && !resumed)
        {
            Discard(partPath, onBytes);
            existing = 0;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);

        // Append keeps the resumed prefix, while Create truncates any leftover file when starting
        // from zero.
        await using (var destination = new FileStream(partPath,
                         resumed ? FileMode.Append : FileMode.Create,
                         FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
        await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        {
            var buffer = new byte[64 * 1024];
            var total = existing;
            var clock = Stopwatch.StartNew();
            long sinceStart = 0;

            while (true)
            {
                // A new timeout is made for each read, so only a stalled read is aborted and a
                // slow but steady download may take any total time.
                using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                readTimeout.CancelAfter(TimeSpan.FromSeconds(options.TimeoutSeconds));

                var read = await source.ReadAsync(buffer, readTimeout.Token).ConfigureAwait(false);
                if (read == 0) break;

                total += read;
                if (total > expectedSize)
                {
                    // Non ha senso continuare: il file finirebbe oltre la dimensione attesa.
                    throw new InvalidDataException($"Il server ha inviato più byte del previsto per {url}");
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                onBytes(read);
                // sinceStart counts only bytes from this response, not resumed ones, so the
                // throttle measures against this transfer's clock.
                sinceStart += read;

                if (MaxBytesPerSecond > 0)
                {
                    // Sleeps until the bytes sent match the cap. For example, at a cap of
                    // 1,000,000 B/s, 3,000,000 bytes after 2.5 s gives 3 s expected, so it waits
                    // 0.5 s.
                    var expectedElapsed = sinceStart / (double)MaxBytesPerSecond;
                    var wait = expectedElapsed - clock.Elapsed.TotalSeconds;
                    if (wait > 0)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(wait), token).ConfigureAwait(false);
                    }
                }
            }

            if (total != expectedSize)
            {
                // A short stream leaves the bytes written on disk, so the next attempt resumes
                // from there.
                throw new IOException($"Download interrotto: {total} di {expectedSize} byte");
            }
        }
    }

    private static void Discard(string partPath, Action<long> onBytes)
    {
        if (File.Exists(partPath))
        {
            var length = new FileInfo(partPath).Length;
            File.Delete(partPath);
            // Subtracting the deleted length keeps the caller's progress total in step with the
            // bytes on disk.
            onBytes(-length);
        }
    }
}

/// <summary>
/// Thrown after every attempt fails, wrapping the last error. PermanentDownloadException derives
/// from it, so catching this type also catches permanent failures.
/// </summary>
public class DownloadFailedException : Exception
{
    public DownloadFailedException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Errori non recuperabili (il server nega l'accesso); non vale la pena ritentare.</summary>
public sealed class PermanentDownloadException : DownloadFailedException
{
    public PermanentDownloadException(string message) : base(message) { }
}
