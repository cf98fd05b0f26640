/*
 * The manifest as ManifestParser returns it: schema, version, whether the update is mandatory and
 * the files with their normalized path, size and lower-case SHA-256.
 */
namespace RalleDex.Launcher.Core.Patching;

public sealed record PatchManifest(int SchemaVersion, string Version, bool Mandatory, IReadOnlyList<ManifestFile> Files);

public sealed record ManifestFile(string Path, long Size, string Sha256);

/// <summary>Manifest rifiutato: il messaggio è pronto per l'utente.</summary>
public sealed class ManifestException(string message, Exception? inner = null) : Exception(message, inner);
