/*
 * A launch refused or failed, with a message ready to show the user.
 */
namespace RalleDex.Launcher.Core.Launch;

public sealed class LaunchException(string message, Exception? inner = null) : Exception(message, inner);
