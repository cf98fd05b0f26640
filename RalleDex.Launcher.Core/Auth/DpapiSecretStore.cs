/*
 * Keeps named string secrets as files in one directory, encrypted with DPAPI for the current
 * Windows user. Read and Write act only on Windows: elsewhere Read returns null and Write stores
 * nothing, while Delete runs on any platform. A file that fails to decrypt is deleted during Read,
 * so callers simply see the secret as absent.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalleDex.Launcher.Core.Auth;

/// <summary>
/// Salva i segreti cifrati con DPAPI (ambito utente): i file sono leggibili solo da chi li ha scritti.
/// L'entropia costante evita che altre applicazioni dello stesso utente li sblocchino a caso.
/// </summary>
public sealed class DpapiSecretStore : ISecretStore
{
    /// <summary>
    /// The same entropy goes to both Protect and Unprotect, so changing it makes every saved file
    /// undecryptable, and Read would then delete each one.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalleDexLauncher");
    private readonly string _directory;

    public DpapiSecretStore(string directory) => _directory = directory;

    public string? Read(string name)
    {
        var path = PathFor(name);
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
        {
            return null;
        }
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            File.Delete(path); // file danneggiato o di un altro utente: meglio ripartire da zero
            return null;
        }
    }

    public void Write(string name, string value)
    {
        if (!OperatingSystem.IsWindows())
        {
            return; // nessun keyring disponibile: niente persistenza, la sessione resta solo in memoria
        }
        Directory.CreateDirectory(_directory);
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(PathFor(name), cipher);
    }

    public void Delete(string name)
    {
        var path = PathFor(name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// The name becomes the file stem unchanged, so the name "session" maps to session.bin inside
    /// the directory.
    /// </summary>
    private string PathFor(string name) => Path.Combine(_directory, name + ".bin");
}
