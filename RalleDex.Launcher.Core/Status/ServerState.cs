/*
 * States a server can report; Unknown has value zero, so it is the enum's default.
 */
namespace RalleDex.Launcher.Core.Status;

public enum ServerState
{
    Unknown,
    Online,
    Offline,
    Maintenance
}
