/*
 * Contract for fetching the current server status, cancellable through the token.
 */
namespace RalleDex.Launcher.Core.Status;

public interface IServerStatusProvider
{
    Task<ServerStatus> GetStatusAsync(CancellationToken token = default);
}
