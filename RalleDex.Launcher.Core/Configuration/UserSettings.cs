/*
 * Holds the user's own preferences and persists them as indented JSON at a given path.
 * UserSettings.Validate lists every broken rule. SettingsStore.Load trusts a stored file only when
 * it deserializes and validates; otherwise it renames the file aside and returns the supplied
 * defaults. Save refuses invalid settings before writing through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace RalleDex.Launcher.Core.Configuration;

/// <summary>
/// Preferenze scelte dall'utente nella scheda Impostazioni. Persistono tra le
/// sessioni.
/// </summary>
public sealed record UserSettings
{
    public static readonly string[] Languages = ["it", "en"];

    public string GameDirectory { get; init; } = "";
    public bool AutoCheckUpdates { get; init; } = true;
    public bool LaunchAfterUpdate { get; init; }
    public bool MinimizeOnLaunch { get; init; } = true;
    public bool CloseOnLaunch { get; init; }
    public string Language { get; init; } = "it";

    /// <summary>Limite di banda per il download dei patch, 0 = illimitato.</summary>
    public int DownloadLimitKilobytes { get; init; }

    public string? RememberedUsername { get; init; }

    public List<string> Validate()
    {
        var errors = new List<string>();

        // Needs a fully qualified path: C:\Games\Client passes, while game or C:game fail. Invalid
        // characters are only looked for once that check holds.
        if (string.IsNullOrWhiteSpace(GameDirectory) || !Path.IsPathFullyQualified(GameDirectory))
        {
            errors.Add("La cartella del gioco deve essere un percorso completo");
        }
        else if (GameDirectory.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            errors.Add("La cartella del gioco contiene caratteri non validi");
        }

        if (!Languages.Contains(Language))
        {
            errors.Add($"Lingua non supportata: {Language}");
        }

        if (DownloadLimitKilobytes is < 0 or > 1_000_000)
        {
            errors.Add("Il limite di download deve essere tra 0 e 1.000.000 KB/s");
        }

        // MinimizeOnLaunch defaults to true, so turning on CloseOnLaunch alone fails here until
        // minimizing is turned off.
        if (CloseOnLaunch && MinimizeOnLaunch)
        {
            errors.Add("Scegli se ridurre a icona o chiudere il launcher dopo l'avvio, non entrambi");
        }

        return errors;
    }
}

public sealed class SettingsStore(string path, UserSettings defaults, ILogger<SettingsStore> logger)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string FilePath => path;

    /// <summary>
    /// Restituisce le preferenze salvate; se il file manca, è illeggibile o non
    /// supera la validazione, vengono usati i valori predefiniti e il file
    /// corrotto viene messo da parte come .broken senza bloccare l'utente.
    /// </summary>
    public UserSettings Load()
    {
        // A missing file returns the defaults without validating them and leaves nothing to
        // rename. Exceptions other than the three filtered below propagate to the caller.
        if (!File.Exists(path))
        {
            return defaults;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path));
            if (loaded is not null && loaded.Validate().Count == 0)
            {
                return loaded;
            }

            logger.LogWarning("Impostazioni non valide in {Path}: uso i valori predefiniti", path);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Impostazioni illeggibili in {Path}: uso i valori predefiniti", path);
        }

        // Reached after both invalid and unreadable content. An earlier .broken copy is
        // overwritten, and an IOException during the rename is ignored, so the defaults are still
        // returned.
        TryKeepBroken();
        return defaults;
    }

    public void Save(UserSettings settings)
    {
        var problems = settings.Validate();
        if (problems.Count > 0)
        {
            throw new ArgumentException(string.Join("; ", problems), nameof(settings));
        }

        // Path.GetDirectoryName must return a directory here, so the path needs a folder part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to path.tmp and then moving it over path replaces the settings file in one step
        // rather than leaving it half written.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Json));
        File.Move(temporary, path, overwrite: true);
    }

    private void TryKeepBroken()
    {
        try
        {
            File.Move(path, path + ".broken", overwrite: true);
        }
        catch (IOException)
        {
        }
    }
}
