/*
 * GameLauncher with small scripts as the game client: direct start, refusals, the running-client
 * guard, and the Gameforge hand-over of the one-time code on the named pipe.
 */
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RalleDex.Launcher.Core.Auth;
using RalleDex.Launcher.Core.Configuration;
using RalleDex.Launcher.Core.Launch;

namespace RalleDex.Launcher.Core.Tests;

/// <summary>
/// Drives GameLauncher with shell scripts or a copied binary standing in for the game client, so
/// these tests need a Unix system with /bin/sh and /bin/sleep. The scripts write what they received
/// into seen.txt inside the game folder, and the tests read that file back. A TaskCompletionSource
/// fed by Exited turns the exit event into an awaitable exit code, bounded by a timeout. The
/// Gameforge test first signs in through RemoteAuthenticationProvider over a fake HTTP host. It
/// then acts as the client on the launcher's named pipe, sending JSON-RPC calls in order and
/// checking each reply.
/// </summary>
public class LaunchTests
{
    /// <summary>
    /// SignedOut is a mock auth service over empty secrets, used where the launch mode does not
    /// need a session.
    /// </summary>
    static readonly IAuthenticationService SignedOut = new MockAuthenticationProvider(new MemorySecrets());

    /// <summary>A game folder holding an executable script "client.sh".</summary>
    static string GameWith(string script)
    {
        var dir = Temp.Dir();
        var exe = Path.Combine(dir, "client.sh");
        // The shebang makes the kernel run the file with /bin/sh. Without the execute bit set
        // below, the start fails.
        File.WriteAllText(exe, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return dir;
    }

    static GameLauncher Launcher(GameOptions options, IAuthenticationService auth)
        => new(options, new GameProcessGuard(options), auth, NullLogger<GameLauncher>.Instance);

    [Fact]
    public async Task Direct_launch_passes_arguments_in_the_game_folder_and_reports_the_exit_code()
    {
        // The script records its arguments and then its working directory, so the second line of
        // seen.txt shows the process started in the game folder. Exit code 3 must come back
        // through Exited.
        var dir = GameWith("echo \"$@\" > seen.txt; pwd >> seen.txt; exit 3");
        var launcher = Launcher(new() { Executable = "client.sh", Arguments = ["-a", "b c"] }, SignedOut);
        // Exited may fire on another thread. TrySetResult completes the task once, and WaitAsync
        // fails the test after 10 seconds instead of hanging.
        var exited = new TaskCompletionSource<int>();
        launcher.Exited += (_, code) => exited.TrySetResult(code);

        await launcher.LaunchAsync(dir);
        Assert.Equal(3, await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal($"-a b c\n{dir}\n", File.ReadAllText(Path.Combine(dir, "seen.txt")));
        Assert.False(launcher.IsRunning);
    }

    [Fact]
    public async Task Launch_is_refused_without_a_required_file_or_while_a_client_runs_there()
    {
        var dir = GameWith("");
        // RequiredFiles names a file absent from the folder, so LaunchAsync throws instead of
        // starting the script.
        var missing = Launcher(new() { Executable = "client.sh", RequiredFiles = ["data/missing.nos"] }, SignedOut);
        await Assert.ThrowsAsync<LaunchException>(() => missing.LaunchAsync(dir));

        // A real binary, so the running process is named after its file in the game folder.
        File.Copy("/bin/sleep", Path.Combine(dir, "client"));
        File.SetUnixFileMode(Path.Combine(dir, "client"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // Sleep keeps the process alive for 3 seconds, long enough for the second launch attempt
        // below.
        var launcher = Launcher(new() { Executable = "client", Arguments = ["3"] }, SignedOut);
        await launcher.LaunchAsync(dir);
        Assert.True(launcher.IsRunning);
        // A second launch into the same folder while the first client still runs must throw. Its
        // message contains "già avviato".
        var twice = await Assert.ThrowsAsync<LaunchException>(() => launcher.LaunchAsync(dir));
        Assert.Contains("già avviato", twice.Message);
    }

    [Fact]
    public async Task Gameforge_launch_hands_the_code_and_username_over_the_pipe()
    {
        // The script records its arguments and _TNT_CLIENT_APPLICATION_ID, then polls for a "done"
        // file. This keeps the process alive while the test talks on the pipe.
        var dir = GameWith("echo \"$@\" \"$_TNT_CLIENT_APPLICATION_ID\" > seen.txt; while [ ! -e done ]; do sleep 0.1; done");
        // Requests to /api/auth/login get a token and the username "ann". Every other request gets
        // the one-time code, which is what the launcher hands to the client.
        var http = new FakeHttp(r => r.RequestUri!.AbsolutePath == "/api/auth/login"
            ? FakeHttp.Json(HttpStatusCode.OK, new { accessToken = "t", username = "ann", expiresAt = DateTimeOffset.UtcNow.AddHours(1) })
            : FakeHttp.Json(HttpStatusCode.OK, new { code = "one-time", expiresAt = DateTimeOffset.UtcNow.AddMinutes(1) }));
        var auth = new RemoteAuthenticationProvider(http.Client(), new MemorySecrets(), NullLogger<RemoteAuthenticationProvider>.Instance);
        var options = new GameOptions { Executable = "client.sh", Mode = GameLaunchMode.Gameforge, Region = 4, GameforgeAppId = "app" };

        // Before any login, a Gameforge launch must throw.
        await Assert.ThrowsAsync<LaunchException>(() => Launcher(options, auth).LaunchAsync(dir));
        await ((IAuthenticationService)auth).LoginAsync("ann", "pw", null, false);
        var launcher = Launcher(options, auth);
        var exited = new TaskCompletionSource<int>();
        launcher.Exited += (_, code) => exited.TrySetResult(code);
        await launcher.LaunchAsync(dir);

        // The test is the pipe client on the local machine, and the launcher serves
        // GameLauncher.PipeName.
        using var pipe = new NamedPipeClientStream(".", GameLauncher.PipeName, PipeDirection.InOut);
        await pipe.ConnectAsync(5000);
        // Call sends one JSON-RPC 2.0 request and parses a single read of at most 4096 bytes as
        // the whole reply, so each reply must arrive in one message. The reply id must echo the
        // request id.
        async Task<JsonElement> Call(int id, string method, object? parameters = null)
        {
            await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { id, jsonrpc = "2.0", method, @params = parameters }));
            var buffer = new byte[4096];
            var answer = JsonDocument.Parse(buffer.AsMemory(0, await pipe.ReadAsync(buffer))).RootElement;
            Assert.Equal(id, answer.GetProperty("id").GetInt32());
            return answer.GetProperty("result");
        }
        Assert.True((await Call(1, "ClientLibrary.isClientRunning")).GetBoolean());
        Assert.Equal("s-1", (await Call(2, "ClientLibrary.initSession", new { sessionId = "s-1" })).GetString());
        // The first query returns the code. The repeat below gets null, so the code is handed over
        // only once.
        Assert.Equal("one-time", (await Call(3, "ClientLibrary.queryAuthorizationCode")).GetString());
        Assert.Equal(JsonValueKind.Null, (await Call(4, "ClientLibrary.queryAuthorizationCode")).ValueKind);
        // The account name is the username from the login reply.
        Assert.Equal("ann", (await Call(5, "ClientLibrary.queryGameAccountName")).GetString());
        // "gf 4 app" is the argument "gf", then Region 4, then the app id read from the
        // environment variable.
        Assert.Equal("gf 4 app\n", File.ReadAllText(Path.Combine(dir, "seen.txt")));

        // The client exits once the pipe is done: its exit must still reach Exited.
        pipe.Dispose();
        // Creating "done" ends the script's loop, so it exits with code 0. That exit must still
        // reach Exited after the pipe is closed.
        File.WriteAllText(Path.Combine(dir, "done"), "");
        Assert.Equal(0, await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
