/*
 * Tests the launcher's progress text: byte sizes, transfers and speeds, the status line for each
 * player stage, and a tracker that reads zip local headers out of a download stream to name the
 * file being written. A helper builds uncompressed zips so every entry's bytes stay raw and its
 * headers land at known places in the stream.
 */
using System.IO.Compression;
using EltaBex.Launcher.Services;
using Xunit;

namespace EltaBex.Launcher.Tests;

public class ProgressTextTests
{
    [Fact]
    public void SizeText_FormatsSizesTransfersAndSpeed()
    {
        Assert.Equal("999 B", SizeText.Format(999));
        // 999 960 bytes are expected as "1.0 MB", not "1000.0 KB": the unit steps up once the
        // rounded value reaches the next one.
        Assert.Equal("1.0 MB", SizeText.Format(999_960));
        Assert.Equal("42.0 MB / 1.5 GB (3%)", SizeText.Transfer(42_000_000, 1_500_000_000));
        // A transfer past its total still reads 100%.
        Assert.Equal("1.5 KB / 1.0 KB (100%)", SizeText.Transfer(1_500, 1_000));
        // A zero total gives empty text.
        Assert.Equal("", SizeText.Transfer(5, 0));
        // 2 097 152 is 2 × 1024 × 1024, so speed counts binary megabytes and shows two decimals.
        Assert.Equal("2.00 MB/s", SizeText.Speed(2_097_152));
    }

    [Fact]
    public void PlayerText_NamesTheStageAndTheCurrentFile()
    {
        // The current file's forward slashes come back as backslashes.
        Assert.Equal("Downloading system\\l2.exe", PlayerText.Status(new("download", "", CurrentFile: "system/l2.exe")));
        Assert.Equal("Checking files...", PlayerText.Status(new("extract", "")));
        Assert.Equal("Reconnecting...", PlayerText.Status(new("retry", "")));
        Assert.Equal(PlayerText.Ready, PlayerText.Status(new("done", "")));
        Assert.Equal("Please wait...", PlayerText.Status(new("other", "")));
    }

    /// <summary>
    /// Each entry holds 3000 zero bytes, stored uncompressed, so it spans hundreds of seven-byte
    /// slices.
    /// </summary>
    static byte[] Zip(params string[] names)
    {
        using var memory = new MemoryStream();
        // leaveOpen lets the archive be disposed, which writes its central directory, before the
        // stream is copied out.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var name in names)
                using (var entry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open())
                    entry.Write(new byte[3000]);
        return memory.ToArray();
    }

    [Fact]
    public void DownloadFileTracker_FollowsLocalHeadersAcrossSlicesAndPacks()
    {
        var first = Zip("system/a.dat", "system/b.dat");
        var second = Zip("maps/c.dat", "maps/unlisted.dat");
        // Keys mix separators: zip names with forward slashes must still find the backslash keys.
        var files = new Dictionary<string, PatchFile>
        {
            ["system\\a.dat"] = new() { Pack = "system.zip" },
            ["system\\b.dat"] = new() { Pack = "system.zip" },
            ["maps/c.dat"] = new() { Pack = "maps.zip" },
            ["maps/d.dat"] = new() { Pack = "maps.zip" }
        };
        // Packs are listed in download order with their lengths, so the tracker can map one
        // running offset onto each pack.
        var tracker = new DownloadFileTracker([("system.zip", first.Length), ("maps.zip", second.Length)], files);
        var all = first.Concat(second).ToArray();
        var seen = new List<string?>();

        // Seven-byte slices cut every local header apart at some point.
        for (var position = 0; position < all.Length; position += 7)
        {
            // The offset passed is the position in the whole concatenated stream, not within one
            // pack.
            tracker.Feed(all.AsSpan(position, Math.Min(7, all.Length - position)), position);
            // Only changes of the current file are recorded, so each entered file appears once.
            if (seen.LastOrDefault() != tracker.CurrentFile) seen.Add(tracker.CurrentFile);
        }

        // Entering the second pack forgets the first pack's file; unlisted names are passed over.
        Assert.Equal(["system\\a.dat", "system\\b.dat", null, "maps/c.dat"], seen);
    }
}
