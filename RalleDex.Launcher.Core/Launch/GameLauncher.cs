/*
 * Starts the game client from the game folder. Direct mode passes GameOptions.Arguments; Gameforge
 * mode asks the auth service for a one-time code and hands it to the client the way the publisher's
 * launcher does: arguments "gf <region>", the session environment variables, and JSON-RPC answers
 * on the named pipe the client connects to, served until the code is taken or the client exits.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using RalleDex.Launcher.Core.Auth;
using RalleDex.Launcher.Core.Configuration;
using RalleDex.Launcher.Core.Patching;
using Microsoft.Extensions.Logging;

namespace RalleDex.Launcher.Core.Launch;

/// <summary>
/// LaunchAsync runs its checks for the executable, the required files and, unless several clients
/// are allowed, the process guard before anything starts, so every refusal is a LaunchException
/// with no process created. In Gameforge mode it needs a session from a provider that supports game
/// codes, fetches the code, opens the pipe, starts the client through Start and leaves ServeAsync
/// running without awaiting it. Start records the last process for IsRunning and forwards its exit
/// code through Exited. ServeAsync passes received bytes to TakeRequest, which splits off whole
/// JSON objects, and Answer builds each reply, clearing the pending code once the client queries
/// it.
/// </summary>
public sealed class GameLauncher
{
    /// <summary>
    /// The client connects by this exact name, and NewPipe allows a single server instance under it
    /// at a time.
    /// </summary>
    public const string PipeName = "GameforgeClientJSONRPC";

    private readonly GameOptions options;
    private readonly IGameProcessGuard guard;
    private readonly IAuthenticationService auth;
    private readonly ILogger<GameLauncher> logger;
    /// <summary>
    /// Replaced by each Start, so IsRunning only reflects the client started last.
    /// </summary>
    private Process? process;

    public GameLauncher(GameOptions options, IGameProcessGuard guard, IAuthenticationService auth, ILogger<GameLauncher> logger)
    {
        this.options = options;
        this.guard = guard;
        this.auth = auth;
        this.logger = logger;
    }

    /// <summary>Exit code of the client started last.</summary>
    public event EventHandler<int>? Exited;

    public bool IsRunning => process is { HasExited: false };

    public string ExecutablePath(string gameDirectory) => Path.Combine(gameDirectory, SafePath.Normalize(options.Executable));

    public async Task LaunchAsync(string gameDirectory, CancellationToken token = default)
    {
        var exe = ExecutablePath(gameDirectory);
        if (!File.Exists(exe))
        {
            throw new LaunchException($"Client del gioco non trovato: {exe}. Installa o ripara il gioco");
        }
        // Required files are checked in list order and only the first absent one is named in the
        // message.
        if (options.RequiredFiles.FirstOrDefault(f => !File.Exists(Path.Combine(gameDirectory, SafePath.Normalize(f)))) is { } missing)
        {
            throw new LaunchException($"Manca il file del gioco {missing}: ripara il gioco dalle Impostazioni");
        }
        if (!options.AllowMultipleClients && guard.IsGameRunning(gameDirectory))
        {
            throw new LaunchException("Il gioco è già avviato da questa cartella");
        }

        var start = new ProcessStartInfo(exe) { WorkingDirectory = gameDirectory, UseShellExecute = false };
        if (options.Mode == GameLaunchMode.Direct)
        {
            options.Arguments.ForEach(start.ArgumentList.Add);
            Start(start);
            return;
        }

        // The session is captured here, so the pipe later reports the username signed in at launch
        // time.
        if (!auth.SupportsGameAuthCode || auth.Current is not { } session)
        {
            throw new LaunchException("Accedi dalla pagina Account prima di avviare il gioco");
        }
        string code;
        try
        {
            // The LaunchException for a null code is thrown inside the try but is not an
            // InvalidOperationException, so it passes through unchanged.
            code = await auth.GetGameAuthCodeAsync(token).ConfigureAwait(false)
                   ?? throw new LaunchException("Il servizio di accesso non ha rilasciato il codice di gioco");
        }
        catch (InvalidOperationException ex)
        {
            throw new LaunchException(ex.Message, ex);
        }

        start.ArgumentList.Add("gf");
        start.ArgumentList.Add(options.Region.ToString(CultureInfo.InvariantCulture));
        // A new identifier is generated for every launch.
        start.Environment["_TNT_SESSION_ID"] = Guid.NewGuid().ToString();
        // An absent app id becomes an empty variable rather than leaving it unset.
        start.Environment["_TNT_CLIENT_APPLICATION_ID"] = options.GameforgeAppId ?? "";
        // The pipe listens before the client starts, so its first connection finds it.
        var pipe = NewPipe();
        var started = Start(start);
        // The discarded task logs canceled, pipe and JSON errors itself.
        _ = ServeAsync(pipe, started, code, session.Username);
    }

    private Process Start(ProcessStartInfo start)
    {
        var started = new Process { StartInfo = start, EnableRaisingEvents = true };
        // The handler reads ExitCode from this started process, not from the field, which a later
        // launch may replace.
        started.Exited += (_, _) => Exited?.Invoke(this, started.ExitCode);
        started.Start();
        process = started;
        logger.LogInformation("Client avviato: {Exe} (pid {Pid})", start.FileName, started.Id);
        return started;
    }

    private static NamedPipeServerStream NewPipe()
        => new(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// Answers the client's JSON-RPC requests, one connection after another, until a connection
    /// that took the code closes or the client exits. The code is handed out once.
    /// </summary>
    private async Task ServeAsync(NamedPipeServerStream pipe, Process client, string code, string username)
    {
        // Not disposed: the client's Exited handler may cancel it after serving has ended.
        var exited = new CancellationTokenSource();
        client.Exited += (_, _) => exited.Cancel();
        // Checked after subscribing, so a client that exited before the handler was attached still
        // cancels serving.
        if (client.HasExited) exited.Cancel();
        // Holds the code until queryAuthorizationCode clears it through Answer's ref parameter.
        string? pending = code;
        try
        {
            while (true)
            {
                // Each pipe instance is disposed when its connection's reads end, including the
                // one created by NewPipe below.
                await using (pipe)
                {
                    await pipe.WaitForConnectionAsync(exited.Token).ConfigureAwait(false);
                    var buffer = new byte[4096];
                    var received = new List<byte>();
                    int read;
                    // ReadAsync returns 0 once the client closes its end, which ends this
                    // connection.
                    while ((read = await pipe.ReadAsync(buffer, exited.Token).ConfigureAwait(false)) > 0)
                    {
                        received.AddRange(buffer.AsSpan(0, read));
                        // One read may carry several requests or only part of one, so complete
                        // objects are drained and any tail stays in received for the next read.
                        while (TakeRequest(received) is { } request)
                        {
                            using (request)
                            {
                                var answer = Answer(request.RootElement, ref pending, username);
                                await pipe.WriteAsync(answer, exited.Token).ConfigureAwait(false);
                            }
                        }
                    }
                }
                // If the code was not yet taken, a new pipe waits for the client to reconnect.
                if (pending is null) return;
                pipe = NewPipe();
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or JsonException)
        {
            // Every pipe instance is already disposed by its await using.
            logger.LogInformation("Canale del client chiuso: {Error}", ex.Message);
        }
    }

    /// <summary>Removes and returns the first whole JSON object of the bytes received, if any.</summary>
    private static JsonDocument? TakeRequest(List<byte> received)
    {
        var bytes = received.ToArray();
        // With isFinalBlock false, an incomplete object makes Read or TrySkip return false instead
        // of throwing, while malformed bytes throw JsonException. For example, with received
        // holding {"id":1}{"id" the first call takes 8 bytes and the second returns null, leaving
        // {"id" in place.
        var reader = new Utf8JsonReader(bytes, isFinalBlock: false, default);
        if (!reader.Read() || !reader.TrySkip())
        {
            return null;
        }
        // After the skip, BytesConsumed covers the whole object, including any whitespace before
        // it.
        var length = (int)reader.BytesConsumed;
        received.RemoveRange(0, length);
        // The document is parsed from the copied array, so removing the bytes from the list does
        // not affect it.
        return JsonDocument.Parse(bytes.AsMemory(0, length));
    }

    private static byte[] Answer(JsonElement request, ref string? code, string username)
    {
        // A request without a method falls to the default branch and gets a null result.
        var method = request.TryGetProperty("method", out var m) ? m.GetString() : null;
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WritePropertyName("id");
            // The id is echoed in whatever JSON type the client sent, and becomes null when
            // absent.
            if (request.TryGetProperty("id", out var id)) id.WriteTo(json); else json.WriteNullValue();
            json.WriteString("jsonrpc", "2.0");
            json.WritePropertyName("result");
            switch (method)
            {
                case "ClientLibrary.isClientRunning":
                    json.WriteBooleanValue(true);
                    break;
                case "ClientLibrary.initSession":
                    json.WriteStringValue(request.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object
                        && p.TryGetProperty("sessionId", out var s) ? s.GetString() : null);
                    break;
                case "ClientLibrary.queryAuthorizationCode":
                    // Only the first query receives the code; any later query gets null.
                    json.WriteStringValue(code);
                    code = null;
                    break;
                case "ClientLibrary.queryGameAccountName":
                    json.WriteStringValue(username);
                    break;
                default:
                    json.WriteNullValue();
                    break;
            }
            json.WriteEndObject();
        }
        // Replies are written as bare JSON objects with no delimiter between them.
        return stream.ToArray();
    }
}
