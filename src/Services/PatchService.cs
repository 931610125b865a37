/*
 * Brings a game folder up to date from a JSON manifest that lists each managed file with its size,
 * SHA-1 and zip pack, plus packs and names to remove. RunAsync drives the whole run: it checks the
 * manifest, hashes the local files to find which packs are needed, and probes write access before
 * downloading anything. Needed packs come first through DownloadGroupedAsync and then one by one,
 * and each is extracted into a per-run temp stage. Every staged file is verified before any file
 * in the game folder is replaced. Removals run last, and the temp folder is always deleted.
 */
using EltaBex.Launcher;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;

namespace EltaBex.Launcher.Services;

public sealed partial class PatchService(HttpClient client, Func<TimeSpan, CancellationToken, Task>? retryDelay = null)
{
    private readonly HttpClient httpClient = client;
    private readonly Func<TimeSpan, CancellationToken, Task>? delayAsync = retryDelay;
    /// <summary>
    /// Byte sizes: 128 MiB and 512 MiB.
    /// </summary>
    private const long GroupTarget = 128L * 1024 * 1024;
    private const long LargestBundledPack = 512L * 1024 * 1024;

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes of the string.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// False when the header is absent; otherwise compares its single value to the given value.
    /// </summary>
    private static bool HeaderIs(HttpResponseMessage response, string name, string value) => response.Headers.TryGetValues(name, out var values) && values.SingleOrDefault() == value;

