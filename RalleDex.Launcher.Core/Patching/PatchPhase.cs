/*
 * Phases a patch run can report, from Checking to Done.
 */
namespace RalleDex.Launcher.Core.Patching;

public enum PatchPhase
{
    Checking,
    Verifying,
    Downloading,
    Applying,
    Done
}
