/*
 * Test helpers: an HttpMessageHandler that answers from a function and records the requests, a
 * file host with range requests, an in-memory secret store, an inline progress and temp folders.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using RalleDex.Launcher.Core.Auth;

namespace RalleDex.Launcher.Core.Tests;

/// <summary>
/// Test doubles that stand in for the network, the secret store, progress reporting and temp
/// folders. FakeHttp hands each request to a supplied function and keeps every request in Requests,
/// so tests can check both the reply and what was asked. Its Files factory builds such a function
/// over a path-to-bytes map and serves ranged reads. Manifest and Sha build manifests whose hashes
/// match those bytes. MemorySecrets keeps secrets in a dictionary. Inline calls its action
/// synchronously, on the reporting thread, so tests see each progress value at once.
/// </summary>
sealed class FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Requests.Add(request);
        // The content is buffered before the answer function runs, so Body can still read it after
        // the send.
        if (request.Content is not null) await request.Content.LoadIntoBufferAsync(token);
        return answer(request);
    }

    /// <summary>
    /// Tests can pass relative URIs such as "news". Every request reaches this handler whatever the
    /// host.
    /// </summary>
    public HttpClient Client() => new(this) { BaseAddress = new Uri("http://127.0.0.1/") };

    public static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status) { Content = JsonContent.Create(body) };

    /// <summary>
    /// Body parses the recorded request body as JSON. It blocks on Result, which the buffering in
    /// SendAsync keeps short.
    /// </summary>
    public static JsonElement Body(HttpRequestMessage request)
        => JsonDocument.Parse(request.Content!.ReadAsStringAsync().Result).RootElement;

    /// <summary>Serves the files by URL path, honouring "Range: bytes=N-" with a 206.</summary>
    public static FakeHttp Files(Dictionary<string, byte[]> files) => new(r =>
    {
        if (!files.TryGetValue(r.RequestUri!.AbsolutePath, out var data)) return new(HttpStatusCode.NotFound);
        // Only the start of the first range is used and any end is ignored. For "bytes=4-" on 10
        // bytes, the reply is 206 with bytes 4..9 and Content-Range 4-9/10. Without a Range
        // header, `from` is 0 and the whole file comes back with 200.
        var from = r.Headers.Range?.Ranges.First().From ?? 0;
        var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(data[(int)from..])
        };
        if (from > 0) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, data.Length - 1, data.Length);
        return response;
    });

    /// <summary>
    /// Sha gives lowercase hex, the form the parser test expects hashes to be normalised to.
    /// </summary>
    public static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>A manifest of schema 1 listing the files under their paths.</summary>
    public static byte[] Manifest(string version, Dictionary<string, byte[]> files) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        schemaVersion = 1,
        version,
        files = files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = Sha(f.Value) })
    });
}

sealed class MemorySecrets : ISecretStore
{
    public Dictionary<string, string> Values { get; } = [];
    public string? Read(string name) => Values.GetValueOrDefault(name);
    public void Write(string name, string value) => Values[name] = value;
    public void Delete(string name) => Values.Remove(name);
}

sealed class Inline<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

static class Temp
{
    /// <summary>
    /// Each call creates a new, uniquely named directory. Nothing here deletes it.
    /// </summary>
    public static string Dir() => Directory.CreateTempSubdirectory("ralledex-").FullName;
}
