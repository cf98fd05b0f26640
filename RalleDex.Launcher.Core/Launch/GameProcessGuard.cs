/*
 * Tells whether a game client runs from a folder: a process named in GameOptions.ProcessNames (the
 * executable's own name when the list is empty) whose file lies inside that folder.
 */
using System.ComponentModel;
using System.Diagnostics;
using RalleDex.Launcher.Core.Configuration;

namespace RalleDex.Launcher.Core.Launch;

public sealed class GameProcessGuard(GameOptions options) : IGameProcessGuard
{
    public bool IsGameRunning(string gameDirectory)
    {
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDirectory)) + Path.DirectorySeparatorChar;
        var names = options.ProcessNames.Count > 0 ? options.ProcessNames : [options.Executable];
        foreach (var name in names)
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)))
            {
                using (process)
                {
                    try
                    {
                        if (process.MainModule?.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                    {
                        // Processo di un altro utente o appena terminato: non è il nostro client.
                    }
                }
            }
        }
        return false;
    }
}
