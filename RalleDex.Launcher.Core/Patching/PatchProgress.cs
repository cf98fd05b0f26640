/*
 * Holds one progress snapshot. Fraction is done bytes over total bytes, clamped to the range 0 to
 * 1, and is 0 when TotalBytes is 0. RemainingBytes never goes below zero.
 */
namespace RalleDex.Launcher.Core.Patching;

/// <summary>Avanzamento dell'aggiornamento, emesso agli iscritti (UI del launcher).</summary>
public sealed record PatchProgress(
    PatchPhase Phase,
    long TotalBytes,
    long DoneBytes,
    double BytesPerSecond,
    string? CurrentFile,
    int FilesDone,
    int FilesTotal)
{
    public double Fraction => TotalBytes > 0 ? Math.Clamp((double)DoneBytes / TotalBytes, 0, 1) : 0;

    public long RemainingBytes => Math.Max(0, TotalBytes - DoneBytes);
}
