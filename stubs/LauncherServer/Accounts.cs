/*
 * STAND-IN for the Remote and Master sign-in servers: a plain in-memory list of users (player, a GM
 * who must enrol two factors, a banned account), random tokens and game codes that expire, and
 * two factors with real TOTP codes (Otp.NET), single-use recovery codes and trusted devices. The
 * routes and bodies are the ones RemoteAuthenticationProvider and MasterAuthenticationProvider use.
 */
using System.Security.Cryptography;
using OtpNet;

namespace RalleDex.Stubs.LauncherServer;

public sealed class Accounts(bool totpOn)
{
    private static readonly TimeSpan SessionLife = TimeSpan.FromHours(8);
    private static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan DeviceLife = TimeSpan.FromDays(30);
    private static readonly TimeSpan PendingLife = TimeSpan.FromMinutes(10);

    private sealed class User(string name, string password, bool gm = false, bool banned = false)
    {
        public string Name => name;
        public string Password => password;
        public bool Gm => gm;
        public bool Banned => banned;
        public string? Secret;
        public string? Pending;
        public DateTimeOffset PendingUntil;
        public long LastStep = -1;
        public List<string> Recovery = [];
        public Dictionary<string, DateTimeOffset> Devices = [];
    }

    private sealed record LoginRequest(string? Username, string? Password);
    private sealed record AuthCodeRequest(string? Username, string? Password, string? Totp, string? SessionToken, string? DeviceToken);
    private sealed record TotpRequest(string? SessionToken, string? Code);

