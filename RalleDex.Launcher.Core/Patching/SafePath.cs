/*
 * Checks that a path from a manifest or the options stays inside the game folder, and returns it
 * relative with '/' as its only separator. Anything rooted, with a drive, a '..' segment or a
 * character invalid in a Windows file name is refused with UnsafePathException.
 */
namespace RalleDex.Launcher.Core.Patching;

public static class SafePath
{
    // Caratteri vietati nei nomi di file di Windows, i due punti compresi (C:x).
    private static readonly char[] Invalid = [.. "<>:\"|?*", .. Enumerable.Range(0, 32).Select(c => (char)c)];

    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path[0] is '/' or '\\')
        {
            throw new UnsafePathException(path);
        }

        var segments = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(s => s == ".." || s.IndexOfAny(Invalid) >= 0))
        {
            throw new UnsafePathException(path);
        }

        return string.Join('/', segments);
    }
}

public sealed class UnsafePathException(string path)
    : Exception($"Percorso non ammesso: \"{path}\" (deve restare dentro la cartella del gioco)");
