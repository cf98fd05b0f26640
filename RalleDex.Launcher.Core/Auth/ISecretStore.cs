/*
 * Contract for saving, reading and removing named string secrets, where Read may return null.
 */
namespace RalleDex.Launcher.Core.Auth;

public interface ISecretStore
{
    string? Read(string name);

    void Write(string name, string value);

    void Delete(string name);
}
