/*
 * Parses version strings made of a numeric base plus an optional suffix after the first dash, and
 * orders them. The base is compared first, with missing Build and Revision treated as zero, and
 * the suffix decides ties. Compare throws FormatException when either string fails TryParse.
 */
namespace RalleDex.Launcher.Core.Patching;

/// <summary>Le versioni del client (es: 2.4.0-italian.17) e il loro ordinamento.</summary>
public static class GameVersion
{
    // Base numerica + patch Italiana (parte dopo il '-'), stessa forma della
    // versione del gioco.
    public static bool TryParse(string? text, out (Version Base, string? Patch) version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text) || text.Length > 64)
        {
            return false;
        }

        // Only the first dash splits the string, so "2.4.0-italian-b" gives the patch "italian-b",
        // while "2.4.0-" is rejected because its patch is empty.
        var dash = text.IndexOf('-');
        var basePart = dash < 0 ? text : text[..dash];
        var patch = dash < 0 ? null : text[(dash + 1)..];
        // Version.TryParse needs at least a major and a minor part, so "2" alone fails.
        if (patch is { Length: 0 } || !Version.TryParse(basePart, out var b))
        {
            return false;
        }

        version = (b, patch);
        return true;
    }

    /// <summary>
    /// Confronto: prima la base numerica, poi la patch Italiana. Una versione
    /// senza patch è considerata superiore alla stessa versione con patch
    /// ("2.4.0" > "2.4.0-italian.1"); tra due patch vale l'ordine ordinale.
    /// </summary>
    public static int Compare(string a, string b)
    {
        if (!TryParse(a, out var va) || !TryParse(b, out var vb))
        {
            throw new FormatException($"Versione non valida: {a} / {b}");
        }

        // Without Normalize, Version.CompareTo would rank "2.4" below "2.4.0", because an absent
        // Build is stored as -1.
        var byBase = Normalize(va.Base).CompareTo(Normalize(vb.Base));
        return byBase != 0
            ? byBase
            : (va.Patch, vb.Patch) switch
            {
                (null, null) => 0,
                (null, _) => 1,
                (_, null) => -1,
                _ => string.CompareOrdinal(va.Patch, vb.Patch),
            };
    }

    // Build e Revision assenti valgono 0: "2.4.0.0" e "2.4" sono la stessa cosa.
    internal static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
