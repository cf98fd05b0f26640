/*
 * Checks the launcher settings bound from the Launcher section and reports every problem it finds.
 * Validate walks the branding, patch, game and provider options in turn and adds one message per
 * broken rule to a shared list. Callers therefore get all problems at once, and an empty list
 * means the options are usable. CheckProvider and CheckUrl add to that same list. Their URL checks
 * depend on RequireHttps and on IsLocalOrTunnel, which exempts loopback and one private IPv4 range
 * from the https demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalleDex.Launcher.Core.Patching;

namespace RalleDex.Launcher.Core.Configuration;

public sealed class LauncherOptions
{
    public const string SectionName = "Launcher";

    public BrandingOptions Branding { get; set; } = new();
    public PatchOptions Patch { get; set; } = new();
    public GameOptions Game { get; set; } = new();
    public ProviderOptions News { get; set; } = new();
    public ProviderOptions Status { get; set; } = new();
    public ProviderOptions Auth { get; set; } = new();

    /// <summary>
    /// Rende i percorsi di gioco indipendenti dalla directory corrente del processo.
    /// </summary>
    public string DefaultGameDirectory { get; set; } = "game";

    /// <summary>
    /// When true, CheckUrl rejects plain http for every URL it checks, except loopback or tunnel
    /// hosts. Auth.Url gets its own https check in Validate whatever this is set to.
    /// </summary>
    public bool RequireHttps { get; set; }

    public List<string> Validate()
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(Branding.ServerName))
        {
            errors.Add("Branding.ServerName è vuoto");
        }

        // Patch URLs are required only while patching is on, but the launcher manifest URL is
        // checked whenever it is given, even with patching off.
        if (Patch.Enabled)
        {
            CheckUrl(errors, "Patch.ManifestUrl", Patch.ManifestUrl);
            CheckUrl(errors, "Patch.FilesBaseUrl", Patch.FilesBaseUrl);
        }

        if (!string.IsNullOrWhiteSpace(Patch.LauncherManifestUrl))
        {
            CheckUrl(errors, "Patch.LauncherManifestUrl", Patch.LauncherManifestUrl);
        }

        if (Patch.MaxAttempts is < 1 or > 10)
        {
            errors.Add("Patch.MaxAttempts deve essere tra 1 e 10");
        }

        if (Patch.TimeoutSeconds is < 1 or > 600)
        {
            errors.Add("Patch.TimeoutSeconds deve essere tra 1 e 600");
        }

        if (Patch.MaxFileBytes <= 0)
        {
            errors.Add("Patch.MaxFileBytes deve essere positivo");
        }

        // An enum property can hold any integer, so a numeric value outside the range from Direct
        // to the last allowed mode is rejected here.
        if (Game.Mode is < GameLaunchMode.Direct or > GameLaunchMode.Gameforge)
        {
            errors.Add("Game.Mode deve essere Direct o Gameforge");
        }

        // The executable must be a relative .exe path, so an absolute path such as C:\x.exe or a
        // name like client.bat fails. The same value also goes to SafePath.Normalize below, so one
        // bad executable can yield more than one message.
        if (string.IsNullOrWhiteSpace(Game.Executable)
            || System.IO.Path.IsPathRooted(Game.Executable)
            || !Game.Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add("Game.Executable deve essere un .exe con percorso relativo alla cartella del gioco");
        }

        // Each required file goes through SafePath.Normalize, with the executable checked first.
        // Every UnsafePathException becomes its own error instead of stopping the loop.
        foreach (var requiredFile in Game.RequiredFiles.Prepend(Game.Executable ?? ""))
        {
            try
            {
                SafePath.Normalize(requiredFile);
            }
            catch (UnsafePathException ex)
            {
                errors.Add($"Game: {ex.Message}");
            }
        }

        if (Game.Region is < 0 or > 9)
        {
            errors.Add("Game.Region deve essere tra 0 e 9");
        }

        if (!string.IsNullOrWhiteSpace(Branding.RegisterUrl))
        {
            CheckUrl(errors, "Branding.RegisterUrl", Branding.RegisterUrl);
        }

        CheckProvider(errors, nameof(News), News, "Mock", "Http");
        CheckProvider(errors, nameof(Status), Status, "Mock", "Http");
        CheckProvider(errors, nameof(Auth), Auth, "Mock", "Remote", "Master");

        // The password is sent to Auth.Url, so every non-Mock provider needs https there even when
        // RequireHttps is off. A URL that does not parse is skipped here and left to the report
        // from CheckProvider.
        if (Auth.Provider != "Mock"
            && Uri.TryCreate(Auth.Url, UriKind.Absolute, out var authUri)
            && authUri.Scheme != Uri.UriSchemeHttps
            && !IsLocalOrTunnel(authUri))
        {
            errors.Add("Auth.Url deve usare https: la password non va inviata in chiaro sulla rete");
        }

        if (Game.Mode == GameLaunchMode.Gameforge && Auth.Provider == "Mock")
        {
            errors.Add("Game.Mode Gameforge richiede un provider di autenticazione reale (Remote o Master)");
        }

        return errors;
    }

    /// <summary>
    /// Provider names are compared case-sensitively against the allowed list, so mock is rejected.
    /// An unknown provider skips the URL check, while TimeoutSeconds is always checked.
    /// </summary>
    private void CheckProvider(List<string> errors, string name, ProviderOptions provider, params string[] allowed)
    {
        if (!allowed.Contains(provider.Provider))
        {
            errors.Add($"{name}.Provider deve essere uno tra: {string.Join(", ", allowed)}");
        }
        else if (provider.Provider != "Mock")
        {
            CheckUrl(errors, $"{name}.Url", provider.Url);
        }

        if (provider.TimeoutSeconds is < 1 or > 120)
        {
            errors.Add($"{name}.TimeoutSeconds deve essere tra 1 e 120");
        }
    }

    private void CheckUrl(List<string> errors, string name, string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            errors.Add($"{name} non è un URL http/https valido");
            return;
        }

        if (RequireHttps && uri.Scheme != "https" && !IsLocalOrTunnel(uri))
        {
            errors.Add($"{name} deve usare https");
        }
    }

    private static bool IsLocalOrTunnel(Uri uri)
        => uri.IsLoopback || (System.Net.IPAddress.TryParse(uri.Host, out var ip)
            && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            && ip.GetAddressBytes() is [100, var second, ..]
            && (second & 0b1100_0000) == 0b0100_0000);
}

public sealed class BrandingOptions
{
    public string ServerName { get; set; } = "IxmeTra";
    public string Tagline { get; set; } = "Retroserver";
    public string? LogoPath { get; set; }
    public string? HeroImagePath { get; set; }
    public string AccentColor { get; set; } = "#F7931E";
    public string? WebsiteUrl { get; set; }
    public string? RegisterUrl { get; set; }
}

public sealed class PatchOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Manifest del gioco.
    /// </summary>
    public string ManifestUrl { get; set; } = "";
    public string FilesBaseUrl { get; set; } = "";

    /// <summary>
    /// Manifest del launcher; separato da quello del gioco per consentire
    /// aggiornamenti del launcher su canali diversi.
    /// </summary>
    public string? LauncherManifestUrl { get; set; }

    public int MaxAttempts { get; set; } = 4;
    public int RetryBaseDelayMilliseconds { get; set; } = 500;
    public int TimeoutSeconds { get; set; } = 30;
    /// <summary>
    /// 4_294_967_296 bytes is 4 GiB, though Validate only demands a positive value.
    /// </summary>
    public long MaxFileBytes { get; set; } = 4_294_967_296;
}

public sealed class GameOptions
{
    public GameLaunchMode Mode { get; set; } = GameLaunchMode.Direct;
    public string Executable { get; set; } = "NostaleClientX.exe";
    public List<string> Arguments { get; set; } = [];
    public List<string> RequiredFiles { get; set; } = [];
    public List<string> ProcessNames { get; set; } = [];
    public bool AllowMultipleClients { get; set; }
    public int Region { get; set; } = 3;
    public string? GameforgeAppId { get; set; }
}

public sealed class ProviderOptions
{
    public string Provider { get; set; } = "Mock";
    public string? Url { get; set; }
    public int TimeoutSeconds { get; set; } = 8;
}
