/*
 * Signs a player in against a session server over HTTP and keeps the returned access token in
 * memory and, when asked, in a secret store under one fixed name. Login posts credentials, checks
 * the reply, stores the token and publishes a session through SetSession. Restore reads the stored
 * token and asks the server to confirm it before doing the same. Logout and the game-code request
 * send the token as a Bearer header, and a 401 on the game-code request clears the in-memory
 * token, the stored secret and the session together.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace RalleDex.Launcher.Core.Auth;

/// <summary>
/// Autenticazione delegata a un server di sessioni, che rilascia il token di
/// accesso e il codice di gioco.
/// </summary>
public sealed class RemoteAuthenticationProvider : AuthenticationServiceBase
{
    /// <summary>
    /// Single key shared by login, logout, restore and the game-code request, so each one reads or
    /// removes the same remembered token.
    /// </summary>
    private const string SecretName = "remote-token";

    private readonly HttpClient _http;
    private readonly ISecretStore _secrets;
    private readonly ILogger<RemoteAuthenticationProvider> _logger;

    /// <summary>
    /// Token for the current session; null while signed out, and set only after the server's reply
    /// has been checked.
    /// </summary>
    private string? _token;

    public RemoteAuthenticationProvider(HttpClient http, ISecretStore secrets,
        ILogger<RemoteAuthenticationProvider> logger)
    {
        _http = http;
        _secrets = secrets;
        _logger = logger;
    }

    public override string ProviderName => "Remote";

    public override bool SupportsGameAuthCode => true;

    public override async Task<AuthResult> LoginAsync(string username, string password,
        bool remember, CancellationToken token)
    {
        var invalid = Credentials.Validate(username, password);
        // Rejected input returns early, so no request reaches the server.
        if (invalid is not null) return invalid;

        try
        {
            // The username is trimmed but the password is sent exactly as typed.
            using var response = await _http.PostAsJsonAsync("api/auth/login",
                new LoginRequest(username.Trim(), password), token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return FromStatus(response.StatusCode);

            var session = await response.Content.ReadFromJsonAsync<TokenResponse>(token).ConfigureAwait(false);
            // A success status whose body lacks the token or username still counts as a failed
            // login, and leaves the stored state untouched.
            if (session is null || string.IsNullOrEmpty(session.AccessToken) ||
                string.IsNullOrEmpty(session.Username))
                return new AuthResult(AuthError.Unexpected, "Risposta del server non valida");

            _token = session.AccessToken;
            // Not remembering also deletes a token stored by an earlier login, so each login's
            // choice replaces the previous one.
            if (remember)
                _secrets.Write(SecretName, session.AccessToken);
            else
                _secrets.Delete(SecretName);

            SetSession(new AuthSession(session.Username, session.ExpiresAt, IsMock: false));
            return AuthResult.Ok;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                   && !token.IsCancellationRequested)
        {
            // The filter lets a cancellation requested by the caller propagate, while timeouts,
            // network errors and malformed JSON become an Unavailable result.
            _logger.LogWarning("Login non riuscito: {Error}", ex.Message);
            return Unavailable;
        }
    }

    public override async Task LogoutAsync(CancellationToken token)
    {
        // Local state is cleared before the server call, so signing out completes even when the
        // server cannot be reached; with no token there is nothing to revoke.
        var saved = _token;
        _token = null;
        _secrets.Delete(SecretName);
        SetSession(null);

        if (saved is null) return;
        try
        {
            using var request = Authorized(HttpMethod.Post, "api/auth/logout", saved);
            using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogInformation("Logout locale completato, il server non ha risposto: {Error}", ex.Message);
        }
    }

    public override async Task TryRestoreAsync(CancellationToken token)
    {
        var saved = _secrets.Read(SecretName);
        if (saved is null) return;

        try
        {
            using var request = Authorized(HttpMethod.Get, "api/auth/session", saved);
            using var response = await _http.SendAsync(request, token).ConfigureAwait(false);

            // Only a 401 forgets the remembered token; other error statuses throw below and are
            // logged, so the token is kept for a later attempt.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _secrets.Delete(SecretName);
                return;
            }

            // Server non raggiungibile: resta un ricordo valido da riprovare più tardi.
            response.EnsureSuccessStatusCode();

            var session = await response.Content.ReadFromJsonAsync<SessionResponse>(token).ConfigureAwait(false);
            if (session is null) return;

            _token = saved;
            SetSession(new AuthSession(session.Username, session.ExpiresAt, IsMock: false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                   && !token.IsCancellationRequested)
        {
            _logger.LogInformation("Sessione ricordata non verificabile ora: {Error}", ex.Message);
        }
    }

    public override async Task<string?> GetGameAuthCodeAsync(CancellationToken token)
    {
        // Works only after a successful login or restore has set the token.
        var accessToken = _token ?? throw new InvalidOperationException("Non hai effettuato l'accesso");

        using var request = Authorized(HttpMethod.Post, "api/auth/game-code", accessToken);
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _token = null;
            _secrets.Delete(SecretName);
            SetSession(null);
            throw new InvalidOperationException("Sessione scaduta: accedi di nuovo");
        }

        response.EnsureSuccessStatusCode();
        var code = await response.Content.ReadFromJsonAsync<CodeResponse>(token).ConfigureAwait(false);
        return code?.Code ?? throw new InvalidOperationException("Risposta del server non valida");
    }

    /// <summary>
    /// Paths are relative, so the HttpClient needs a BaseAddress for these requests to resolve.
    /// </summary>
    private static HttpRequestMessage Authorized(HttpMethod method, string path, string accessToken) => new(method, path)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) },
    };

    private sealed record LoginRequest(string Username, string Password);

    /// <summary>
    /// These records are filled by ReadFromJsonAsync, whose web defaults match JSON property names
    /// case-insensitively.
    /// </summary>
    private sealed record TokenResponse(string AccessToken, string Username, DateTimeOffset ExpiresAt);

    private sealed record SessionResponse(string Username, DateTimeOffset ExpiresAt);

    private sealed record CodeResponse(string Code, DateTimeOffset ExpiresAt);
}
