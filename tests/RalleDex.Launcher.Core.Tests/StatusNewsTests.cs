/*
 * The HTTP status provider's reading of replies and failures, and both news providers.
 */
using System.Net;
using System.Net.Sockets;
using RalleDex.Launcher.Core.News;
using RalleDex.Launcher.Core.Status;

namespace RalleDex.Launcher.Core.Tests;

/// <summary>
/// Tests HttpServerStatusProvider, the HTTP news provider and the two mock providers. Each status
/// case answers every request with one status code and body, and checks the resulting state and
/// player count. A refused connection is staged on a port that is free but not listening. The news
/// test checks how a JSON array maps to NewsItem and that a non-JSON reply raises JsonException
/// instead of returning an empty list.
/// </summary>
public class StatusNewsTests
{
    /// <summary>
    /// The cases: "Online" with 42 players; a 503 maintenance reply; an "ok" status with 0
    /// channels, read as Offline with players taken from "connected"; a 503 claiming "online", read
    /// as Unknown; and an empty 500, also Unknown.
    /// </summary>
    [Theory]
    [InlineData(200, """{"status":"Online","playersOnline":42}""", ServerState.Online, 42)]
    [InlineData(503, """{"status":"maintenance","message":"Torniamo presto"}""", ServerState.Maintenance, null)]
    [InlineData(200, """{"status":"ok","channels":0,"connected":7}""", ServerState.Offline, 7)]
    [InlineData(503, """{"status":"online"}""", ServerState.Unknown, null)]
    [InlineData(500, "", ServerState.Unknown, null)]
    public async Task Status_reads_state_and_players(int code, string body, ServerState state, int? players)
    {
        var http = new FakeHttp(_ => new((HttpStatusCode)code) { Content = new StringContent(body) });
        // "api/status" is resolved against the fake client's base address.
        var status = await new HttpServerStatusProvider(http.Client(), "api/status").GetStatusAsync(default);
        Assert.Equal((state, players), (status.State, status.PlayersOnline));
        Assert.False(status.IsMock);
    }

    [Fact]
    public async Task Status_of_a_refused_connection_is_offline()
    {
        // Port 0 lets the system pick a free port. Stopping the listener leaves nothing there, so
        // the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var status = await new HttpServerStatusProvider(new HttpClient(), $"http://127.0.0.1:{port}/status").GetStatusAsync(default);
        // A refused connection is Offline, while the error replies above give Unknown.
        Assert.Equal(ServerState.Offline, status.State);
        // Only the mock provider sets IsMock.
        Assert.True((await new MockServerStatusProvider().GetStatusAsync()).IsMock);
    }

    [Fact]
    public async Task News_come_from_json_or_the_mock()
    {
        var http = new FakeHttp(_ => new(HttpStatusCode.OK)
        {
            Content = new StringContent("""[{"title":"Patch","date":"2026-08-01T10:00:00Z","text":"Novità","link":"https://example.org/n/1"}]""",
                System.Text.Encoding.UTF8, "application/json")
        });
        // The one array entry maps title, date, text and link onto a single NewsItem.
        var item = Assert.Single(await new HttpNewsProvider(http.Client(), "news").GetNewsAsync());
        Assert.Equal(new NewsItem("Patch", new DateTimeOffset(2026, 8, 1, 10, 0, 0, TimeSpan.Zero), "Novità", new Uri("https://example.org/n/1")), item);

        var html = new FakeHttp(_ => new(HttpStatusCode.OK) { Content = new StringContent("<html/>", System.Text.Encoding.UTF8, "text/html") });
        await Assert.ThrowsAsync<System.Text.Json.JsonException>(() => new HttpNewsProvider(html.Client(), "news").GetNewsAsync());

        // The mock provider always has news to show.
        Assert.NotEmpty(await new MockNewsProvider().GetNewsAsync());
    }
}
