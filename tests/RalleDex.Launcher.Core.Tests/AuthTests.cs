/*
 * The three sign-in providers: Mock's fixed users, Remote's token flow and Master's two factors and
 * trusted devices, against fake servers.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using RalleDex.Launcher.Core.Auth;

namespace RalleDex.Launcher.Core.Tests;

public class AuthTests
{
    /// <summary>
    /// Fixed expiry used in the fake replies. It lies well after the 2029-01-01 start of the fake
    /// clock below, so sessions and codes stamped with it count as live, and it is compared by
    /// value in the restored AuthSession.
    /// </summary>
    static readonly DateTimeOffset Later = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task Mock_opens_demo_and_simulates_ban_and_outage()
    {
        // A single MemorySecrets is shared by both mock instances, so the second one can only
        // restore what the first one stored there.
        var secrets = new MemorySecrets();
        IAuthenticationService mock = new MockAuthenticationProvider(secrets);
        // The usernames "banned" and "offline" are expected to map to the Banned and Unavailable
        // errors.
        Assert.Equal(AuthError.Banned, (await mock.LoginAsync("banned", "banned", null, false)).Error);
        Assert.Equal(AuthError.Unavailable, (await mock.LoginAsync("offline", "x", null, false)).Error);
        // Failed logins must leave no current session behind.
        Assert.Null(mock.Current);
        // The test expects a padded, capitalised " Demo " with password "demo" to sign in.
        Assert.True((await mock.LoginAsync(" Demo ", "demo", null, true)).Success);

        var restored = new MockAuthenticationProvider(secrets);
        await restored.TryRestoreAsync(default);
        Assert.True(restored.Current!.IsMock);
    }

    [Fact]
    public async Task Remote_logs_in_restores_and_hands_out_a_game_code_until_a_401()
    {
        var expired = false;
        // The fake routes on the path and the bearer parameter. Login needs password "pw". Session
        // and game-code need bearer "t1", and game-code also needs expired to be false. Anything
        // else gets a bare 401.
        var http = new FakeHttp(r => (r.RequestUri!.AbsolutePath, r.Headers.Authorization?.Parameter) switch
        {
            ("/api/auth/login", _) when FakeHttp.Body(r).GetProperty("password").GetString() == "pw"
                => FakeHttp.Json(HttpStatusCode.OK, new { accessToken = "t1", username = "ann", expiresAt = Later }),
            ("/api/auth/login", _) => new(HttpStatusCode.Unauthorized),
            ("/api/auth/session", "t1") => FakeHttp.Json(HttpStatusCode.OK, new { username = "ann", expiresAt = Later }),
            ("/api/auth/game-code", "t1") when !expired => FakeHttp.Json(HttpStatusCode.OK, new { code = "c1", expiresAt = Later }),
            _ => new(HttpStatusCode.Unauthorized),
        });
        var secrets = new MemorySecrets();
        // Each call builds a fresh provider over the same http and secrets. This lets a later
        // instance check what an earlier one persisted.
        IAuthenticationService Remote() => new RemoteAuthenticationProvider(http.Client(), secrets, NullLogger<RemoteAuthenticationProvider>.Instance);

        var auth = Remote();
        // The fake answers "bad" with a 401, which the provider reports as InvalidCredentials.
        Assert.Equal(AuthError.InvalidCredentials, (await auth.LoginAsync("ann", "bad", null, true)).Error);
        Assert.True((await auth.LoginAsync(" ann ", "pw", null, true)).Success);
        // The last request body shows that " ann " was sent to the server as "ann".
        Assert.Equal("ann", FakeHttp.Body(http.Requests[^1]).GetProperty("username").GetString());

        var restored = Remote();
        await restored.TryRestoreAsync();
        // The expiry comes from the fake /api/auth/session reply, which is Later.
        Assert.Equal(new AuthSession("ann", Later, false), restored.Current);
        Assert.Equal("c1", await restored.GetGameAuthCodeAsync(default));

        // From now on game-code falls through to 401. The provider is then expected to throw,
        // clear Current and empty the stored secrets.
        expired = true;
        await Assert.ThrowsAsync<InvalidOperationException>(() => restored.GetGameAuthCodeAsync(default));
        Assert.Null(restored.Current);
        Assert.Empty(secrets.Values);
    }

    /// <summary>
    /// A Master server for "ann": code 111111 is right, a device token "dev" is trusted until
    /// deviceUntil, session "s1" gets game codes, "gm" must enrol first, and the two-factor endpoints answer from refusals.
    /// </summary>
    static FakeHttp Master(DateTimeOffset deviceUntil, Dictionary<string, (HttpStatusCode, object)>? totp = null) => new(r =>
    {
        var path = r.RequestUri!.AbsolutePath;
        var body = FakeHttp.Body(r);
        if (path != "/api/launcher/auth-code")
        {
            // Any other path is answered from the totp table. A test that reaches a two-factor
            // endpoint must pass a table containing that path, or the lookup fails.
            var (status, reply) = totp![path];
            return FakeHttp.Json(status, reply);
        }
        // JsonElement.GetProperty throws when a property is absent. The provider's auth-code body
        // must therefore carry username, sessionToken, deviceToken and totp, even when they are
        // null.
        string? Text(string name) => body.GetProperty(name).GetString();
        // User "gm", or the "enrol" session it receives, always gets 403 totp_enroll_required.
        // That session never obtains a game code here.
        if (Text("username") == "gm" || Text("sessionToken") == "enrol")
            return FakeHttp.Json(HttpStatusCode.Forbidden, new { reason = "totp_enroll_required", sessionToken = "enrol" });
        // Exactly one passes: session "s1", device "dev", or totp "111111" matched exactly. A
        // missing totp gives totp_required; any other value gives totp_invalid.
        if (Text("sessionToken") != "s1" && Text("deviceToken") != "dev" && Text("totp") is not "111111")
            return FakeHttp.Json(HttpStatusCode.Unauthorized, new { reason = Text("totp") is null ? "totp_required" : "totp_invalid" });
        // Every success hands back session "s1" and device "dev", trusted until deviceUntil.
        return FakeHttp.Json(HttpStatusCode.OK, new
        {
            code = "game", username = "ann", expiresAt = Later, sessionToken = "s1",
            deviceToken = "dev", deviceExpiresAt = deviceUntil,
        });
    });

    static MasterAuthenticationProvider Provider(FakeHttp http, MemorySecrets secrets, TimeProvider time)
        => new(http.Client(), secrets, time, NullLogger<MasterAuthenticationProvider>.Instance);

    [Fact]
    public async Task Master_asks_for_the_code_then_trusts_the_device_until_it_expires()
    {
        // The clock is frozen at 2029-01-01, so the 30-day device expiry can be crossed with
        // Advance.
        var time = new FakeTimeProvider(new DateTimeOffset(2029, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var until = time.GetUtcNow().AddDays(30);
        var http = Master(until);
        var secrets = new MemorySecrets();
        IAuthenticationService master = Provider(http, secrets, time);

        Assert.Equal(AuthError.TotpRequired, (await master.LoginAsync("ann", "pw", null, false)).Error);
        Assert.Equal(AuthError.TotpInvalid, (await master.LoginAsync("ann", "pw", "000000", false)).Error);
        // The fake compares totp with "111111" exactly. Success here therefore shows that the
        // provider trims " 111111 " before sending it.
        Assert.True((await master.LoginAsync("ann", "pw", " 111111 ", false)).Success);
        Assert.Equal("game", await master.GetGameAuthCodeAsync(default));
        // TrustedUntil reports the deviceExpiresAt from the reply, which is 30 days after the fake
        // start.
        Assert.Equal(until, ((ITwoFactorService)master).TrustedUntil("ann"));

        // The next login sends the stored device token and needs no code.
        Assert.True((await master.LoginAsync("ann", "pw", null, false)).Success);
        // The login succeeded without a code only because the stored "dev" token went into the
        // body.
        Assert.Equal("dev", FakeHttp.Body(http.Requests[^1]).GetProperty("deviceToken").GetString());

        // 31 days is one day past the device expiry. After that, trust is reported as gone,
        // nothing is left in secrets, and the next login sends no "dev" token, so the code is
        // asked for again.
        time.Advance(TimeSpan.FromDays(31));
        Assert.Null(((ITwoFactorService)master).TrustedUntil("ann"));
        Assert.Empty(secrets.Values);
        Assert.Equal(AuthError.TotpRequired, (await master.LoginAsync("ann", "pw", null, false)).Error);
    }

    [Fact]
    public async Task Master_enrolment_session_gets_no_game_code_until_two_factors_are_on()
    {
        // The status says two factors are required but not yet enabled. Confirm returns two
        // recovery codes.
        var http = Master(Later, new()
        {
            ["/api/launcher/totp"] = (HttpStatusCode.OK, new { available = true, enabled = false, required = true }),
            ["/api/launcher/totp/confirm"] = (HttpStatusCode.OK, new { codes = new[] { "r1", "r2" } }),
        });
        var provider = Provider(http, new MemorySecrets(), TimeProvider.System);
        IAuthenticationService master = provider;
        ITwoFactorService twoFactor = provider;

        // The fake answers 403 totp_enroll_required. The provider still reports success, but marks
        // the session as needing enrolment.
        Assert.True((await master.LoginAsync("gm", "pw", null, false)).Success);
        Assert.True(master.Current!.MustEnrollTwoFactor);
        // The enrolment session is refused a game code, with a message containing "obbligatori".
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => master.GetGameAuthCodeAsync(default));
        Assert.Contains("obbligatori", refused.Message);

        // TwoFactorStatus mirrors available, enabled and required, in that order.
        Assert.Equal(new TwoFactorStatus(true, false, true), await twoFactor.GetTwoFactorAsync());
        Assert.Equal(["r1", "r2"], await twoFactor.ConfirmTwoFactorAsync("111111"));
        // Confirmation is sent with the enrolment session token "enrol" that was received at
        // login.
        Assert.Equal("enrol", FakeHttp.Body(http.Requests[^1]).GetProperty("sessionToken").GetString());
        // A successful confirm clears the enrolment flag on the current session.
        Assert.False(master.Current!.MustEnrollTwoFactor);
    }

    [Fact]
    public async Task Master_two_factor_refusals_become_messages_and_a_401_signs_out()
    {
        // Each two-factor endpoint replies with a refusal: a known reason, an unrecognised reason,
        // and a 401.
        var http = Master(Later, new()
        {
            ["/api/launcher/totp/confirm"] = (HttpStatusCode.BadRequest, new { reason = "totp_no_pending" }),
            ["/api/launcher/totp/disable"] = (HttpStatusCode.BadRequest, new { reason = "something_new" }),
            ["/api/launcher/totp/recovery"] = (HttpStatusCode.Unauthorized, new { reason = "expired" }),
        });
        var provider = Provider(http, new MemorySecrets(), TimeProvider.System);
        IAuthenticationService master = provider;
        ITwoFactorService twoFactor = provider;
        // Before any login there is no session, so starting two factors throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => twoFactor.StartTwoFactorAsync());
        Assert.True((await master.LoginAsync("ann", "pw", "111111", false)).Success);

        var pending = await Assert.ThrowsAsync<InvalidOperationException>(() => twoFactor.ConfirmTwoFactorAsync("1"));
        // A known reason is turned into the text given by TwoFactorMessage.
        Assert.Equal(MasterAuthenticationProvider.TwoFactorMessage("totp_no_pending"), pending.Message);
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => twoFactor.DisableTwoFactorAsync("1"));
        // An unrecognised reason yields this fixed text instead of the raw reason.
        Assert.Equal("Dati di accesso non validi", unknown.Message);
        // A 401 from a two-factor endpoint throws and also signs out, leaving Current null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => twoFactor.NewRecoveryCodesAsync("1"));
        Assert.Null(master.Current);
    }
}
