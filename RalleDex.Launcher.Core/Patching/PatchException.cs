/*
 * Carries a message ready to show the user and can wrap the underlying exception as its
 * InnerException.
 */
namespace RalleDex.Launcher.Core.Patching;

/// <summary>
/// Errore di un aggiornamento con un messaggio già pronto per l'utente
/// piuttosto che il testo grezzo delle eccezioni sottostanti.
/// </summary>
public sealed class PatchException : Exception
{
    public PatchException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
