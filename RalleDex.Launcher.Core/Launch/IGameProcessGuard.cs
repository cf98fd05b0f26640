/*
 * Contract for checking whether a game client is running from a given game directory.
 */
namespace RalleDex.Launcher.Core.Launch;

public interface IGameProcessGuard
{
    /// <summary>True if a game client is running from the given directory.</summary>
    bool IsGameRunning(string gameDirectory);
}
