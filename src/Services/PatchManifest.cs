/*
 * Data types for a patch run. A manifest holds a version, files keyed by path (each with a SHA-1,
 * a size and an optional pack name), an optional bundle protocol and URL, generated packs with
 * their byte totals, and removed paths. The records carry progress reports and a final result.
 */
using System.Text.Json;

namespace EltaBex.Launcher.Services;

public sealed class PatchManifest
{
    public string Version { get; set; }
    public Dictionary<string, PatchFile> Files { get; set; }
    public PatchBundle? Bundle { get; set; }
    public List<PatchPack> GeneratedPacks { get; set; } = [];
    public List<string> Removed { get; set; } = [];
}

public sealed class PatchBundle
{
    public string Protocol { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class PatchFile
{
    public string Sha1 { get; set; } = "";
    public long Size { get; set; }
    public string? Pack { get; set; }
}

public sealed class PatchPack
{
    public string Name { get; set; } = "";
    public long TotalBytes { get; set; }
}

/// <summary>
/// Stage is the key that PlayerText.Status switches on to choose the status line.
/// </summary>
public sealed record PatchProgress(
    string Stage,
    string Message,
    double FilePercent = 0,
    double TotalPercent = 0,
    long Downloaded = 0,
    long Total = 0,
    double BytesPerSecond = 0,
    string? CurrentFile = null);

public sealed record PatchResult(string Version, int CheckedFiles, int DownloadedPacks);
