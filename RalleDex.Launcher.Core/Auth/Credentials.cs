/*
 * Checks login fields locally before any request: it returns an InvalidInput result for bad
 * fields, or null when they may be sent.
 */
namespace RalleDex.Launcher.Core.Auth;

internal static class Credentials
{
    /// <summary>
    /// Controllo dei campi: vuoti e oversize non tornano nemmeno al backend. La password è
    /// volutamente senza trim o vincoli di classi di caratteri: va mandata
    /// così com'è, e il backend la gestisce per conto suo.
    /// </summary>
    public static AuthResult? Validate(string? username, string? password)
    {
        const int usernameMax = 64, passwordMax = 128;
        // The username fails when blank or whitespace-only, the password only when empty; a
        // 65-character username or a 129-character password also fails.
        if (string.IsNullOrWhiteSpace(username) || username!.Length > usernameMax
            || string.IsNullOrEmpty(password) || password!.Length > passwordMax)
        {
            return new AuthResult(AuthError.InvalidInput, "Inserisci nome utente e password");
        }
        return null;
    }
}
