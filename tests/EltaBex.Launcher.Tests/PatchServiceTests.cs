/*
 * Runs PatchService.RunAsync end to end against FakePatchServer, an in-memory HttpMessageHandler,
 * and a fresh temporary game folder per test. Publish zips the test files into the server's packs
 * and returns a manifest with a bundle entry and a new version. Run fills in generatedPacks from
 * the packs as they are at that moment, serves the manifest, and uses a zero delay so retries do
 * not wait. Every progress report is kept in `reports`, and the asserts check files, results, the
 * exact request sequence and progress stages.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using EltaBex.Launcher.Services;
using Xunit;

namespace EltaBex.Launcher.Tests;

public sealed class PatchServiceTests : IDisposable
{
    readonly TempFolder game = new();
    readonly FakePatchServer server = new();
    readonly List<PatchProgress> reports = [];

    /// <summary>
    /// Only the game folder needs disposing; the fake server holds no resources.
    /// </summary>
    public void Dispose() => game.Dispose();

    [Fact]
    public async Task UpdateJob_ReplacesOutdatedAndMissingFiles_KeepsCurrentOnes_DeletesRemoved_ThroughOneBundleRequest()
    {
        game.File("system/l2.exe", "old exe");
        var current = game.File("data/current.dat", "current");
        // The old timestamp shows that a file matching the manifest is not rewritten.
        File.SetLastWriteTimeUtc(current, new DateTime(2001, 1, 1));
        var removed = game.File("old.dat", "gone");
        // data.zip is published but should never be requested, because data/current.dat already
        // matches its size and hash.
        var manifest = Publish(("system/l2.exe", "new exe", "system.zip"), ("system/new.dat", "new data", "system.zip"),
            ("readme.txt", "read me", "root.zip"), ("data/current.dat", "current", "data.zip"));
        manifest["removed"] = new JsonArray("old.dat");

        // As MainWindow calls it.
        var result = await Run(manifest, new PatchService(server.Client(), null));

        Assert.Equal(("new exe", "new data", "read me"), (Read("system/l2.exe"), Read("system/new.dat"), Read("readme.txt")));
        Assert.Equal(new DateTime(2001, 1, 1), File.GetLastWriteTimeUtc(current));
        Assert.False(File.Exists(removed));
        // Four files are checked, and the two packs downloaded are system.zip and root.zip.
        Assert.Equal((manifest["version"]!.GetValue<string>(), 4, 2), (result.Version, result.CheckedFiles, result.DownloadedPacks));
        // Both needed packs arrive in one bundle request, in the order they were published, with
        // no per-pack request.
        Assert.Equal(["/manifest.json", "/bundle?pack=system.zip&pack=root.zip"], server.Requests.Select(r => r.Uri.PathAndQuery));
        Assert.Equal("done", reports[^1].Stage);
    }

    [Fact]
    public async Task BundleWithoutHeader_FallsBackToPackByPack()
    {
        // The bundle request still gets 200 but without the protocol header.
        server.BundleHeader = false;
        var result = await Run(Publish(("system/l2.exe", "exe", "system.zip"), ("readme.txt", "read me", "root.zip")));

        Assert.Equal(2, result.DownloadedPacks);
        Assert.Equal(("exe", "read me"), (Read("system/l2.exe"), Read("readme.txt")));
        // After the refused bundle, each pack is fetched on its own from /packages/.
        Assert.Equal(["/manifest.json", "/bundle?pack=system.zip&pack=root.zip", "/packages/system.zip", "/packages/root.zip"], server.Requests.Select(r => r.Uri.PathAndQuery));
    }

    [Fact]
    public async Task BundleCutShort_IsResumedWithRange_AndItsCacheFileIsGoneAfterSuccess()
    {
        // The padding makes the bundle longer than the 100-byte cut, so a second request is
        // needed.
        var manifest = Publish(("system/l2.exe", "exe " + new string('x', 4000), "system.zip"), ("readme.txt", "read me", "root.zip"));
        server.CutBundleAt = 100;

        await Run(manifest);

        Assert.Equal(("exe " + new string('x', 4000), "read me"), (Read("system/l2.exe"), Read("readme.txt")));
        var bundle = server.Requests.Where(r => r.Uri.PathAndQuery.StartsWith("/bundle")).ToArray();
        // The first request asks for everything, and the second resumes from byte 100.
        Assert.Equal(new long?[] { null, 100 }, bundle.Select(r => r.RangeFrom));
        Assert.Contains(reports, r => r.Stage == "retry");
        // The bundle carries every published pack, so its length is the sum of their sizes.
        var length = server.Packs.Values.Sum(p => (long)p.Length);
        // Recomputes the cache name as lowercase SHA-256 hex of the request URI, the version and
        // the length, to find the .part file on disk.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bundle[0].Uri.AbsoluteUri + manifest["version"]!.GetValue<string>() + length))).ToLowerInvariant();
        // After a successful run the cache file no longer exists.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "EltaBexWpf", "bundles", key + ".part")));
    }

    [Fact]
    public async Task TemporaryStatus_IsRetried_OtherStatusFailsAtOnce()
    {
        var manifest = Publish(("readme.txt", "read me", "root.zip"));
        // The queued status answers the next request, which is the manifest, and the request after
        // it is served normally.
        server.Statuses.Enqueue(HttpStatusCode.ServiceUnavailable);
        await Run(manifest);
        Assert.Equal("read me", Read("readme.txt"));
        Assert.Contains(reports, r => r.Stage == "retry");

        // Clearing the request log here lets the single-request assert count only the second run.
        server.Requests.Clear();
        server.Statuses.Enqueue(HttpStatusCode.NotFound);
        // A 404 is not retried, so the run fails on the manifest request alone.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => Run(manifest));
        Assert.Contains("404", error.Message);
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task Cancellation_LeavesTheFilesUntouched()
    {
        game.File("system/l2.exe", "old exe");
        var manifest = Publish(("system/l2.exe", "new exe", "system.zip"), ("readme.txt", "read me", "root.zip"));
        // Without the bundle, packs go through /packages/, where OnPack cancels the token on the
        // first pack request.
        manifest.Remove("bundle");
        manifest["removed"] = new JsonArray("old.dat");
        game.File("old.dat", "kept");
        using var cancellation = new CancellationTokenSource();
        server.OnPack = cancellation.Cancel;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run(manifest, token: cancellation.Token));

        // Nothing is applied: the old exe stays, readme.txt is not created, and old.dat is not
        // removed.
        Assert.Equal(("old exe", false, "kept"), (Read("system/l2.exe"), File.Exists(Path.Combine(game.Path, "readme.txt")), Read("old.dat")));
    }

    [Theory]
    [InlineData("escape", "Caminho inválido")]
    [InlineData("removed", "também consta em removed")]
    [InlineData("no pack", "não possui pacote")]
    [InlineData("zip entry", "Entrada ZIP incompatível")]
    [InlineData("pack length", "Tamanho do pacote diferente")]
    public async Task Refuses(string fault, string message)
    {
        // Each case builds its own fault into an otherwise valid two-file manifest.
        var manifest = Publish(("a.txt", "a", fault == "no pack" ? null : "root.zip"), (fault == "escape" ? "../outside.txt" : "b.txt", "b", "root.zip"));
        // "A.txt" differs from the listed "a.txt" only in case, and it is still refused.
        if (fault == "removed") manifest["removed"] = new JsonArray("A.txt");
        // The pack contains an entry that the manifest does not list.
        if (fault == "zip entry") server.Packs["root.zip"] = Zip(("a.txt", "a"), ("b.txt", "b"), ("extra.dll", "c"));
        if (fault == "pack length")
        {
            manifest.Remove("bundle");
            // The size announced for the pack is one byte too large. Because the bundle is
            // removed, the pack is fetched alone and compared with that size.
            manifest["generatedPacks"] = new JsonArray(new JsonObject { ["name"] = "root.zip", ["totalBytes"] = server.Packs["root.zip"].Length + 1 });
        }

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Run(manifest));

        Assert.Contains(message, error.Message);
        // A refused update leaves the game folder completely empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(game.Path));
    }

    string Read(string name) => File.ReadAllText(Path.Combine(game.Path, name));

    /// <summary>Packs the files into the server's packs and returns their manifest, with a bundle and a fresh version.</summary>
    JsonObject Publish(params (string Name, string Text, string? Pack)[] files)
    {
        // Files without a pack stay in the manifest but are placed in no ZIP.
        foreach (var pack in files.Where(f => f.Pack != null).GroupBy(f => f.Pack!))
            server.Packs[pack.Key] = Zip(pack.Select(f => (f.Name, f.Text)).ToArray());
        // The GUID version makes each publish unique, so cache names in the shared temp folder
        // never match across runs.
        return new JsonObject
        {
            ["version"] = Guid.NewGuid().ToString("N"),
            ["files"] = new JsonObject(files.Select(f => KeyValuePair.Create(f.Name, (JsonNode?)new JsonObject
            {
                // The hash is SHA-1 of the UTF-8 text in upper-case hex, and the size counts UTF-8
                // bytes.
                ["sha1"] = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(f.Text))),
                ["size"] = Encoding.UTF8.GetByteCount(f.Text),
                ["pack"] = f.Pack,
            }))),
            ["removed"] = new JsonArray(),
            ["bundle"] = new JsonObject { ["protocol"] = "eltabex-bundle-1", ["url"] = "bundle" },
        };
    }

    /// <summary>Serves the manifest, listing the server's packs as they are now unless the test set them.</summary>
    Task<PatchResult> Run(JsonObject manifest, PatchService? service = null, CancellationToken token = default)
    {
        // ??= keeps a generatedPacks list that a test has set itself, such as the wrong size in
        // Refuses.
        manifest["generatedPacks"] ??= new JsonArray(server.Packs.Select(p => (JsonNode)new JsonObject { ["name"] = p.Key, ["totalBytes"] = p.Value.Length }).ToArray());
        server.Manifest = manifest.ToJsonString();
        service ??= new PatchService(server.Client(), (_, _) => Task.CompletedTask);
        // The manifest URL's host and path are what FakePatchServer matches on.
        return service.RunAsync(new PatchOptions { ManifestUrl = "http://patch.test/manifest.json" }, game.Path, new Recorder(reports), token);
    }

    static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        // Each writer closes its entry before the next is created, and the archive is disposed
        // before ToArray, so the central directory is in the bytes returned.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        return memory.ToArray();
    }

    sealed class Recorder(List<PatchProgress> reports) : IProgress<PatchProgress>
    {
        /// <summary>
        /// Report runs on whichever thread the service is on, so adds to the shared list are
        /// serialised.
        /// </summary>
        public void Report(PatchProgress value) { lock (reports) reports.Add(value); }
    }
}

/// <summary>
/// The patch server inside the test: the manifest, /packages/{pack} and /bundle?pack=…, with Range
/// answered by 206, and a 404 for anything else.
/// </summary>
sealed class FakePatchServer : HttpMessageHandler
{
    /// <summary>
    /// Serialised at Run, so later edits to the JsonObject are not seen by the server.
    /// </summary>
    public string Manifest = "";
    public readonly Dictionary<string, byte[]> Packs = [];
    /// <summary>
    /// Each queued status answers one request, whatever its path, before any normal serving.
    /// </summary>
    public readonly Queue<HttpStatusCode> Statuses = new();
    /// <summary>
    /// Every request is logged first, including ones answered with a queued status or 404.
    /// </summary>
    public readonly List<(Uri Uri, long? RangeFrom)> Requests = [];
    public bool BundleHeader = true;
    /// <summary>The first bundle answer ends after this many bytes.</summary>
    public int CutBundleAt = -1;
    public Action? OnPack;

    /// <summary>
    /// false leaves the handler undisposed when the client is disposed, so the same server outlives
    /// clients.
    /// </summary>
    public HttpClient Client() => new(this, false);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var uri = request.RequestUri!;
        // Only a single range with a start is expected; a missing header gives null.
        var from = request.Headers.Range?.Ranges.Single().From;
        Requests.Add((uri, from));
        if (Statuses.TryDequeue(out var status)) return Task.FromResult(new HttpResponseMessage(status));
        var bundle = uri.AbsolutePath == "/bundle";
        // The callback fires before the pack is served, so a cancellation it triggers lands while
        // the download is in flight.
        if (uri.AbsolutePath.StartsWith("/packages/")) OnPack?.Invoke();
        // A bundle body is the requested packs concatenated in query order.
        var body = uri.AbsolutePath == "/manifest.json" ? Encoding.UTF8.GetBytes(Manifest)
            : bundle ? uri.Query.TrimStart('?').Split('&').SelectMany(p => Packs[Uri.UnescapeDataString(p["pack=".Length..])]).ToArray()
            : Packs.GetValueOrDefault(Uri.UnescapeDataString(uri.AbsolutePath.Replace("/packages/", "")));
        if (body == null) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        // A Range start slices the body, so a resumed request gets only the remaining bytes.
        body = body[(int)(from ?? 0)..];
        // The cut applies once and resets itself, so the resumed request is served in full.
        if (bundle && CutBundleAt >= 0) (body, CutBundleAt) = (body[..CutBundleAt], -1);
        // A lifted nullable comparison: no Range gives 200, and a start above zero gives 206.
        var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        if (bundle && BundleHeader) response.Headers.Add("X-EltaBex-Bundle", "eltabex-bundle-1");
        return Task.FromResult(response);
    }
}
