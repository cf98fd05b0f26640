/*
 * Versions, the manifest parser, the resuming downloader, the game patcher and the launcher's
 * self-update, against an in-memory file host.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using RalleDex.Launcher.Core.Configuration;
using RalleDex.Launcher.Core.Patching;

namespace RalleDex.Launcher.Core.Tests;

/// <summary>
/// Tests the patching layer against FakeHttp.Files, an in-memory host where every manifest is built
/// from the same bytes it serves, so the hashes always match. Host wires a PatchService and its
/// FileDownloader to one fake, whose Requests list shows exactly which files and ranges were
/// fetched. The tests cover version ordering, manifest parsing and refusal, resume and retry in the
/// downloader, and full install, incremental update, repair, cancel and resume. Each test works in
/// its own temp folder, and several reuse one folder across runs to check what a later run keeps or
/// fetches. A final test covers the launcher's self-update.
/// </summary>
public class PatchingTests
{
    /// <summary>
    /// RetryBaseDelayMilliseconds of 1 keeps retries instant. Files are served under "/files/" even
    /// though FilesBaseUrl has no trailing slash, and the host tests still find them.
    /// </summary>
    static readonly PatchOptions Options = new()
    {
        ManifestUrl = "http://127.0.0.1/manifest.json",
        FilesBaseUrl = "http://127.0.0.1/files",
        LauncherManifestUrl = "http://127.0.0.1/launcher/manifest.json",
        RetryBaseDelayMilliseconds = 1,
    };

    static FileDownloader Downloader(FakeHttp http) => new(http.Client(), Options, NullLogger<FileDownloader>.Instance);

    /// <summary>A host with the game's manifest at /manifest.json and its files under /files/.</summary>
    static (FakeHttp Http, PatchService Patcher) Host(string version, Dictionary<string, byte[]> game)
    {
        // Each game path is prefixed with "/files/". The manifest is built from the same map, so
        // the sizes and hashes it lists are the served bytes.
        var served = game.ToDictionary(f => "/files/" + f.Key, f => f.Value);
        served["/manifest.json"] = FakeHttp.Manifest(version, game);
        var http = FakeHttp.Files(served);
        return (http, new PatchService(http.Client(), Options, Downloader(http), NullLogger<PatchService>.Instance));
    }

    /// <summary>
    /// Bytes repeats the text, for example Bytes("x", 10) gives ten bytes of "x".
    /// </summary>
    static byte[] Bytes(string text, int repeat = 1) => Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(text, repeat)));

    [Theory]
    [InlineData("2.4", "2.4.0.0", 0)]
    [InlineData("2.4.0", "2.4.0-italian.1", 1)]
    [InlineData("2.4.0-italian.2", "2.4.0-italian.10", 1)]
    [InlineData("2.3.9", "2.4.0-italian.1", -1)]
    public void Compare_orders_base_then_patch(string a, string b, int sign)
    {
        Assert.Equal(sign, Math.Sign(GameVersion.Compare(a, b)));
        // A single-number version such as "2" is rejected with FormatException.
        Assert.Throws<FormatException>(() => GameVersion.Compare(a, "2"));
    }

    [Fact]
    public void Parse_reads_a_good_manifest()
    {
        // The file entry uses a backslash path and an uppercase hash.
        var json = """{"schemaVersion":1,"version":"2.4.0-italian.1","mandatory":true,"files":[{"path":"data\\a.bin","size":3,"sha256":"ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789"}]}""";
        var manifest = ManifestParser.Parse(Encoding.UTF8.GetBytes(json), 10);
        Assert.Equal("2.4.0-italian.1", manifest.Version);
        Assert.True(manifest.Mandatory);
        // The parsed entry must use a forward slash and a lowercase hash.
        Assert.Equal(new ManifestFile("data/a.bin", 3, "abcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789"),
            Assert.Single(manifest.Files));
    }

    /// <summary>
    /// The cases are: drive-absolute, drive-relative, rooted and UNC paths; a path climbing out
    /// through ".."; two paths differing only by separator and case, which must count as
    /// duplicates; a non-hex hash; and an unknown schema.
    /// </summary>
    [Theory]
    [InlineData(1, "C:\\x.exe", "", "non ammesso")]
    [InlineData(1, "C:x", "", "non ammesso")]
    [InlineData(1, "/x", "", "non ammesso")]
    [InlineData(1, "\\\\server\\x", "", "non ammesso")]
    [InlineData(1, "a/../../x", "", "non ammesso")]
    [InlineData(1, "a/b", "a\\B", "duplicato")]
    [InlineData(1, "a", "", "SHA-256")]
    [InlineData(2, "a", "", "schema")]
    public void Parse_refuses_bad_manifests(int schema, string path, string second, string message)
    {
        var hash = new string('0', 64);
        // Serialize quotes the path and escapes its backslashes. Only the "SHA-256" case gets the
        // bad hash "xyz".
        var files = $$"""{"path":{{System.Text.Json.JsonSerializer.Serialize(path)}},"size":1,"sha256":"{{(message == "SHA-256" ? "xyz" : hash)}}"}""";
        if (second != "") files += $$""",{"path":{{System.Text.Json.JsonSerializer.Serialize(second)}},"size":1,"sha256":"{{hash}}"}""";
        var json = $$"""{"schemaVersion":{{schema}},"version":"1.0","files":[{{files}}]}""";
        var error = Assert.Throws<ManifestException>(() => ManifestParser.Parse(Encoding.UTF8.GetBytes(json), 10));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task Download_resumes_from_206_retries_bad_checksum_from_zero_and_stops_on_404()
    {
        var data = Bytes("0123456789");
        var dir = Temp.Dir();
        var part = Path.Combine(dir, "a.part");
        var http = FakeHttp.Files(new() { ["/a"] = data });
        // total starts at the 4 bytes already in the part file. The callback adds the newly
        // written bytes, so ending at 10 means only 6 were fetched and counted.
        long total = 4;
        File.WriteAllBytes(part, data[..4]);
        await Downloader(http).DownloadAsync(new Uri("http://127.0.0.1/a"), part, 10, FakeHttp.Sha(data), n => total += n, default);
        Assert.Equal(data, File.ReadAllBytes(part));
        Assert.Equal(10, total);
        // The first request must ask for bytes from offset 4, the length of the existing part
        // file.
        Assert.Equal(4, http.Requests[0].Headers.Range!.Ranges.First().From);

        // A full-size file with the wrong bytes is discarded and fetched again without a Range.
        File.WriteAllBytes(part, Bytes("x", 10));
        http.Requests.Clear();
        await Downloader(http).DownloadAsync(new Uri("http://127.0.0.1/a"), part, 10, FakeHttp.Sha(data), _ => { }, default);
        Assert.Equal(data, File.ReadAllBytes(part));
        // Exactly one request with no Range: the wrong full-size file was not resumed, and the
        // fresh download succeeded on the first try.
        Assert.Null(Assert.Single(http.Requests).Headers.Range);

        http.Requests.Clear();
        await Assert.ThrowsAsync<PermanentDownloadException>(() => Downloader(http).DownloadAsync(
            new Uri("http://127.0.0.1/missing"), Path.Combine(dir, "b.part"), 1, FakeHttp.Sha([1]), _ => { }, default));
        // A 404 throws PermanentDownloadException after a single request, with no retries.
        Assert.Single(http.Requests);
    }

    [Fact]
    public async Task Fresh_install_writes_files_and_records_the_version()
    {
        var dir = Temp.Dir();
        var (_, patcher) = Host("1.0", new() { ["a.bin"] = Bytes("a"), ["data/b.bin"] = Bytes("bb") });
        var check = await patcher.CheckAsync(dir);
        // For two files of 1 and 2 bytes, the check reports no installed version, 2 files, 3
        // bytes, and an update available.
        Assert.Equal((null, 2, 3L, true), (check.InstalledVersion, check.FilesToDownload, check.BytesToDownload, check.UpdateAvailable));

        var phases = new List<PatchPhase>();
        // Inline records each phase as it is reported, and the last one must be Done.
        var result = await patcher.UpdateAsync(dir, false, new Inline<PatchProgress>(p => phases.Add(p.Phase)), default);
        Assert.Equal(new PatchResult("1.0", 2, 3), result);
        Assert.Equal("bb", File.ReadAllText(Path.Combine(dir, "data", "b.bin")));
        // The installed version is read back from the folder, and the next check finds nothing to
        // do.
        Assert.Equal("1.0", PatchService.InstalledVersion(dir));
        Assert.Equal(PatchPhase.Done, phases[^1]);
        Assert.False((await patcher.CheckAsync(dir)).UpdateAvailable);
    }

    [Fact]
    public async Task Update_downloads_only_the_changed_file_and_repair_finds_a_corrupted_one()
    {
        var dir = Temp.Dir();
        await Host("1.0", new() { ["a.bin"] = Bytes("a"), ["b.bin"] = Bytes("b") }).Patcher.UpdateAsync(dir, false, null, default);

        // Version 1.1 changes only b.bin, to another 1-byte content. The update fetches that
        // single file and 1 byte, and it is the last request.
        var (http, patcher) = Host("1.1", new() { ["a.bin"] = Bytes("a"), ["b.bin"] = Bytes("c") });
        Assert.Equal(new PatchResult("1.1", 1, 1), await patcher.UpdateAsync(dir, false, null, default));
        Assert.Equal("/files/b.bin", http.Requests[^1].RequestUri!.AbsolutePath);
        Assert.Equal("c", File.ReadAllText(Path.Combine(dir, "b.bin")));

        // Same version, same size: only a repair hashes the file and notices it.
        File.WriteAllText(Path.Combine(dir, "a.bin"), "z");
        // A normal update fixes nothing here, a repair fixes one file, and a second repair finds
        // nothing left.
        Assert.Equal(0, (await patcher.UpdateAsync(dir, false, null, default)).FilesUpdated);
        Assert.Equal(1, (await patcher.UpdateAsync(dir, true, null, default)).FilesUpdated);
        Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "a.bin")));
        Assert.Equal(0, (await patcher.UpdateAsync(dir, true, null, default)).FilesUpdated);
    }

    [Fact]
    public async Task A_cancelled_download_is_resumed_by_the_next_run()
    {
        var dir = Temp.Dir();
        // 16 characters times 10,000 gives 160,000 bytes, so the download spans several progress
        // reports.
        var big = Bytes("0123456789abcdef", 10_000);
        var (http, patcher) = Host("1.0", new() { ["big.bin"] = big });
        using var cancel = new CancellationTokenSource();
        // Cancelling on the first report with bytes done aborts the run. ThrowsAnyAsync also
        // accepts subclasses such as TaskCanceledException. No version is recorded afterwards.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => patcher.UpdateAsync(dir, false,
            new Inline<PatchProgress>(p => { if (p.DoneBytes > 0) cancel.Cancel(); }), cancel.Token));
        Assert.Null(PatchService.InstalledVersion(dir));

        long firstDone = -1;
        // firstDone captures the byte count of the first Downloading report in the second run.
        await patcher.UpdateAsync(dir, false, new Inline<PatchProgress>(p => { if (firstDone < 0 && p.Phase == PatchPhase.Downloading) firstDone = p.DoneBytes; }), default);
        var resumedFrom = http.Requests[^1].Headers.Range!.Ranges.First().From;
        Assert.True(resumedFrom > 0);
        // The resumed Range start must equal the count reported first, so progress begins from the
        // kept partial bytes and not from zero.
        Assert.Equal(resumedFrom, firstDone);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "big.bin")));
    }

    [Fact]
    public void InstalledVersion_ignores_bad_text()
    {
        var dir = Temp.Dir();
        // The version is kept in .ralledex-version. Unparsable text yields null rather than an
        // exception.
        File.WriteAllText(Path.Combine(dir, ".ralledex-version"), "not a version");
        Assert.Null(PatchService.InstalledVersion(dir));
    }

    [Fact]
    public async Task Launcher_update_swaps_the_exe_and_keeps_the_old_one_aside()
    {
        var dir = Temp.Dir();
        var exe = Path.Combine(dir, "Launcher.exe");
        File.WriteAllText(exe, "old");
        var launcher = new Dictionary<string, byte[]> { ["Launcher.exe"] = Bytes("new") };
        // The launcher's executable is served beside its manifest, under /launcher/.
        var http = FakeHttp.Files(new()
        {
            ["/launcher/manifest.json"] = FakeHttp.Manifest("1.2.0", launcher),
            ["/launcher/Launcher.exe"] = launcher["Launcher.exe"],
        });
        var updater = new LauncherUpdater(http.Client(), Options, Downloader(http), NullLogger<LauncherUpdater>.Instance);

        // CheckAsync returns null when the running version equals the manifest's, and returns the
        // manifest for the older 1.1.9.
        Assert.Null(await updater.CheckAsync("1.2.0"));
        var manifest = await updater.CheckAsync("1.1.9");
        await updater.UpdateAsync(manifest!, exe);
        Assert.Equal("new", File.ReadAllText(exe));
        // The update writes the new executable in place and keeps the previous bytes in
        // Launcher.exe.old.
        Assert.Equal("old", File.ReadAllText(exe + ".old"));
    }
}