    private readonly Dictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase)
    {
        ["player"] = new("player", "player"),
        ["gm"] = new("gm", "gm", gm: true),
        ["banned"] = new("banned", "banned", banned: true),
    };
    private readonly Dictionary<string, (User User, DateTimeOffset Until)> tokens = [];
    private readonly Lock gate = new();

    private static DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <summary>Users with a live token, shown as players online.</summary>
    public int SignedIn
    {
        get { lock (gate) return tokens.Values.Where(t => t.Until > Now).Select(t => t.User).Distinct().Count(); }
    }

    public void Map(WebApplication app)
    {
        // Remote: token Bearer, 401 per token sconosciuti o scaduti.
        app.MapPost("/api/auth/login", (LoginRequest r) => Locked(() =>
        {
            if (string.IsNullOrWhiteSpace(r.Username) || string.IsNullOrEmpty(r.Password)) return Results.BadRequest();
            if (Find(r.Username, r.Password) is not { } user) return Results.Unauthorized();
            if (user.Banned) return Results.StatusCode(403);
            var (token, until) = NewToken(user);
            return Results.Ok(new { accessToken = token, username = user.Name, expiresAt = until });
        }));
        app.MapGet("/api/auth/session", (HttpRequest request) => Locked(() => Bearer(request) is { } token && Session(token) is { } user
            ? Results.Ok(new { username = user.Name, expiresAt = tokens[token].Until })
            : Results.Unauthorized()));
        app.MapPost("/api/auth/logout", (HttpRequest request) => Locked(() =>
        {
            if (Bearer(request) is { } token) tokens.Remove(token);
            return Results.NoContent();
        }));
        app.MapPost("/api/auth/game-code", (HttpRequest request) => Locked(() => Bearer(request) is { } token && Session(token) is not null
            ? Results.Ok(new { code = Random(), expiresAt = Now + CodeLife })
            : Results.Unauthorized()));

        // Master: codice di gioco con sessione, due fattori e PC fidati.
        app.MapPost("/api/launcher/auth-code", (AuthCodeRequest r) => Locked(() => AuthCode(r)));
        MapTotp(app, "", user => Results.Ok(Status(user)));
        MapTotp(app, "/start", (user, _) =>
        {
            if (user.Secret is not null) return Refuse(400, "totp_active");
            user.Pending = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            user.PendingUntil = Now + PendingLife;
            var uri = $"otpauth://totp/RalleDex:{Uri.EscapeDataString(user.Name)}?secret={user.Pending}&issuer=RalleDex";
            return Results.Ok(new { secret = user.Pending, uri });
        });
        MapTotp(app, "/confirm", (user, code) =>
        {
            if (user.Secret is not null) return Refuse(400, "totp_active");
            if (user.Pending is null || user.PendingUntil <= Now) return Refuse(400, "totp_no_pending");
            if (!Verify(user, user.Pending, code)) return Refuse(400, "totp_invalid");
            (user.Secret, user.Pending) = (user.Pending, null);
            user.Recovery = NewRecoveryCodes();
            var (device, until) = NewDevice(user);
            return Results.Ok(new { codes = user.Recovery, deviceToken = device, deviceExpiresAt = until });
        });
        MapTotp(app, "/recovery", (user, code) =>
        {
            if (user.Secret is null) return Refuse(400, "totp_inactive");
            if (!Verify(user, user.Secret, code)) return Refuse(400, "totp_invalid");
            user.Recovery = NewRecoveryCodes();
            return Results.Ok(new { codes = user.Recovery });
        });
        MapTotp(app, "/disable", (user, code) =>
        {
            if (user.Secret is null) return Refuse(400, "totp_inactive");
            if (user.Gm) return Refuse(400, "totp_mandatory");
            if (!CheckCode(user, code)) return Refuse(400, "totp_invalid");
            user.Secret = null;
            user.Recovery.Clear();
            user.Devices.Clear();
            return Results.Ok(Status(user));
        });
        MapTotp(app, "/forget-devices", (user, _) =>
        {
            user.Devices.Clear();
            return Results.Ok(Status(user));
        });
    }

    private IResult AuthCode(AuthCodeRequest r)
    {
        User user;
        var session = string.IsNullOrEmpty(r.SessionToken) ? null : r.SessionToken;
        if (session is not null)
        {
            // Sessione scaduta o sconosciuta: 401 senza motivo, il launcher torna all'accesso.
            if (Session(session) is not { } known) return Results.Unauthorized();
            user = known;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(r.Username) || string.IsNullOrEmpty(r.Password)) return Refuse(400, "invalid_input");
            if (Find(r.Username, r.Password) is not { } found) return Refuse(401, "invalid_credentials");
            if (found.Banned) return Refuse(403, "banned");
            user = found;
        }

        string? device = null;
        DateTimeOffset? deviceUntil = null;
        var trusted = r.DeviceToken is { } token && user.Devices.TryGetValue(token, out var until) && until > Now;
        if (totpOn && user.Secret is not null && session is null && !trusted)
        {
            if (string.IsNullOrWhiteSpace(r.Totp)) return Refuse(401, "totp_required");
            if (!CheckCode(user, r.Totp)) return Refuse(401, "totp_invalid");
            (device, deviceUntil) = NewDevice(user);
        }
        if (totpOn && user.Gm && user.Secret is null)
        {
            return Refuse(403, "totp_enroll_required", session ?? NewToken(user).Token);
        }
        session ??= NewToken(user).Token;
        return Results.Ok(new
        {
            code = Random(), username = user.Name, expiresAt = Now + CodeLife, sessionToken = session,
            deviceToken = device, deviceExpiresAt = deviceUntil,
        });
    }

    private void MapTotp(WebApplication app, string path, Func<User, string?, IResult> action)
        => app.MapPost("/api/launcher/totp" + path, (TotpRequest r) => Locked(() =>
            Session(r.SessionToken) is not { } user ? Results.Unauthorized()
            : !totpOn ? Refuse(400, "totp_off")
            : action(user, r.Code?.Trim())));

    private void MapTotp(WebApplication app, string path, Func<User, IResult> status)
        => app.MapPost("/api/launcher/totp" + path, (TotpRequest r) => Locked(() =>
            Session(r.SessionToken) is { } user ? status(user) : Results.Unauthorized()));

    private object Status(User user) => new { available = totpOn, enabled = user.Secret is not null, required = user.Gm };

    private IResult Locked(Func<IResult> handler)
    {
        lock (gate) return handler();
    }

    private User? Find(string? username, string? password)
        => users.TryGetValue(username?.Trim() ?? "", out var user) && user.Password == password ? user : null;

    private User? Session(string? token)
    {
        if (token is null || !tokens.TryGetValue(token, out var entry)) return null;
        if (entry.Until > Now) return entry.User;
        tokens.Remove(token);
        return null;
    }

    private (string Token, DateTimeOffset Until) NewToken(User user)
    {
        var token = Random();
        tokens[token] = (user, Now + SessionLife);
        return (token, Now + SessionLife);
    }

    private static (string Token, DateTimeOffset Until) NewDevice(User user)
    {
        var device = Random();
        user.Devices[device] = Now + DeviceLife;
        return (device, Now + DeviceLife);
    }

    /// <summary>A TOTP code of the user's secret, or one of the unused recovery codes (dashes ignored).</summary>
    private static bool CheckCode(User user, string? code)
    {
        if (Verify(user, user.Secret!, code)) return true;
        var plain = code?.Replace("-", "").Replace(" ", "").ToLowerInvariant();
        return plain is { Length: > 0 } && user.Recovery.RemoveAll(c => c.Replace("-", "") == plain) > 0;
    }

    /// <summary>A six-digit code valid now (one step of drift allowed), never the same step twice.</summary>
    private static bool Verify(User user, string secret, string? code)
    {
        if (code is not { Length: 6 } || !code.All(char.IsAsciiDigit)) return false;
        var totp = new Totp(Base32Encoding.ToBytes(secret));
        if (!totp.VerifyTotp(code, out var step, VerificationWindow.RfcSpecifiedNetworkDelay) || step <= user.LastStep) return false;
        user.LastStep = step;
        return true;
    }

    private static List<string> NewRecoveryCodes()
        => Enumerable.Range(0, 8).Select(_ => RandomNumberGenerator.GetHexString(4, true) + "-" + RandomNumberGenerator.GetHexString(4, true)).ToList();

    private static string Random() => RandomNumberGenerator.GetHexString(40, true);

    private static IResult Refuse(int status, string reason, string? sessionToken = null)
        => Results.Json(new { reason, sessionToken }, statusCode: status);

    private static string? Bearer(HttpRequest request)
        => request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
}
