/*
 * Contract for fetching news items as a read-only list, cancellable through the token.
 */
namespace RalleDex.Launcher.Core.News;

public interface INewsProvider
{
    Task<IReadOnlyList<NewsItem>> GetNewsAsync(CancellationToken token = default);
}
