/*
 * Provides shared session bookkeeping for login providers, plus a development provider that works
 * without the network. Subclasses implement login, logout and restore, and call SetSession to
 * change Current, which always raises SessionChanged. FromStatus maps HTTP status codes to
 * user-facing results. The mock provider checks input, waits briefly, matches fixed usernames and
 * keeps a marker in the secret store, so TryRestoreAsync can reopen the session later.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace RalleDex.Launcher.Core.Auth;

public abstract class AuthenticationServiceBase : IAuthenticationService
{
    public AuthSession? Current { get; private set; }
    public event EventHandler? SessionChanged;

    public abstract string ProviderName { get; }
    public abstract bool SupportsGameAuthCode { get; }

    /// <summary>
    /// Providers that take a second code override this. By default the code is ignored and the call
    /// goes to the three-argument login.
    /// </summary>
    public virtual Task<AuthResult> LoginAsync(string username, string password, string? code, bool remember, CancellationToken token)
        => LoginAsync(username, password, remember, token);

    public abstract Task<AuthResult> LoginAsync(string username, string password, bool remember, CancellationToken token);
    public abstract Task LogoutAsync(CancellationToken token);
    public abstract Task TryRestoreAsync(CancellationToken token);

    public abstract Task<string?> GetGameAuthCodeAsync(CancellationToken token);

    /// <summary>
    /// Current is set before the event fires, so handlers read the new session, including null
    /// after logout.
    /// </summary>
    protected void SetSession(AuthSession? session)
    {
        Current = session;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each listed status code maps to a fixed result. Any other code below 500, such as 404,
    /// becomes Unexpected with the code in the message.
    /// </summary>
    protected static AuthResult FromStatus(HttpStatusCode status) => (int)status switch
    {
        401 => new(AuthError.InvalidCredentials, "Nome utente o password errati"),
        403 => new(AuthError.Banned, "Account sospeso"),
        429 => new(AuthError.RateLimited, "Troppi tentativi: riprova tra un minuto"),
        400 => new(AuthError.InvalidInput, "Dati di accesso non validi"),
        >= 500 => new(AuthError.Unavailable, "Servizio di accesso non disponibile"),
        _ => new(AuthError.Unexpected, $"Risposta inattesa dal server ({(int)status})")
    };

    protected static AuthResult Unavailable => new(AuthError.Unavailable, "Servizio di accesso non raggiungibile");
}

/// <summary>
/// Provider di sviluppo: credenziali fissate per provare l'interfaccia e gli
/// stati di errore senza dipendere dal backend reale.
/// demo/demo apre la sessione, banned/banned simula la sospensione,
/// offline/* simula il servizio non raggiungibile. Non transita dalla rete.
/// </summary>
public sealed class MockAuthenticationProvider(ISecretStore secrets) : AuthenticationServiceBase
{
    private const string SecretName = "mock-session";

    public override string ProviderName => "Mock";
    public override bool SupportsGameAuthCode => false;

    public override async Task<AuthResult> LoginAsync(string username, string password, bool remember, CancellationToken token)
    {
        // A non-null result from Credentials.Validate is returned unchanged, before the delay.
        var invalidInput = Credentials.Validate(username, password);
        if (invalidInput is not null)
        {
            return invalidInput;
        }

        await Task.Delay(300, token).ConfigureAwait(false);

        // Usernames are trimmed and lowercased but passwords must match exactly, so " Demo " with
        // demo succeeds. The username offline fails whatever the password, and every other pair is
        // treated as a 401.
        var result = username.Trim().ToLowerInvariant() switch
        {
            "demo" when password == "demo" => AuthResult.Ok,
            "banned" when password == "banned" => FromStatus(HttpStatusCode.Forbidden),
            "offline" => Unavailable,
            _ => FromStatus(HttpStatusCode.Unauthorized)
        };

        // A failed login leaves any existing session as it was, since only success replaces it.
        // The marker is written only when remember is set.
        if (result.Success)
        {
            SetSession(new AuthSession("demo", DateTimeOffset.UtcNow.AddHours(1), true, false));
            if (remember)
            {
                secrets.Write(SecretName, "demo");
            }
        }

        return result;
    }

    public override Task LogoutAsync(CancellationToken token)
    {
        secrets.Delete(SecretName);
        SetSession(null);
        return Task.CompletedTask;
    }

    public override Task TryRestoreAsync(CancellationToken token)
    {
        // Only the exact marker written by a remembered login restores a session, stamped one hour
        // from now.
        if (secrets.Read(SecretName) == "demo")
        {
            SetSession(new AuthSession("demo", DateTimeOffset.UtcNow.AddHours(1), true, false));
        }
        return Task.CompletedTask;
    }

    // Il provider Mock non rilascia codici per il gioco.
    public override Task<string?> GetGameAuthCodeAsync(CancellationToken token) => Task.FromResult<string?>(null);
}
