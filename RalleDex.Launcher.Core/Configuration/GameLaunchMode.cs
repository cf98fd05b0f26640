/*
 * Selects how the game starts: Direct, or through the Gameforge launcher.
 */
namespace RalleDex.Launcher.Core.Configuration;

public enum GameLaunchMode
{
    Direct,
    Gameforge
}
