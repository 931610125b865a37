// Stands in for the real patch server, which cannot be had. It serves a game files folder to
// PatchService on 127.0.0.1 only:
//   dotnet run --project stubs/PatchServer -- <game files folder> [port] [removed path …]
// Each top-level folder becomes <folder>.zip and the top-level files root.zip; the manifest lists
// every file's SHA-1 and size, those packs, the removed paths and the bundle (eltabex-bundle-1).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

const string BundleProtocol = "eltabex-bundle-1";
var folder = Path.GetFullPath(args[0]);
var port = args.Length > 1 ? int.Parse(args[1]) : 8080;
var files = new SortedDictionary<string, PatchFile>(StringComparer.Ordinal);
var packs = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
foreach (var pack in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
             .Select(path => (Path: path, Name: Path.GetRelativePath(folder, path).Replace('\\', '/')))
             .OrderBy(file => file.Name, StringComparer.Ordinal)
             .GroupBy(file => (file.Name.Contains('/') ? file.Name[..file.Name.IndexOf('/')] : "root") + ".zip"))
{
    using var memory = new MemoryStream();
    using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        foreach (var (path, name) in pack)
        {
            var bytes = File.ReadAllBytes(path);
            files[name] = new(Convert.ToHexString(SHA1.HashData(bytes)), bytes.LongLength, pack.Key);
            var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            // The file's own time keeps the pack bytes the same at every start.
            entry.LastWriteTime = File.GetLastWriteTime(path);
            using var output = entry.Open();
            output.Write(bytes);
        }
    packs[pack.Key] = memory.ToArray();
}
var manifest = JsonSerializer.Serialize(new
{
    version = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Join('\n', files.Select(f => f.Key + ":" + f.Value.Sha1)))))[..12].ToLowerInvariant(),
    files,
    generatedPacks = packs.Select(p => new { name = p.Key, totalBytes = p.Value.LongLength }),
    removed = args.Skip(2),
    bundle = new { protocol = BundleProtocol, url = "bundle" },
}, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });

var app = WebApplication.Create();
app.MapGet("/manifest.json", () => Results.Text(manifest, "application/json"));
app.MapGet("/packages/{pack}", (string pack) =>
    packs.TryGetValue(pack, out var bytes) ? Results.Bytes(bytes, "application/zip", enableRangeProcessing: true) : Results.NotFound());
// The asked packs laid end to end, in the asked order.
app.MapGet("/bundle", (HttpContext context) =>
{
    var names = context.Request.Query["pack"];
    if (names.Count == 0 || names.Any(name => !packs.ContainsKey(name!))) return Results.NotFound();
    context.Response.Headers["X-EltaBex-Bundle"] = BundleProtocol;
    return Results.Bytes(names.SelectMany(name => packs[name!]).ToArray(), "application/octet-stream", enableRangeProcessing: true);
});
Console.WriteLine($"Manifest: http://127.0.0.1:{port}/manifest.json");
app.Run($"http://127.0.0.1:{port}");

record PatchFile(string Sha1, long Size, string Pack);
