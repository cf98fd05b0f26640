/*
 * LauncherOptions.Validate and the user settings store.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RalleDex.Launcher.Core.Configuration;

namespace RalleDex.Launcher.Core.Tests;

/// <summary>
/// Checks LauncherOptions.Validate and SettingsStore only through their results. Validate runs on
/// one complete options set, and on copies that each break one rule and are matched by message text
/// or prefix. The store test saves and reloads a record in a temp folder. It then plants a settings
/// file that Load must reject.
/// </summary>
public class ConfigurationTests
{
    /// <summary>
    /// Complete builds a new set on each call, so every case edits its own copy. Validate is
    /// expected to report nothing for it.
    /// </summary>
    static LauncherOptions Complete() => new()
    {
        Patch = { ManifestUrl = "https://patch.example/manifest.json", FilesBaseUrl = "https://patch.example/files/" },
        Auth = { Provider = "Master", Url = "https://auth.example/" },
        News = { Provider = "Http", Url = "https://web.example/news" },
        Status = { Provider = "Mock" },
    };

    [Fact]
    public void Validate_accepts_a_complete_set_and_reports_each_broken_rule()
    {
        Assert.Empty(Complete().Validate());

        var http = Complete();
        http.RequireHttps = true;
        http.Patch.FilesBaseUrl = "http://patch.example/files/";
        http.Patch.ManifestUrl = "http://127.0.0.1:5080/manifest.json";
        Assert.Equal(["Patch.FilesBaseUrl deve usare https"], http.Validate());

        var gameforge = Complete();
        gameforge.Game.Mode = GameLaunchMode.Gameforge;
        gameforge.Auth.Provider = "Mock";
        Assert.Contains(gameforge.Validate(), e => e.StartsWith("Game.Mode Gameforge"));

        var unsafeExe = Complete();
        unsafeExe.Game.Executable = @"..\client.exe";
        Assert.Contains(unsafeExe.Validate(), e => e.StartsWith("Game: Percorso non ammesso"));
    }

    [Fact]
    public void Store_saves_and_loads_and_sets_an_invalid_file_aside()
    {
        var dir = Temp.Dir();
        var path = Path.Combine(dir, "settings.json");
        var defaults = new UserSettings { GameDirectory = Path.Combine(dir, "game") };
        var store = new SettingsStore(path, defaults, NullLogger<SettingsStore>.Instance);

        var saved = defaults with { Language = "en", DownloadLimitKilobytes = 500 };
        store.Save(saved);
        Assert.Equal(saved, store.Load());
        // "en" round-trips but "fr" makes Save throw, so Save checks the language before writing.
        Assert.Throws<ArgumentException>(() => store.Save(saved with { Language = "fr" }));

        File.WriteAllText(path, "{ \"Language\": \"fr\" }");
        // Assert.Same demands the very defaults instance, not an equal copy. The file holding "fr"
        // must end up as settings.json.broken, with no settings.json left behind.
        Assert.Same(defaults, store.Load());
        Assert.True(File.Exists(path + ".broken"));
        Assert.False(File.Exists(path));
    }
}
