/*
 * Defines the login contract: error codes, the result record and the session record. The service
 * interface logs in with or without a two-factor code, restores and ends sessions, and hands
 * one-time codes to the publisher launcher. Current holds the signed-in session and SessionChanged
 * signals changes to it. Every outcome is an AuthResult whose Error is None on success, with an
 * optional message otherwise.
 */
namespace RalleDex.Launcher.Core.Auth;

public enum AuthError
{
    None,
    InvalidInput,       // campi vuoti o oltre il limite di lunghezza
    InvalidCredentials, // l'utente esiste ma la password non combacia
    Banned,
    RateLimited,        // troppi tentativi (brute-force, IP bloccato dal backend)
    Unavailable,        // server non raggiungibile o in errore
    Unexpected,
    /// <summary>Account con 2FA: serve il codice a sei cifre oppure un codice di recupero.
    /// Il messaggio può portare i tentativi rimasti prima del blocco, se ce n'è uno imminente.</summary>
    TotpRequired,
    /// <summary>Il codice non vale (o scaduto). Il messaggio riporta i tentativi rimasti
    /// prima del lucchetto temporaneo, se restano meno di tre.</summary>
    TotpInvalid
}

public sealed record AuthResult(AuthError Error, string? Message = null)
{
    /// <summary>
    /// Success depends only on Error, so a result with Error None still counts as success even when
    /// it carries a message.
    /// </summary>
    public bool Success => Error == AuthError.None;
    /// <summary>
    /// Shared success instance; records compare by value, so it equals any new
    /// AuthResult(AuthError.None).
    /// </summary>
    public static readonly AuthResult Ok = new(AuthError.None);
}

/// <summary>
/// ExpiresAt is nullable, and MustEnrollTwoFactor defaults to false, so sessions built without that
/// argument ask for no enrollment.
/// </summary>
public sealed record AuthSession(
    string Username,
    DateTimeOffset? ExpiresAt,
    bool IsMock,
    bool MustEnrollTwoFactor = false);

/// <summary>Stato del secondo fattore per l'utente connesso.</summary>
public sealed record TwoFactorStatus(bool Available, bool Enabled, bool Required);

/// <summary>Materiale mostrato una sola volta alla conferma del 2FA.</summary>
public sealed record TwoFactorSetup(string Secret, string Uri);

public interface IAuthenticationService
{
    /// <summary>Sessione corrente, oppure <c>null</c> se non si è connessi.</summary>
    AuthSession? Current { get; }

    event EventHandler? SessionChanged;

    string ProviderName { get; }

    /// <summary>
    /// Overload without a code; the second overload carries the code an account needs once a login
    /// answers TotpRequired.
    /// </summary>
    Task<AuthResult> LoginAsync(string username, string password, bool remember, CancellationToken token);

    /// <summary>
    /// Accesso con verifica in due passaggi: <paramref name="code"/> è un codice a sei cifre,
    /// oppure un codice di recupero (accettato anche con i trattini intercalati).
    /// </summary>
    Task<AuthResult> LoginAsync(string username, string password, string? code, bool remember,
                                CancellationToken token = default);

    Task LogoutAsync(CancellationToken token = default);

    /// <summary>Prova a ripristinare una sessione già salvata all'avvio.</summary>
    Task TryRestoreAsync(CancellationToken token = default);

    /// <summary>
    /// True quando il provider serializza l'identità verso il gioco attraverso l'autenticazione
    /// di GameForge: solo allora ha senso fare il ponte con Gameforge.
    /// </summary>
    bool SupportsGameAuthCode { get; }

    /// <summary>
    /// Consegna al launcher di GameForge un codice monouso preso dal login <strong>appena
    /// effettuato</strong>: si redime subito, entro pochi secondi, o scade. Non conservarlo.
    /// <c>null</c> se non si è connessi o il provider non vi è abilitato.
    /// </summary>
    Task<string?> GetGameAuthCodeAsync(CancellationToken token);
}
