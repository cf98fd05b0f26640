/*
 * Development news provider: a few fixed items, so the news list can be tried without a server.
 */
namespace RalleDex.Launcher.Core.News;

public sealed class MockNewsProvider : INewsProvider
{
    public Task<IReadOnlyList<NewsItem>> GetNewsAsync(CancellationToken token = default)
        => Task.FromResult<IReadOnlyList<NewsItem>>(
        [
            new("Benvenuto nel launcher", new DateTimeOffset(2026, 8, 1, 12, 0, 0, TimeSpan.Zero),
                "Notizie di prova del provider Mock."),
            new("Manutenzione programmata", new DateTimeOffset(2026, 7, 28, 9, 0, 0, TimeSpan.Zero),
                "Il server resterà fermo un'ora per aggiornamenti."),
        ]);
}
