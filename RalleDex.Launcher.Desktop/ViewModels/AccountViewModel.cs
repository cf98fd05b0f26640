/*
 * Backs the account panel: password sign-in with an optional authenticator code and a remember
 * choice, logout, and authenticator 2FA management. The 2FA features use the authentication
 * service itself, cast to ITwoFactorService, and exist only when that object implements it. Every
 * 2FA command runs through TwoFactorAsync, which clears the error, sets Working, runs the action
 * and then reloads the server status. A session change or a language change goes through
 * RaiseSession, which re-raises the display properties, requeries the commands and starts a
 * background status refresh.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalleDex.Launcher.Core.Auth;

namespace RalleDex.Launcher.Desktop.ViewModels;

/// <summary>Sign-in, session state and authenticator 2FA enrollment for the banner.</summary>
public sealed class AccountViewModel : ObservableObject {
    private readonly IAuthenticationService _auth;
    private readonly MainViewModel _main;
    /// <summary>
    /// Null when the auth service does not implement ITwoFactorService; TwoFactorAsync then returns
    /// at once and ShowCodeField depends only on NeedsCode.
    /// </summary>
    private readonly ITwoFactorService? _twoFactor;
    private string _username;
    private bool _remember;
    private string? _error;
    private string? _notice;
    private bool _needsCode;
    private bool _working;
    /// <summary>
    /// Last status fetched from the server; null while signed out, without a 2FA service, or after
    /// a failed fetch, and every 2FA flag reads from it.
    /// </summary>
    private TwoFactorStatus? _twoFactorStatus;

    // Secret shown when enrollment starts; null once confirmed.
    private string? _secret;
    private string? _otpUri;
    private string? _recoveryCodes;
    private string _twoFactorCode = "";
    private string? _twoFactorError;

    public AccountViewModel(IAuthenticationService auth, MainViewModel main) {
        _auth = auth;
        _main = main;
        _username = main.Settings.RememberedUsername ?? "";
        // Remember starts ticked exactly when a username was stored, so the saved choice
        // round-trips.
        _remember = main.Settings.RememberedUsername is not null;
        LoginCommand = new AsyncCommand(LoginAsync, () => !IsLoggedIn);
        LogoutCommand = new AsyncCommand(LogoutAsync, () => IsLoggedIn);
        _twoFactor = auth as ITwoFactorService;
        StartTwoFactorCommand = new AsyncCommand(() => TwoFactorAsync(async t => {
            var setup = await t.StartTwoFactorAsync();
            (Secret, OtpUri) = (setup.Secret, setup.Uri);
        }), () => CanStartTwoFactor);
        ConfirmTwoFactorCommand = new AsyncCommand(() => TwoFactorAsync(async t => {
            // TakeCode empties the field before the server call, so a rejected code has to be
            // typed again.
            var codes = await t.ConfirmTwoFactorAsync(TakeCode());
            RecoveryCodes = string.Join(Environment.NewLine, codes);
            Secret = null;
            OtpUri = null;
        }), () => IsEnrolling);
        NewRecoveryCodesCommand = new AsyncCommand(() => TwoFactorAsync(async t => {
            var codes = await t.NewRecoveryCodesAsync(TakeCode());
            RecoveryCodes = string.Join(Environment.NewLine, codes);
        }), () => _twoFactorStatus?.Enabled == true);
        DisableTwoFactorCommand = new AsyncCommand(() => TwoFactorAsync(async t => {
            await t.DisableTwoFactorAsync(TakeCode());
            RecoveryCodes = null;
        }), () => CanDisableTwoFactor);
        ForgetDevicesCommand = new AsyncCommand(() => TwoFactorAsync(t => t.ForgetTrustedDevicesAsync()),
            () => TwoFactorEnabled);
        // Both handlers re-run RaiseSession, so a language change also refetches the 2FA status
        // along with the localized texts.
        auth.SessionChanged += (_, _) => RaiseSession();
        Loc.Instance.PropertyChanged += (_, _) => RaiseSession();
    }

    public ICommand LoginCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand StartTwoFactorCommand { get; }
    public ICommand ConfirmTwoFactorCommand { get; }
    public ICommand NewRecoveryCodesCommand { get; }
    public ICommand DisableTwoFactorCommand { get; }
    public ICommand ForgetDevicesCommand { get; }
    public bool IsLoggedIn => _auth.Current is not null;
    public bool IsMock => _auth.ProviderName == "Mock";
    public Uri? RegisterUri => Uri.TryCreate(_main.Options.Branding.RegisterUrl, UriKind.Absolute, out var u) ? u : null;
    public bool CanRegister => RegisterUri is not null;
    public ICommand OpenRegisterCommand => _main.OpenLinkCommand;
    public string ProviderText => Loc.T("AuthProvider", _auth.ProviderName);
    /// <summary>
    /// With user "ann" and an expiry, the result is the LoggedInAs text, " · ", then the expiry in
    /// short local date-time form; the suffix is omitted when ExpiresAt is null.
    /// </summary>
    public string SessionText => _auth.Current is { } s
        ? Loc.T("LoggedInAs", s.Username) + (s.ExpiresAt is { } exp ? " · " + Loc.T("SessionExpires", exp.ToLocalTime().ToString("g")) : "")
        : Loc.T("NotLoggedIn");
    public string ShortText => _auth.Current?.Username ?? Loc.T("NotLoggedInShort");

    public string Username {
        get => _username;
        // Raises trust properties too, because TrustedUntil looks up the typed name while nobody
        // is signed in.
        set { if (Set(ref _username, value)) RaiseTrust(); }
    }

    public bool Remember {
        get => _remember;
        set => Set(ref _remember, value);
    }

    public string? Error {
        get => _error;
        private set => Set(ref _error, value);
    }

    public string? Notice {
        get => _notice;
        private set => Set(ref _notice, value);
    }

    public bool NeedsCode {
        get => _needsCode;
        private set {
            if (Set(ref _needsCode, value)) Raise(nameof(ShowCodeField));
        }
    }

    private DateTimeOffset? TrustedUntil {
        get {
            // The signed-in name wins over the typed one; a blank name returns null without
            // querying the service.
            var username = _auth.Current?.Username ?? Username;
            return string.IsNullOrWhiteSpace(username) ? null : _twoFactor?.TrustedUntil(username);
        }
    }

    /// <summary>
    /// Example: the typed user has a trusted device, so TrustedUntil is non-null and the field
    /// stays hidden unless the server has asked for a code.
    /// </summary>
    public bool ShowCodeField => NeedsCode || (_twoFactor is not null && TrustedUntil is null);

    public string? TrustedText => TrustedUntil is { } until
        ? Loc.T("TrustedDevice", until.ToLocalTime().ToString("d")) : null;

    public string Code {
        get => _code;
        set => Set(ref _code, value);
    }
    private string _code = "";

    public bool Working {
        get => _working;
        private set => Set(ref _working, value);
    }

    // ---- Two-factor --------------------------------------------------------

    /// <summary>Whether the server has authenticator 2FA — fixed at sign-in, so the panel stays
    /// hidden until then.</summary>
    public bool ShowTwoFactor => IsLoggedIn && _twoFactorStatus?.Available == true;

    public bool MustEnrollTwoFactor => _auth.Current?.MustEnrollTwoFactor == true;

    /// <summary>
    /// Arm order matters: enabled and required is matched first, required without enabled means
    /// enrollment is mandatory, and a null status falls through to Off.
    /// </summary>
    public string TwoFactorText => _twoFactorStatus switch {
        { Enabled: true, Required: true } => Loc.T("TwoFactorOnRequired"),
        { Enabled: true } => Loc.T("TwoFactorOn"),
        { Required: true } => Loc.T("TwoFactorMustEnroll"),
        _ => Loc.T("TwoFactorOff"),
    };

    public bool CanStartTwoFactor => _twoFactorStatus is { Available: true, Enabled: false } && !IsEnrolling;
    public bool TwoFactorEnabled => _twoFactorStatus?.Enabled == true;
    /// <summary>
    /// Disabling is never offered while the server requires 2FA.
    /// </summary>
    public bool CanDisableTwoFactor => _twoFactorStatus is { Enabled: true, Required: false };
    /// <summary>True while a code (not a password) is needed to act.</summary>
    public bool ShowTwoFactorCode => IsEnrolling || TwoFactorEnabled;

    /// <summary>Shared secret shown once while enrollment is pending; null otherwise.</summary>
    public string? Secret {
        get => _secret;
        private set {
            // The dependent properties are raised even when the value did not change.
            Set(ref _secret, value);
            Raise(nameof(IsEnrolling));
            Raise(nameof(CanStartTwoFactor));
            Raise(nameof(ShowTwoFactorCode));
        }
    }

    public bool IsEnrolling => Secret is not null;
    public string? OtpUri { get => _otpUri; private set => Set(ref _otpUri, value); }
    public string? RecoveryCodes { get => _recoveryCodes; private set => Set(ref _recoveryCodes, value); }

    public string TwoFactorCode {
        get => _twoFactorCode;
        set => Set(ref _twoFactorCode, value);
    }

    public string? TwoFactorError { get => _twoFactorError; private set => Set(ref _twoFactorError, value); }

    public Task RestoreAsync() => _auth.TryRestoreAsync();

    /// <summary>Returns the field's code and clears it — codes are single-use.</summary>
    private string TakeCode() {
        var code = TwoFactorCode.Trim();
        TwoFactorCode = "";
        return code;
    }

    /// <summary>
    /// Only the listed exception types become TwoFactorError; any other exception propagates to the
    /// command.
    /// </summary>
    private async Task TwoFactorAsync(Func<ITwoFactorService, Task> action) {
        if (_twoFactor is null) return;
        TwoFactorError = null;
        Working = true;
        try {
            await action(_twoFactor);
            // Runs only after a successful action, so a failed action leaves the shown status as
            // it was.
            await RefreshTwoFactorAsync();
        } catch (Exception e) when (e is InvalidOperationException or HttpRequestException
                                       or TaskCanceledException or JsonException) {
            TwoFactorError = e.Message;
        } finally {
            Working = false;
        }
    }

    private async Task RefreshTwoFactorAsync() {
        TwoFactorStatus? status = null;
        if (_twoFactor is not null && _auth.Current is not null) {
            try {
                status = await _twoFactor.GetTwoFactorAsync();
            } catch (Exception e) when (e is InvalidOperationException or HttpRequestException
                                           or TaskCanceledException or JsonException) {
                // A failed fetch leaves status null, which hides the panel while the message stays
                // in TwoFactorError.
                TwoFactorError = e.Message;
            }
        }
        // Assigned even when signed out, which clears the status after logout.
        _twoFactorStatus = status;
        RaiseTrust();
        foreach (var name in new[] {
            nameof(ShowTwoFactor), nameof(TwoFactorText), nameof(CanStartTwoFactor), nameof(TwoFactorEnabled),
            nameof(CanDisableTwoFactor), nameof(ShowTwoFactorCode), nameof(MustEnrollTwoFactor),
        }) Raise(name);
        // WPF commands requery their can-execute predicates only when told to, and the 2FA
        // predicates depend on the status just replaced.
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task LoginAsync(object? parameter) {
        // The password is read from the PasswordBox passed as parameter; a missing box sends an
        // empty password.
        var box = parameter as PasswordBox;
        Error = null;
        Working = true;
        try {
            Notice = null;
            var result = await _auth.LoginAsync(Username, box?.Password ?? "",
                ShowCodeField ? Code : null, Remember);
            // Cleared after every attempt, successful or not.
            Code = "";
            RaiseTrust();
            if (!result.Success) {
                // Sticky: once a code was required or rejected the field stays shown until a
                // successful sign-in resets it.
                NeedsCode = NeedsCode || result.Error is AuthError.TotpRequired or AuthError.TotpInvalid;
                var codeRequired = result.Error == AuthError.TotpRequired;
                // A first request for a code is shown as a notice, not an error; any other failure
                // clears the notice and shows the message as the error.
                Notice = codeRequired ? result.Message : null;
                Error = codeRequired ? null : result.Message;
                return;
            }
            NeedsCode = false;
            box?.Clear();
            // Remember an explicit choice either way, so untick actually clears it.
            var username = Remember ? Username.Trim() : null;
            // Settings are applied only when the stored value actually differs.
            if (_main.Settings.RememberedUsername != username)
                _main.ApplySettings(_main.Settings with { RememberedUsername = username });
        } finally {
            Working = false;
        }
    }

    private async Task LogoutAsync() {
        // The enrollment and recovery state below is cleared only after the service call returns.
        await _auth.LogoutAsync();
        Error = null;
        Notice = null;
        Secret = null;
        OtpUri = null;
        RecoveryCodes = null;
        TwoFactorError = null;
        // No RaiseSession here: logout raises SessionChanged and the handler does it.
    }

    private void RaiseTrust() {
        // ShowCodeField and TrustedText both read TrustedUntil, so they are always raised
        // together.
        Raise(nameof(ShowCodeField));
        Raise(nameof(TrustedText));
    }

    private void RaiseSession() {
        RaiseTrust();
        foreach (var name in new[] {
            nameof(IsLoggedIn), nameof(SessionText), nameof(ShortText), nameof(ProviderText), nameof(TwoFactorText),
        }) Raise(name);
        CommandManager.InvalidateRequerySuggested();
        // Not awaited; the listed exception types are caught inside and end up in TwoFactorError.
        _ = RefreshTwoFactorAsync();
    }
}
