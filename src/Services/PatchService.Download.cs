/*
 * Downloads patch packs over HTTP and retries when the failure allows it. WithRetryAsync repeats a
 * single GET for transient failures and temporary status codes. DownloadGroupedAsync fetches many
 * small packs in one bundle request per group, resumes a broken body with a Range request from a
 * cache file, then cuts the cached bytes back into one ZIP per pack for validated extraction. Both
 * loops use Transient to decide which failures earn another attempt, and RetryDelayAsync for the
 * wait and the "retry" progress report. The grouped download stops early, with no error, when the
 * server does not answer with the bundle protocol.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;

namespace EltaBex.Launcher.Services;

public sealed partial class PatchService
{
    /// <summary>
    /// Counts every attempt, the first one included, so there are at most four waits.
    /// </summary>
    private const int RetryAttempts = 5;
    /// <summary>
    /// Must match both the manifest's bundle protocol and the X-EltaBex-Bundle response header, or
    /// the grouped path is skipped.
    /// </summary>
    private const string BundleProtocol = "eltabex-bundle-1";

    /// <summary>
    /// No answer, a body that breaks off or stalls, and the HttpClient's own timeout are worth another
    /// attempt; a status error that is not temporary, bad data and the caller's cancellation are not.
    /// </summary>
    private static bool Transient(Exception error, CancellationToken token) =>
        error is HttpRequestException { StatusCode: null } or IOException || error is OperationCanceledException && !token.IsCancellationRequested;

    /// <summary>
    /// The exception carries the status code, so Transient never treats it as retryable and the
    /// retry loops let it propagate. Example message: "O servidor respondeu 503
    /// (ServiceUnavailable) para …".
    /// </summary>
    private static HttpRequestException StatusError(HttpResponseMessage response, Uri uri) =>
        new($"O servidor respondeu {(int)response.StatusCode} ({response.StatusCode}) para {uri}", null, response.StatusCode);

    /// <summary>Waits 1, 2, 4 and 8 seconds before attempts 2 to 5.</summary>
    private Task RetryDelayAsync(int attempt, IProgress<PatchProgress> progress, CancellationToken token)
    {
        var wait = TimeSpan.FromSeconds(1 << (attempt - 1));
        // The label shows the coming attempt. After the first failure it reads "(2/5)". All
        // percentages and sizes are zero because nothing is being transferred.
        progress.Report(new("retry", $"Conexão interrompida. Nova tentativa em {wait.TotalSeconds:0} s ({attempt + 1}/{RetryAttempts})…", 0, 0, 0, 0, 0, null));
        // An injected delayAsync replaces Task.Delay, so callers can skip the real wait. Either
        // way, the token can end the wait early.
        return (delayAsync ?? Task.Delay)(wait, token);
    }

    /// <summary>
    /// The body is read through `read` while the response is still open. Exceptions thrown inside
    /// read are filtered and retried exactly like failed requests, and every attempt sends a new
    /// GET.
    /// </summary>
    private async Task<T> WithRetryAsync<T>(Uri uri, Func<HttpResponseMessage, Task<T>> read, IProgress<PatchProgress> progress, CancellationToken token)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
                if (response.IsSuccessStatusCode) return await read(response);
                // A temporary status on the last attempt is also thrown here, because no further
                // attempt would follow.
                if (!TemporaryStatus(response.StatusCode) || attempt == RetryAttempts) throw StatusError(response, uri);
            }
            catch (Exception ex) when (attempt < RetryAttempts && Transient(ex, token)) { }
            // Reached only after a temporary status or a swallowed transient exception. A success
            // returns earlier, and anything else has already propagated.
            await RetryDelayAsync(attempt, progress, token);
        }
    }

    /// <summary>
    /// Fetches the needed packs in groups through the manifest's bundle, one request a group, and
    /// extracts them. Packs it leaves out of Handled are fetched one by one by RunAsync.
    /// </summary>
    private async Task<GroupedDownload> DownloadGroupedAsync(PatchManifest manifest, Uri manifestUri, string root, HashSet<string> needed, long total,
        string temp, string stage, Dictionary<string, PatchFile> files, IProgress<PatchProgress> progress, CancellationToken token)
    {
        long bytes = 0;
        HashSet<string> handled = [];
        List<string> cacheFiles = [];
        // Without a bundle of the exact protocol and a non-blank URL, nothing is handled and the
        // caller fetches every pack alone.
        if (manifest.Bundle is not { Protocol: BundleProtocol } bundle || string.IsNullOrWhiteSpace(bundle.Url)) return new(bytes, handled, cacheFiles);
        var bundleUri = new Uri(manifestUri, bundle.Url);

        List<List<PatchPack>> groups = [];
        var groupLength = 0L;
        // Only packs that are needed and whose size is known and at most LargestBundledPack are
        // grouped. Empty packs and oversized ones are left for the one-by-one path.
        foreach (var pack in manifest.GeneratedPacks.Where(p => needed.Contains(p.Name) && p.TotalBytes is > 0 and <= LargestBundledPack))
        {
            // Groups are filled greedily in manifest order. With a target of 10 and packs of 4, 5
            // and 3, the groups are [4, 5] and [3]. A pack larger than the target still gets a
            // group of its own.
            if (groups.Count == 0 || groupLength + pack.TotalBytes > GroupTarget) { groups.Add([]); groupLength = 0; }
            groups[^1].Add(pack);
            groupLength += pack.TotalBytes;
        }

        var buffer = new byte[128 * 1024];
        foreach (var group in groups)
        {
            var length = group.Sum(p => p.TotalBytes);
            // The query replaces any query on bundleUri and lists each pack name, escaped, in
            // group order. The server must return the packs concatenated in that same order.
            var request = new Uri(bundleUri, "?" + string.Join('&', group.Select(p => "pack=" + Uri.EscapeDataString(p.Name))));
            // The name depends on the request, the manifest version and the group length. A rerun
            // of the same update therefore finds and resumes the same file, while a new version
            // starts a new one.
            var cache = Path.Combine(Path.GetTempPath(), "EltaBexWpf", "bundles", Hash(request.AbsoluteUri + manifest.Version + length) + ".part");
            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            // The tracker gets the pack sizes in bundle order, so it can turn a byte offset into
            // the file being written for the progress display.
            var tracker = new DownloadFileTracker(group.Select(p => (p.Name, p.TotalBytes)), manifest.Files);
            for (var attempt = 1; ; attempt++)
            {
                var cached = File.Exists(cache) ? new FileInfo(cache).Length : 0;
                // A cache file longer than the group cannot belong to this download, so it is
                // discarded.
                if (cached > length) { File.Delete(cache); cached = 0; }
                // A complete cache file skips the request entirely, for example after an earlier
                // run failed during extraction.
                if (cached == length) break;
                try
                {
                    using var message = new HttpRequestMessage(HttpMethod.Get, request);
                    // Asks only for the bytes the cache file lacks.
                    if (cached > 0) message.Headers.Range = new RangeHeaderValue(cached, null);
                    using var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                    // Without a success and the protocol header the server has no bundle: the rest goes pack by pack.
                    if (!response.IsSuccessStatusCode || !HeaderIs(response, "X-EltaBex-Bundle", BundleProtocol)) return new(bytes, handled, cacheFiles);
                    // A 200 answer to a Range request means the server sent the whole body.
                    // Starting from zero with FileMode.Create then truncates the stale partial
                    // file.
                    var current = response.StatusCode == System.Net.HttpStatusCode.PartialContent ? cached : 0;
                    // start keeps the resumed offset, so the speed shown counts only the bytes
                    // fetched in this attempt.
                    var start = current;
                    await using var source = await response.Content.ReadAsStreamAsync(token);
                    await using var output = new FileStream(cache, current > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
                    // lastReport begins at -100 so that the first chunk is reported at once. After
                    // that, reports come at most every 100 ms.
                    var timer = Stopwatch.StartNew(); var lastReport = -100L;
                    while (current < length)
                    {
                        // Each read is capped at the bytes still due, so a server sending extra
                        // data never pushes the file past length.
                        var count = await ReadWithTimeoutAsync(source, buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - current)), token);
                        // A body that ends early leaves current below length, and the check after
                        // the loop turns that into a retry.
                        if (count == 0) break;
                        await output.WriteAsync(buffer.AsMemory(0, count), token);
                        // Feed takes the offset before the chunk, which is why current advances
                        // only afterwards.
                        tracker.Feed(buffer.AsSpan(0, count), current);
                        current += count;
                        if (timer.ElapsedMilliseconds - lastReport >= 100)
                        {
                            lastReport = timer.ElapsedMilliseconds;
                            // The overall percentage adds earlier groups (bytes) to this one and
                            // is clamped at 100. It stays 0 when total is 0, and the speed divisor
                            // has a floor of 1 ms to avoid dividing by zero.
                            progress.Report(new("download", $"Baixando {group.Count} pacotes ({handled.Count + 1}/{needed.Count})", 100.0 * current / length, total > 0 ? Math.Min(100, 100.0 * (bytes + current) / total) : 0, bytes + current, total, (current - start) / Math.Max(.001, timer.Elapsed.TotalSeconds), tracker.CurrentFile));
                        }
                    }
                    // IOException is transient, so the next attempt resumes with Range from the
                    // bytes already on disk. On the last attempt it propagates and the cache
                    // stays.
                    if (current != length) throw new IOException("Download incompleto.");
                    break;
                }
                catch (Exception ex) when (attempt < RetryAttempts && Transient(ex, token)) { }
                await RetryDelayAsync(attempt, progress, token);
            }

            // Packs sit back to back in the cache in group order, so each starts where the
            // previous one ended.
            var offset = 0L;
            foreach (var pack in group)
            {
                token.ThrowIfCancellationRequested();
                // The same bundle.zip in temp is rewritten for every pack.
                var zipPath = Path.Combine(temp, "bundle.zip");
                await using (var input = File.OpenRead(cache))
                await using (var output = File.Create(zipPath))
                {
                    // The offset is always inside the file, because the cache length was checked
                    // to equal the sum of the pack sizes.
                    input.Position = offset;
                    for (var left = pack.TotalBytes; left > 0;)
                    {
                        var count = (int)Math.Min(buffer.Length, left);
                        await input.ReadExactlyAsync(buffer.AsMemory(0, count), token);
                        await output.WriteAsync(buffer.AsMemory(0, count), token);
                        left -= count;
                    }
                }
                offset += pack.TotalBytes;
                progress.Report(new("extract", $"Validando pacote {pack.Name}…", 100, 100.0 * handled.Count / needed.Count, bytes + length, total, 0, null));
                // On bad data the cache is deleted so that a later run downloads the group again
                // instead of reusing the same bytes. Packs already extracted from this group stay
                // in handled only until the exception leaves the method.
                try { await ExtractValidatedAsync(zipPath, stage, root, pack.Name, files, token, progress); }
                catch (InvalidDataException) { File.Delete(cache); throw; }
                File.Delete(zipPath);
                // A pack counts as handled only after its extraction succeeded.
                handled.Add(pack.Name);
            }
            bytes += length;
            // Cache files are not deleted here; they are handed back with the result.
            cacheFiles.Add(cache);
        }
        return new(bytes, handled, cacheFiles);
    }
}
