/*
 * Signs a player in against the Master server's auth-code endpoint. It keeps the returned session
 * token in memory or, when the server sends none, the password. It reuses that secret to fetch
 * one-time game codes and to call the two-factor endpoints. Login goes through RequestAsync and
 * stores the secret with Protect; GetGameAuthCodeAsync and TotpAsync read it back with Unprotect.
 * The _session and _password buffers are shared state: Forget zeroes and drops both, and paths
 * that replace them or meet an expired session call it first. Trusted-PC tokens live in the secret
 * store, one entry per account, and are sent with each login.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace RalleDex.Launcher.Core.Auth;

/// <summary>
/// Accesso tramite il server Master: ottiene il codice di avvio del gioco e gestisce i due fattori.
/// In memoria resta la sessione o, se il server non la dà, la password, protette dal sistema del PC.
/// </summary>
public sealed class MasterAuthenticationProvider : AuthenticationServiceBase, ITwoFactorService
{
    private readonly HttpClient http;
    /// <summary>
    /// In this class the store holds only trusted-device entries, read, written and deleted through
    /// the helpers near DeviceSecretName.
    /// </summary>
    private readonly ISecretStore secrets;
    /// <summary>
    /// Read only to decide whether a stored trusted-device entry has expired.
    /// </summary>
    private readonly TimeProvider time;
    private readonly ILogger<MasterAuthenticationProvider> logger;

    /// <summary>
    /// Thrown when a game code is refused because the account must first enroll two-factor.
    /// </summary>
    private const string EnrollFirst =
        "Per gli account da GM i due fattori sono obbligatori: attivali nella pagina Account";

    public MasterAuthenticationProvider(HttpClient http, ISecretStore secrets, TimeProvider time,
        ILogger<MasterAuthenticationProvider> logger)
    {
        this.http = http;
        this.secrets = secrets;
        this.time = time;
        this.logger = logger;
    }

    /// <summary>
    /// After a login at most one of these is set. Each holds Protect output and is zeroed by
    /// Forget.
    /// </summary>
    private byte[]? _password;
    private byte[]? _session;

    public override string ProviderName => "Master";
    public override bool SupportsGameAuthCode => true;

    /// <summary>
    /// Forwards with no code, so the first attempt relies on a trusted-device token if one is
    /// stored.
    /// </summary>
    public override Task<AuthResult> LoginAsync(string username, string password, bool remember,
        CancellationToken token)
        => LoginAsync(username, password, null, remember, token);

    public override async Task<AuthResult> LoginAsync(string username, string password, string? code,
        bool remember, CancellationToken token)
    {
        var invalid = Credentials.Validate(username, password);
        if (invalid is not null)
            return invalid;
        try
        {
            var who = username.Trim();
            // A blank code becomes null, so the request carries no TOTP rather than an empty one.
            var cleanCode = string.IsNullOrWhiteSpace(code) ? null : code.Trim();
            // Reading the entry may delete it as a side effect when it is malformed or expired. In
            // that case no device token is sent.
            var device = TrustedDevice(who)?.Device;
            var (status, result, refusal) = await RequestAsync(
                new(who, password, cleanCode, null, device), token).ConfigureAwait(false);
            var reason = refusal?.Reason;
            // A totp_required refusal while a device token was sent means the server no longer
            // accepts that token. The local entry is dropped so the next login asks for the code.
            // Without a device token the same reason falls through to the switch below.
            if (reason == "totp_required" && device is not null)
            {
                // Il fidato è stato revocato: il server lo dice e si chiede il codice.
                ForgetDevice(who);
                return new(AuthError.TotpRequired,
                    "Questo PC non è più fidato: scrivi il codice dei due fattori (app del telefono)");
            }
            // The refusal carries a session token only for enrollment. That token is kept so the
            // TOTP endpoints can be called, but no game code can be fetched yet.
            if (reason == "totp_enroll_required" &&
                refusal?.SessionToken is { Length: > 0 } enrollSession)
            {
                // Account GM senza due fattori: la sessione serve ad attivarli.
                Forget();
                _session = Protect(enrollSession);
                SetSession(new(username.Trim(), null, false, MustEnrollTwoFactor: true));
                return AuthResult.Ok;
            }
            if (result is null)
                return reason switch
                {
                    "totp_required" => new(AuthError.TotpRequired,
                        "L'account ha i due fattori: scrivi il codice dell'app del telefono (o un codice di recupero)"),
                    "totp_invalid" => new(AuthError.TotpInvalid,
                        "Codice dei due fattori sbagliato o già usato"),
                    _ => FromStatus(status),
                };
            // Old buffers are zeroed before the new secret is stored, so a second login leaves no
            // stale session or password behind.
            Forget();
            // A device is remembered only when the token and its expiry are both present.
            // RememberDevice overwrites any earlier entry for the account.
            if (result.DeviceToken is { Length: > 0 } newDevice && result.DeviceExpiresAt is { } until)
                RememberDevice(who, newDevice, until);
            // The session is preferred. With only a password kept, TotpAsync refuses every
            // two-factor call because _session is null.
            if (result.SessionToken is { Length: > 0 } sessionToken)
                _session = Protect(sessionToken);
            else
                _password = Protect(password);
            SetSession(new(result.Username, null, false, MustEnrollTwoFactor: false));
            return AuthResult.Ok;
        }
        catch (Exception ex) when (ex is (HttpRequestException or TaskCanceledException
            or JsonException) && !token.IsCancellationRequested)
        {
            logger.LogWarning("Master non raggiungibile: {Error}", ex.Message);
            return Unavailable;
        }
    }

    public override Task LogoutAsync(CancellationToken token)
    {
        Forget();
        SetSession(null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Secrets live only in the fields, so nothing is read back here.
    /// </summary>
    public override Task TryRestoreAsync(CancellationToken token) => Task.CompletedTask;

    public override async Task<string?> GetGameAuthCodeAsync(CancellationToken token)
    {
        if (Current is null || (_password is null && _session is null))
            throw new InvalidOperationException("Non hai effettuato l'accesso");
        // With a session the username and password go as empty strings and only the token
        // identifies the player. Otherwise the decrypted password is resent on every call.
        var request = _session is not null
            ? new AuthCodeRequest("", "", null, Unprotect(_session), null)
            : new(Current.Username, Unprotect(_password!), null, null, null);
        var (status, result, refusal) = await RequestAsync(request, token).ConfigureAwait(false);
        if (refusal?.Reason == "totp_enroll_required")
            throw new InvalidOperationException(EnrollFirst);
        // Only the session path treats 401 as expiry and signs out. A 401 on the password path
        // falls through to the FromStatus message below.
        if (result is null && _session is not null && status is HttpStatusCode.Unauthorized)
        {
            // La sessione è scaduta: si torna all'accesso
            Forget();
            SetSession(null);
            throw new InvalidOperationException("Sessione scaduta: accedi di nuovo");
        }
        return result?.Code ?? throw new InvalidOperationException(FromStatus(status).Message);
    }

    public async Task<TwoFactorStatus> GetTwoFactorAsync(CancellationToken token)
        => await TotpAsync<TwoFactorStatus>("api/launcher/totp", null, token).ConfigureAwait(false);

    public async Task<TwoFactorSetup> StartTwoFactorAsync(CancellationToken token)
        => await TotpAsync<TwoFactorSetup>("api/launcher/totp/start", null, token).ConfigureAwait(false);

    public async Task<IReadOnlyList<string>> ConfirmTwoFactorAsync(string code, CancellationToken token)
    {
        // Confirmation can return a device token. Storing it at once means the next login on this
        // PC needs no code.
        var result = await TotpAsync<RecoveryCodes>("api/launcher/totp/confirm", code, token)
            .ConfigureAwait(false);
        // Il dispositivo fidato che il server ha appena emesso diventa quello di questo PC, subito.
        if (Current is { } current && result.DeviceToken is { Length: > 0 } device &&
            result.DeviceExpiresAt is { } until)
            RememberDevice(current.Username, device, until);
        // Attivati i due fattori, l'account che doveva farlo non ne ha più l'obbligo.
        if (Current is { MustEnrollTwoFactor: true } enrolled)
            SetSession(enrolled with { MustEnrollTwoFactor = false });
        return result.Codes;
    }

    /// <summary>Fino a quando questo PC è fidato per l'utente; altrimenti null.</summary>
    public DateTimeOffset? TrustedUntil(string username) => TrustedDevice(username.Trim())?.Until;

    /// <summary>
    /// Il server smette di considerare fidato ogni PC dell'account, anche questo.
    /// </summary>
    public async Task ForgetTrustedDevicesAsync(CancellationToken token)
    {
        // The local entry is deleted only after the server call succeeds, because a failure throws
        // before that line.
        await TotpAsync<TwoFactorStatus>("api/launcher/totp/forget-devices", null, token)
            .ConfigureAwait(false);
        if (Current is { } current)
            ForgetDevice(current.Username);
    }

    // Il dispositivo fidato sta nell'archivio dei segreti, con un nome per account.
    private static string DeviceSecretName(string username)
        => "trusted-" + Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(username.ToUpperInvariant())))[..16];

    /// <summary>
    /// The entry is "token\nexpiry" with the expiry in round-trip "O" format. Anything other than
    /// exactly two parts, an unparsable date or an expiry at or before now deletes the entry and
    /// yields null. For example, a token containing a newline splits into three parts and is
    /// discarded.
    /// </summary>
    private (string Device, DateTimeOffset Until)? TrustedDevice(string username)
    {
        if (string.IsNullOrWhiteSpace(username) || secrets.Read(DeviceSecretName(username)) is not { } raw)
            return null;
        var parts = raw.Split('\n');
        if (parts.Length != 2 || !DateTimeOffset.TryParse(parts[1],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var until) ||
            until <= time.GetUtcNow())
        {
            ForgetDevice(username);
            return null;
        }
        return (parts[0], until);
    }

    /// <summary>
    /// Round-trip format keeps the offset, so TrustedDevice parses back the same instant.
    /// </summary>
    private void RememberDevice(string username, string device, DateTimeOffset expires)
        => secrets.Write(DeviceSecretName(username),
            device + "\n" + expires.ToString("O", System.Globalization.CultureInfo.InvariantCulture));

    private void ForgetDevice(string username) => secrets.Delete(DeviceSecretName(username));

    /// <summary>
    /// Chiede al server nuovi codici di recupero.
    /// </summary>
    public async Task<IReadOnlyList<string>> NewRecoveryCodesAsync(string code, CancellationToken token)
        => (await TotpAsync<RecoveryCodes>("api/launcher/totp/recovery", code, token)
            .ConfigureAwait(false)).Codes;

    public async Task DisableTwoFactorAsync(string code, CancellationToken token)
        => await TotpAsync<TwoFactorStatus>("api/launcher/totp/disable", code, token)
            .ConfigureAwait(false);

    /// <summary>
    /// Every two-factor endpoint needs the session token; a password-only login cannot use them. A
    /// success body that deserialises to null is treated as an invalid response.
    /// </summary>
    private async Task<T> TotpAsync<T>(string path, string? code, CancellationToken token)
    {
        if (Current is null || _session is null)
            throw new InvalidOperationException("Accedi di nuovo per gestire i due fattori");
        using var response = await http.PostAsJsonAsync(
            path, new TotpRequest(Unprotect(_session), code?.Trim()), token).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<T>(token).ConfigureAwait(false)
                   ?? throw new InvalidOperationException("Risposta del server non valida");
        // A 401 here means the session expired. Both secrets are cleared and the user is signed
        // out before throwing.
        if (response.StatusCode is HttpStatusCode.Unauthorized)
        {
            Forget();
            SetSession(null);
            throw new InvalidOperationException("Sessione scaduta: accedi di nuovo");
        }
        // The body is parsed only when it is declared as JSON, so an HTML or empty error page
        // yields no reason instead of a JsonException. An unknown or missing reason falls back to
        // the status message.
        var reason = response.Content.Headers.ContentType?.MediaType == "application/json"
            ? (await response.Content.ReadFromJsonAsync<Refusal>(token).ConfigureAwait(false))?.Reason
            : null;
        throw new InvalidOperationException(TwoFactorMessage(reason)
            ?? FromStatus(response.StatusCode).Message);
    }

    /// <summary>Il rifiuto del server tradotto per il riquadro dei due fattori (null se non lo conosce).</summary>
    public static string? TwoFactorMessage(string? reason) => reason switch
    {
        "totp_invalid" => "Codice sbagliato o già usato",
        "totp_off" => "I due fattori sono spenti sul server",
        "totp_active" => "I due fattori sono già attivi",
        "totp_inactive" => "I due fattori non sono attivi",
        "totp_no_pending" => "Il segreto è scaduto (10 minuti): attivali di nuovo",
        "totp_mandatory" => "Per gli account da GM i due fattori sono obbligatori",
        _ => null,
    };

    private void Forget()
    {
        // The arrays are cleared in place before the references are dropped, so the bytes do not
        // linger until garbage collection.
        foreach (var secret in new[] { _password, _session })
            if (secret is not null)
                CryptographicOperations.ZeroMemory(secret);
        _password = null;
        _session = null;
    }

    /// <summary>
    /// On success the refusal is null; on failure the result is null. The status code is returned
    /// either way so callers can map it with FromStatus.
    /// </summary>
    private async Task<(HttpStatusCode Status, AuthCodeResponse? Result, Refusal? Refusal)> RequestAsync(
        AuthCodeRequest request, CancellationToken token)
    {
        using var response = await http.PostAsJsonAsync("api/launcher/auth-code", request, token)
            .ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return (response.StatusCode,
                await response.Content.ReadFromJsonAsync<AuthCodeResponse>(token).ConfigureAwait(false),
                null);
        // The same JSON content-type check as in TotpAsync applies here.
        var refusal = response.Content.Headers.ContentType?.MediaType == "application/json"
            ? await response.Content.ReadFromJsonAsync<Refusal>(token).ConfigureAwait(false)
            : null;
        return (response.StatusCode, null, refusal);
    }

    /// <summary>
    /// Serialised as the JSON body of the auth-code endpoint. Null members are serialised as null.
    /// </summary>
    private sealed record AuthCodeRequest(
        string Username, string Password, string? Totp = null, string? SessionToken = null,
        string? DeviceToken = null);

    /// <summary>
    /// Only Code is returned to callers; ExpiresAt is not read in this class.
    /// </summary>
    private sealed record AuthCodeResponse(
        string Code, string Username, DateTimeOffset ExpiresAt, string? SessionToken = null,
        string? DeviceToken = null, DateTimeOffset? DeviceExpiresAt = null);

    /// <summary>
    /// SessionToken is read only for the totp_enroll_required refusal.
    /// </summary>
    private sealed record Refusal(string Reason, string? SessionToken = null);

    private sealed record TotpRequest(string SessionToken, string? Code = null);

    private sealed record RecoveryCodes(IReadOnlyList<string> Codes, string? DeviceToken = null,
        DateTimeOffset? DeviceExpiresAt = null);

    // Su Windows DPAPI lega i dati al profilo dell'utente; altrove restano in chiaro.
    private static byte[] Protect(string text) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser)
        : Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Must mirror Protect: on Windows, ProtectedData.Unprotect throws a CryptographicException for
    /// data protected under another user profile.
    /// </summary>
    private static string Unprotect(byte[] data) => OperatingSystem.IsWindows()
        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser))
        : Encoding.UTF8.GetString(data);
}
