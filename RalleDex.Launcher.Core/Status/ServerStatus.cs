/*
 * One reading of the server status: state, optional message and player count, and whether it
 * comes from the mock provider rather than a real server.
 */
namespace RalleDex.Launcher.Core.Status;

public sealed record ServerStatus(ServerState State, string? Message, int? PlayersOnline = null)
{
    /// <summary>True for the fixed data of the mock provider.</summary>
    public bool IsMock { get; init; }
}
