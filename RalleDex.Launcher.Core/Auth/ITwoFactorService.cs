/*
 * Declares the two-factor management contract: reading status, starting setup, confirming it,
 * regenerating recovery codes, disabling, and querying or clearing trusted devices. Confirming,
 * regenerating and disabling each take a code.
 */
namespace RalleDex.Launcher.Core.Auth;

public interface ITwoFactorService
{
    Task<TwoFactorStatus> GetTwoFactorAsync(CancellationToken token = default);
    /// <summary>
    /// Returns the secret and URI for setup; ConfirmTwoFactorAsync then activates two-factor with a
    /// code and returns the recovery codes.
    /// </summary>
    Task<TwoFactorSetup> StartTwoFactorAsync(CancellationToken token = default);

    /// <summary>Attiva il 2FA con il codice a sei cifre della prova; ritorna i codici di recupero.</summary>
    Task<IReadOnlyList<string>> ConfirmTwoFactorAsync(string code, CancellationToken token = default);

    /// <summary>Rigenera i codici di recupero dopo la verifica di un codice a sei cifre.</summary>
    Task<IReadOnlyList<string>> NewRecoveryCodesAsync(string code, CancellationToken token = default);

    /// <summary>Disattiva il 2FA dopo aver verificato l'account.</summary>
    Task DisableTwoFactorAsync(string code, CancellationToken token = default);

    /// <summary>Fino a quando il computer è ricordato come affidabile dopo un accesso con codice.</summary>
    DateTimeOffset? TrustedUntil(string username);

    /// <summary>Dimentica il computer su tutti gli account e rigenera il segreto: a ogni login si torna a chiedere il codice.</summary>
    Task ForgetTrustedDevicesAsync(CancellationToken token = default);
}
