/*
 * STAND-IN for the game client, not the real game. It prints the arguments and the working
 * folder it was started with; started with "gf <region>" it reads _TNT_SESSION_ID, connects to the
 * launcher's pipe GameforgeClientJSONRPC, makes the four ClientLibrary calls and prints the
 * answers, then exits with code 0.
 */
using System.IO.Pipes;
using System.Text.Json;

Console.WriteLine($"Argomenti: {string.Join(' ', args)}");
Console.WriteLine($"Cartella: {Environment.CurrentDirectory}");
if (args is ["gf", ..])
{
    var session = Environment.GetEnvironmentVariable("_TNT_SESSION_ID");
    Console.WriteLine($"Sessione: {session}, applicazione: {Environment.GetEnvironmentVariable("_TNT_CLIENT_APPLICATION_ID")}");
    using var pipe = new NamedPipeClientStream(".", "GameforgeClientJSONRPC", PipeDirection.InOut);
    pipe.Connect(10_000);
    var id = 0;
    foreach (var (method, parameters) in new (string, object?)[]
    {
        ("ClientLibrary.isClientRunning", null),
        ("ClientLibrary.initSession", new { sessionId = session }),
        ("ClientLibrary.queryAuthorizationCode", null),
        ("ClientLibrary.queryGameAccountName", null),
    })
    {
        pipe.Write(JsonSerializer.SerializeToUtf8Bytes(new { id = ++id, jsonrpc = "2.0", method, @params = parameters }));
        var buffer = new byte[4096];
        var answer = JsonDocument.Parse(buffer.AsMemory(0, pipe.Read(buffer)));
        Console.WriteLine($"{method} -> {answer.RootElement.GetProperty("result")}");
    }
}
return 0;
