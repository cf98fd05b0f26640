/*
 * Development status provider: always answers Online, marked as mock data, without the network.
 */
namespace RalleDex.Launcher.Core.Status;

public sealed class MockServerStatusProvider : IServerStatusProvider
{
    public Task<ServerStatus> GetStatusAsync(CancellationToken token = default)
        => Task.FromResult(new ServerStatus(ServerState.Online, null) { IsMock = true });
}
