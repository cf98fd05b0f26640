/*
 * Asks a status endpoint with one GET and turns the JSON reply into a ServerStatus made of a
 * state, an optional message and an optional player count. A 503 body is read the same way as a
 * 200 body. The state comes from the "status" text and is then adjusted using the HTTP code and
 * the channel count. Network, timeout and JSON failures become Offline or Unknown results instead
 * of exceptions, except when the caller cancels.
 */
using System.Net;
using System.Text.Json;

namespace RalleDex.Launcher.Core.Status;

public sealed class HttpServerStatusProvider : IServerStatusProvider
{
    private readonly HttpClient http;
    private readonly string url;

    public HttpServerStatusProvider(HttpClient http, string url)
    {
        this.http = http;
        this.url = url;
    }

    public async Task<ServerStatus> GetStatusAsync(CancellationToken token)
    {
        try
        {
            using var response = await http.GetAsync(url, token).ConfigureAwait(false);

            // Il server risponde 503 quando e' in manutenzione, con lo stesso corpo
            // delle risposte 200: non e' un errore.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.ServiceUnavailable)
            {
                return new ServerStatus(ServerState.Unknown, $"Risposta inattesa ({(int)response.StatusCode})");
            }

            var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            using var document = JsonDocument.Parse(body);

            var root = document.RootElement;
            var statusText = root.TryGetProperty("status", out var statusElement)
                             && statusElement.ValueKind == JsonValueKind.String
                ? statusElement.GetString()
                : null;
            var message = root.TryGetProperty("message", out var messageElement)
                          && messageElement.ValueKind == JsonValueKind.String
                ? messageElement.GetString()
                : null;

            // "connected" is read only when "playersOnline" is absent, is not a number or does not
            // fit in an int. If neither works, the count stays null.
            var playersOnline = Number(root, "playersOnline") ?? Number(root, "connected");

            // The text is lower-cased first, so "OK" and "Online" both match. A missing or
            // non-string status is null and falls to Unknown.
            ServerState state = statusText?.ToLowerInvariant() switch
            {
                "online" or "ok" => ServerState.Online,
                "maintenance" => ServerState.Maintenance,
                "offline" => ServerState.Offline,
                _ => ServerState.Unknown
            };

            if (response.StatusCode == HttpStatusCode.ServiceUnavailable && state == ServerState.Online)
            {
                // A 503 that still says online contradicts itself, so no state is claimed.
                // Maintenance or offline under 503 are kept as they are.
                state = ServerState.Unknown;
            }

            // Il backend puo' rispondere online anche quando nessun canale e' attivo
            // (channels:0): non e' raggiungibile, quindi lo trattiamo come offline.
            if (state == ServerState.Online && Number(root, "channels") == 0)
            {
                return new ServerStatus(ServerState.Offline, "Nessun canale di gioco attivo", playersOnline);
            }

            return new ServerStatus(state, message, playersOnline);
        }
        catch (HttpRequestException ex) when (ex.InnerException is
                                              System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused })
        {
            // A refused connection is reported as Offline. This filter comes before the broader
            // one below, which would otherwise turn it into Unknown.
            return new ServerStatus(ServerState.Offline, "Il server non risponde");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                   && !token.IsCancellationRequested)
        {
            // The filter is false when the caller's token was cancelled, so that cancellation
            // propagates. An HttpClient timeout still lands here as Unknown.
            return new ServerStatus(ServerState.Unknown, "Stato non disponibile");
        }
    }

    /// <summary>
    /// Returns null for a missing property, a non-number, or a fractional or out-of-range value.
    /// The channels check therefore fires only for an explicit 0.
    /// </summary>
    private static int? Number(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element)
        && element.ValueKind == JsonValueKind.Number
        && element.TryGetInt32(out var value)
            ? value
            : null;
}
