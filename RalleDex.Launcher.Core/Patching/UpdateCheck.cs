namespace RalleDex.Launcher.Core.Patching;

/// <summary>Esito del controllo aggiornamenti (fase 1: metadata).</summary>
public sealed record UpdateCheck(
    string? InstalledVersion,
    string RemoteVersion,
    bool Mandatory,
    int FilesToDownload,
    long BytesToDownload)
{
    /// <summary>Aggiornamento disponibile: versione diversa e/o file da scaricare.</summary>
    public bool UpdateAvailable =>
        FilesToDownload > 0 || InstalledVersion is null || GameVersion.Compare(InstalledVersion, RemoteVersion) != 0;
}

/// <summary>Esito dell'aggiornamento (fase 2).</summary>
public sealed record PatchResult(string Version, int FilesUpdated, long BytesDownloaded);
