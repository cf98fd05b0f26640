/*
 * Turns UTF-8 manifest bytes into a PatchManifest and stops at the first problem with a
 * ManifestException. The checks run in this order: byte size, JSON, schema version, version string
 * and file count, then each entry's fields, SafePath normalization, size, hash format and
 * uniqueness. JSON and path errors are rewrapped as ManifestException, so callers catch a single
 * exception type.
 */
using System.Text.Json;

namespace RalleDex.Launcher.Core.Patching;

/// <summary>
/// Parser del manifest firmato. Ogni campo è validato: un manifest malformato
/// viene rifiutato, mai "interpretato meglio".
/// </summary>
public static partial class ManifestParser
{
    public const int SupportedSchemaVersion = 1;
    public const int MaxManifestBytes = 16 * 1024 * 1024;
    public const int MaxFiles = 200_000;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,   // tollerare "Files"/"files"
    };

    public static PatchManifest Parse(ReadOnlySpan<byte> utf8, long maxFileBytes)
    {
        // The limit is checked on the raw bytes, so an oversized input is never deserialized.
        if (utf8.Length > MaxManifestBytes)
        {
            throw new ManifestException("Manifest troppo grande");
        }

        RawManifest raw;
        try
        {
            raw = JsonSerializer.Deserialize<RawManifest>(utf8, Json)
                  ?? throw new ManifestException("Manifest vuoto");
        }
        catch (JsonException ex)
        {
            throw new ManifestException("Manifest non è JSON valido: " + ex.Message, ex);
        }

        // A missing field deserializes as null, and null != 1 is true, so absence also fails here;
        // this check is what makes SchemaVersion.Value safe at the return.
        if (raw.SchemaVersion != SupportedSchemaVersion)
        {
            throw new ManifestException(
                $"Versione dello schema non supportata: {raw.SchemaVersion?.ToString() ?? "assente"}");
        }

        if (!GameVersion.TryParse(raw.Version, out _))
        {
            throw new ManifestException($"Versione non valida: \"{raw.Version}\"");
        }

        if (raw.Files is null || raw.Files.Count > MaxFiles)
        {
            throw new ManifestException("Elenco dei file assente o troppo lungo");
        }

        // Uniqueness is tested on normalized paths with case ignored, so two entries that differ
        // only in letter case count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<ManifestFile>(raw.Files.Count);

        foreach (var entry in raw.Files)
        {
            if (entry?.Path is null || entry.Size is null || entry.Sha256 is null)
            {
                throw new ManifestException("Voce del manifest incompleta (servono path, size, sha256)");
            }

            string normalized;
            try
            {
                normalized = SafePath.Normalize(entry.Path);
            }
            catch (UnsafePathException ex)
            {
                throw new ManifestException(ex.Message, ex);
            }

            // With maxFileBytes 1000, sizes 0 and 1000 pass, while -1 and 1001 are rejected.
            if (entry.Size is < 0 || entry.Size > maxFileBytes)
            {
                throw new ManifestException($"Dimensione non ammessa per {normalized}: {entry.Size}");
            }

            if (!Sha256Hex().IsMatch(entry.Sha256))
            {
                throw new ManifestException($"SHA-256 non valido per {normalized}");
            }

            if (!seen.Add(normalized))
            {
                throw new ManifestException($"Percorso duplicato: {normalized}");
            }

            // Hashes are lower-cased so every stored entry uses one spelling of its digest.
            files.Add(new ManifestFile(normalized, entry.Size.Value, entry.Sha256.ToLowerInvariant()));
        }

        // Version is non-null here because TryParse rejected null, and a missing Mandatory means
        // false.
        return new PatchManifest(raw.SchemaVersion.Value, raw.Version!, raw.Mandatory ?? false, files);
    }

    /// <summary>
    /// The pattern accepts exactly 64 hex digits in either case, the hex length of a SHA-256
    /// digest.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial System.Text.RegularExpressions.Regex Sha256Hex();

    private sealed record RawManifest(
        int? SchemaVersion,
        string? Version,
        bool? Mandatory,
        List<RawFile>? Files);

    private sealed record RawFile(string? Path, long? Size, string? Sha256);
}
