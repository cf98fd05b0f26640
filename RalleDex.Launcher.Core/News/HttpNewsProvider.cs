/*
 * Reads the news as a JSON array of NewsItem with one GET. Network and format errors reach the
 * caller, which shows the news as unavailable.
 */
using System.Net.Http.Json;

namespace RalleDex.Launcher.Core.News;

public sealed class HttpNewsProvider(HttpClient http, string url) : INewsProvider
{
    public async Task<IReadOnlyList<NewsItem>> GetNewsAsync(CancellationToken token = default)
        => await http.GetFromJsonAsync<List<NewsItem>>(url, token).ConfigureAwait(false) ?? [];
}