    /// <summary>
    /// Reads once from the stream, but gives up after 45 seconds with no data. The limit applies to
    /// each read call, not to the whole download.
    /// </summary>
    private static async Task<int> ReadWithTimeoutAsync(Stream source, Memory<byte> buffer, CancellationToken token)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        idle.CancelAfter(TimeSpan.FromSeconds(45));
        // The linked source fires either when the caller cancels or when the idle timer runs out.
        try { return await source.ReadAsync(buffer, idle.Token); }
        catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
        {
            // Only the idle timeout becomes an IOException, so a stalled stream looks like an I/O
            // failure. Real caller cancellation still propagates as OperationCanceledException.
            throw new IOException("A conexão ficou sem receber dados. Retomando o download…", ex);
        }
    }

    public static Uri HttpUri(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri : throw new InvalidDataException("Informe uma URL HTTP ou HTTPS válida para o patch.");
    
    public async Task<PatchResult> RunAsync(PatchOptions options, string root, IProgress<PatchProgress> progress, CancellationToken token)
    {
        if (!options.Enabled) throw new InvalidOperationException("O sistema de patch está desativado.");
        var manifestUri = HttpUri(options.ManifestUrl);
        progress.Report(new("manifest", "Baixando lista de arquivos…", 0, 0, 0, 0, 0, null));
        var manifest = await WithRetryAsync(manifestUri, r => r.Content.ReadFromJsonAsync<PatchManifest>(LauncherConfig.JsonOptions, token), progress, token)
            ?? throw new InvalidDataException("Manifest vazio.");
        // All three collections must be present, even if empty, so later loops never meet null.
        if (manifest.Files == null || manifest.GeneratedPacks == null || manifest.Removed == null) throw new InvalidDataException("Manifest inválido: esperado um objeto files e listas generatedPacks/removed.");

        // Keyed by resolved full path, ignoring case, so two manifest names that differ only in
        // case collide and are rejected as duplicates.
        var files = new Dictionary<string, PatchFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, info) in manifest.Files)
        {
            var path = SafePaths.Resolve(root, name);
            // The SHA-1 must be exactly 40 hex characters, since MatchesAsync compares it to a hex
            // digest.
            if (info == null || info.Size < 0 || info.Sha1 == null || info.Sha1.Length != 40 || !info.Sha1.All(Uri.IsHexDigit))
                throw new InvalidDataException("Metadados inválidos: " + name);
            if (!files.TryAdd(path, info))
                throw new InvalidDataException("Arquivo duplicado: " + name);
            if (info.Pack != null) ValidatePack(info.Pack);
        }
        // A name cannot be both kept and removed; otherwise the removal loop would delete a file
        // that was just applied.
        foreach (var name in manifest.Removed) if (files.ContainsKey(SafePaths.Resolve(root, name))) throw new InvalidDataException("Arquivo também consta em removed: " + name);
        var needed = new HashSet<string>(StringComparer.Ordinal);
        var checkedFiles = 0;
        foreach (var (name, info) in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            // A file that is missing, has the wrong size or has the wrong hash marks its whole
            // pack as needed.
            if (!await MatchesAsync(SafePaths.Resolve(root, name), info, token))
            {
                if (string.IsNullOrWhiteSpace(info.Pack)) throw new InvalidDataException("Arquivo precisa de atualização, mas não possui pacote: " + name);
                needed.Add(info.Pack);
            }
            // Reports every 25 files and at the end. With 60 files, reports come at 25, 50 and 60.
            if (++checkedFiles % 25 == 0 || checkedFiles == manifest.Files.Count) progress.Report(new("scan", $"Verificando {name} ({checkedFiles}/{manifest.Files.Count})", 0, 100.0 * checkedFiles / manifest.Files.Count, 0, 0, 0, name));
        }

        // Write access is checked before any download, so a locked or protected folder fails fast
        // instead of after a long download.
        if (needed.Count > 0)
        {
            ProbeDirectory(root);
            // The root is probed just above. Each existing parent folder is probed at most once,
            // and folders that don't exist yet are created later.
            var probedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(root) };
            foreach (var (name, _) in manifest.Files.Where(f => f.Value.Pack != null && needed.Contains(f.Value.Pack)))
            {
                token.ThrowIfCancellationRequested();
                var destination = SafePaths.Resolve(root, name);
                if (Directory.Exists(destination))
                    throw new IOException("Existe uma pasta no lugar do arquivo: " + destination);
                var dir = Path.GetDirectoryName(destination)!;
                if (Directory.Exists(dir) && probedDirs.Add(dir)) ProbeDirectory(dir);
                if (File.Exists(destination))
                {
                    try
                    {
                        // Opening for write with FileMode.Open neither truncates nor creates the
                        // file; it only shows whether another process holds it. Read-only files
                        // are skipped here because ClearWriteProtection clears that flag before
                        // they are replaced.
                        if ((File.GetAttributes(destination) & FileAttributes.ReadOnly) == 0)
                            using (var check = new FileStream(destination, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        throw FileAccessError("verificar acesso ao arquivo", destination, ex);
                    }
                }
            }
        }

        var packagesUri = string.IsNullOrWhiteSpace(options.PackagesBaseUrl) ? new Uri(manifestUri, "./packages/") : HttpUri(options.PackagesBaseUrl.TrimEnd('/') + "/");
        // Expected total of the needed packs. Negative sizes count as zero, and the total stays
        // zero when sizes are unknown.
        var total = manifest.GeneratedPacks.Where(p => needed.Contains(p.Name)).Sum(p => Math.Max(0, p.TotalBytes));
        var downloaded = 0L;
        // A fresh GUID folder per run, so concurrent or leftover runs never share staged files.
        var temp = Path.Combine(Path.GetTempPath(), "EltaBexWpf", Guid.NewGuid().ToString("N"));
        var stage = Path.Combine(temp, "stage");
        List<string> cachedBundles = [];
        try
        {
            Directory.CreateDirectory(stage);
            var groupedDownload = await DownloadGroupedAsync(manifest, manifestUri, root, needed, total, temp, stage, files, progress, token);
            downloaded = groupedDownload.Bytes;
            cachedBundles.AddRange(groupedDownload.CacheFiles);
            var packIndex = groupedDownload.Handled.Count;
            // Packs not handled by the grouped download are fetched individually.
            foreach (var pack in needed.Except(groupedDownload.Handled))
            {
                token.ThrowIfCancellationRequested();
                // One zip path is reused for every pack; it is deleted after each extraction.
                var zipPath = Path.Combine(temp, "download.zip");
                var packEndpoint = new Uri(packagesUri, Uri.EscapeDataString(pack));
                var packDownloaded = await WithRetryAsync(packEndpoint, async response =>
                {
                    var expected = manifest.GeneratedPacks.FirstOrDefault(p => p.Name == pack)?.TotalBytes ?? 0L;
                    var contentTotal = response.Content.Headers.ContentLength;
                    var packTotal = contentTotal ?? expected;
                    // A server length that disagrees with the manifest size is rejected before any
                    // bytes are read.
                    if (expected > 0 && contentTotal.HasValue && contentTotal != expected) throw new InvalidDataException($"Tamanho do pacote diferente do manifest: {pack}");
                    // When the size is unknown, long.MaxValue is passed as the pack length.
                    var tracker = new DownloadFileTracker([(pack, packTotal > 0 ? packTotal : long.MaxValue)],
                        manifest.Files);
                    await using var source = await response.Content.ReadAsStreamAsync(token);
                    await using var output = File.Create(zipPath);
                    var buffer = new byte[128 * 1024];
                    long current = 0;
                    var timer = Stopwatch.StartNew(); var lastReport = -100L;
                    // With a known size, n clamps each read so the file never goes past packTotal.
                    // With an unknown size, the loop reads until end of stream.
                    while (packTotal <= 0 || current < packTotal)
                    {
                        var n = packTotal > 0 ? (int)Math.Min(buffer.Length, packTotal - current) : buffer.Length;
                        var count = await ReadWithTimeoutAsync(source, buffer.AsMemory(0, n), token);
                        if (count == 0) break;
                        await output.WriteAsync(buffer.AsMemory(0, count), token);
                        tracker.Feed(buffer.AsSpan(0, count), current);
                        current += count;
                        // Progress is throttled to one report per 100 ms. Starting lastReport at
                        // -100 makes the first chunk report at once.
                        if (timer.ElapsedMilliseconds - lastReport >= 100)
                        {
                            lastReport = timer.ElapsedMilliseconds;
                            // The overall percentage counts bytes across packs and is capped at
                            // 100. For example, 30 MB done plus 10 MB current out of 80 MB gives
                            // 50%. When no total is known, it falls back to the share of packs
                            // finished.
                            progress.Report(new("download", $"Baixando {pack} ({packIndex + 1}/{needed.Count})", packTotal > 0 ? 100.0 * current / packTotal : 0, total > 0 ? Math.Min(100, 100.0 * (downloaded + current) / total) : 100.0 * packIndex / needed.Count, downloaded + current, total, current / Math.Max(.001, timer.Elapsed.TotalSeconds), tracker.CurrentFile));
                        }
                    }
                    // A stream that ends early with a known size fails, and the failure is left to
                    // WithRetryAsync's handling.
                    if (packTotal > 0 && current != packTotal) throw new IOException("Download incompleto.");
                    token.ThrowIfCancellationRequested();
                    return current;
                }, progress, token);
                downloaded += packDownloaded;
                progress.Report(new("extract", $"Validando pacote {pack}…", 100, 100.0 * packIndex / needed.Count, downloaded, total, 0, null));
                await ExtractValidatedAsync(zipPath, stage, root, pack, files, token, progress);
                File.Delete(zipPath);
                packIndex++;
            }
            // Every file from a needed pack must hash correctly in the stage before anything in
            // the game folder is overwritten.
            var stagedFiles = manifest.Files.Where(f => f.Value.Pack != null && needed.Contains(f.Value.Pack)).ToArray();
            foreach (var (name, info) in stagedFiles)
                if (!await MatchesAsync(SafePaths.Resolve(stage, name), info, token))
                    throw new InvalidDataException("Pacote incompleto ou corrompido: " + name);
            int applied = 0;
            foreach (var (name, _) in stagedFiles)
            {
                token.ThrowIfCancellationRequested();
                var destination = SafePaths.Resolve(root, name);
                // The temporary copy sits beside its target, so the following move stays on the
                // same volume. The GUID suffix avoids name clashes.
                var temporary = destination + ".eltabex-" + Guid.NewGuid().ToString("N") + ".tmp";
                FileAttributes? previousAttributes = null;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    await using (var source = File.OpenRead(SafePaths.Resolve(stage, name)))
                    await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                        await source.CopyToAsync(output, token);
                    // ReadOnly, Hidden and System are cleared so the move can overwrite the
                    // target. The previous attributes are kept to restore them if the move fails.
                    previousAttributes = ClearWriteProtection(destination);
                    File.Move(temporary, destination, true);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (previousAttributes is { } oldAttributes && File.Exists(destination)) File.SetAttributes(destination, oldAttributes);
                    throw FileAccessError("substituir o arquivo", destination, ex);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
                if (++applied % 25 == 0 || applied == stagedFiles.Length) progress.Report(new("apply", "Aplicando " + name + "…", 100, 100.0 * applied / stagedFiles.Length, downloaded, total, 0, name));
            }
            // A missing name passes: ClearWriteProtection returns null, and File.Delete does not
            // throw for a file that does not exist.
            foreach (var name in manifest.Removed)
            {
                token.ThrowIfCancellationRequested();
                var destination = SafePaths.Resolve(root, name);
                try { ClearWriteProtection(destination); File.Delete(destination); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { throw FileAccessError("remover o arquivo antigo", destination, ex); }
            }
            // Reported only after all files were applied and all removals made.
            progress.Report(new PatchProgress("done", "Arquivos atualizados. Versão " + (manifest.Version ?? "não informada") + ".", 100, 100, downloaded, downloaded, 0, null));
            // Cached bundles are deleted only after success, and best-effort; a locked bundle does
            // not fail the patch.
            foreach (var bundle in cachedBundles)
            {
                try { File.Delete(bundle); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return new PatchResult(manifest.Version, checkedFiles, needed.Count);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access errors not already wrapped are reported against the root folder.
            throw FileAccessError("preparar a atualização", root, ex);
        }
        finally
        {
            // Clean temporary
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Builds a localized message from the operation, the path and the inner message, and keeps the
    /// original exception as InnerException.
    /// </summary>
    private static IOException FileAccessError(string operation, string path, Exception error)
    {
        return new IOException($"Não foi possível {operation}:\n{path}\n\n{error.Message}\n" +
            "Feche o jogo e outros programas que usem esse arquivo. Se o launcher já está elevado, verifique as permissões ou o bloqueio da proteção do Windows para esse caminho.", error);
    }

    /// <summary>
    /// Returns the attributes from before the change, or null when there is no file. For example,
    /// ReadOnly|Archive becomes Archive, and ReadOnly|Archive is returned.
    /// </summary>
    private static FileAttributes? ClearWriteProtection(string path)
    {
        if (!File.Exists(path)) return null;
        var previous = File.GetAttributes(path);
        var writable = previous & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
        if (writable != previous) File.SetAttributes(path, writable);
        return previous;
    }

    private static void ProbeDirectory(string directory)
    {
        // Check real write permission early
        var probe = Path.Combine(directory, ".eltabex-writecheck-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew with DeleteOnClose writes a uniquely named file that disappears when the
            // stream is disposed, so a successful probe leaves nothing behind.
            using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            throw FileAccessError("gravar na pasta", directory, ex);
        }
    }
    /// <summary>
    /// HTTP 408, 429, 500, 502, 503 and 504.
    /// </summary>
    private static bool TemporaryStatus(System.Net.HttpStatusCode status) => status is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.InternalServerError or System.Net.HttpStatusCode.BadGateway or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout;
    /// <summary>
    /// A pack must be a plain file name ending in ".zip", with no path separators, so it cannot
    /// escape the packages URL or the temp folder.
    /// </summary>
    private static void ValidatePack(string name) { if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\') || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Nome de pacote inválido: " + name); }
    private static async Task<bool> MatchesAsync(string path, PatchFile info, CancellationToken token)
    {
        // The size check runs first, so the file is hashed only when the sizes already agree.
        if (!File.Exists(path) || new FileInfo(path).Length != info.Size) return false;
        using var input = File.OpenRead(path);
        return Convert.ToHexString(await SHA1.HashDataAsync(input, token)).Equals(info.Sha1, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Bytes counts what the grouped download fetched, Handled lists the packs it finished, and
    /// CacheFiles lists the bundle files to delete after success.
    /// </summary>
    private sealed record GroupedDownload(long Bytes, HashSet<string> Handled, List<string> CacheFiles);
    /// <summary>
    /// Unpacks a pack into the stage, accepting only entries the manifest assigns to this pack,
    /// each once and at its declared size.
    /// </summary>
    private static async Task ExtractValidatedAsync(string zipPath, string stage, string root, string pack, Dictionary<string, PatchFile> manifestFiles, CancellationToken token, IProgress<PatchProgress>? progress = null)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            var internalName = entry.FullName.Replace('\\', '/');
            // Directory entries only have their path checked; folders are created as files need
            // them.
            if (internalName.EndsWith('/')) { SafePaths.Resolve(stage, internalName.TrimEnd('/')); continue; }
            // Resolved against the root, because the manifest dictionary is keyed by root paths;
            // the content itself is written under the stage.
            var destination = SafePaths.Resolve(root, internalName);
            
            if (!manifestFiles.TryGetValue(destination, out var info) || info.Pack != pack || !seen.Add(destination) || entry.Length != info.Size)
                throw new InvalidDataException("Entrada ZIP incompatível com o manifest: " + internalName);
            // The upper 16 bits hold Unix mode bits, and file type 0xA000 marks a symbolic link.
            if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Link simbólico não permitido: " + internalName);
            
            var output = SafePaths.Resolve(stage, internalName);
            progress?.Report(new PatchProgress("extract", "Checking " + internalName, 0, 0, 0, 0, 0, internalName));
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            await using var input = entry.Open();
            FileStream fileStream;
            try
            {
                // Only an access denial is rewrapped; other errors propagate unchanged.
                fileStream = File.Create(output);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw FileAccessError("extrair o arquivo temporário", output, ex);
            }
            await using (fileStream)
                await input.CopyToAsync(fileStream, token);
        }
    }
}
