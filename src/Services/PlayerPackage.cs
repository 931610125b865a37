/*
 * Reads and writes a zip payload appended to an executable. The file layout is the original
 * executable bytes, then the zip payload, then a 32-byte SHA-256 of the payload, an 8-byte payload
 * length and the Magic marker. Read parses this layout backwards from the end, checks the hash and
 * unzips the allowed entries into memory. Export zips the given files and copies only the source's
 * prefix, so any payload already on the source is dropped. It appends the new payload and footer
 * to a temp file, verifies it with Read, and then moves it onto the output path.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace EltaBex.Launcher.Services;

public sealed record EmbeddedPlayerData(
    long PrefixLength,
    IReadOnlyDictionary<string, byte[]> Files);

public static class PlayerPackage
{
    private static readonly byte[] Magic = "ELTABEX_PLAYER_V1!"u8.ToArray();
    /// <summary>
    /// The running executable is read once. A null ProcessPath yields null. Lazy's default mode
    /// caches an exception thrown by Read and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<EmbeddedPlayerData?> Cache = new(() =>
    {
        var path = Environment.ProcessPath;
        return path is null ? null : Read(path);
    });

    /// <summary>
    /// The footer is the payload length (8 bytes), the SHA-256 (32 bytes) and the marker, whose 18
    /// bytes match Magic.Length.
    /// </summary>
    private const int FooterLength = 8 + 32 + 18;
    /// <summary>
    /// This 256 MiB cap applies to the payload size and also to the summed uncompressed size of its
    /// entries.
    /// </summary>
    private const int MaxPayload = 256 * 1024 * 1024;

    public static EmbeddedPlayerData? Current => Cache.Value;
    public static bool IsPlayer => Current is not null;

    /// <summary>
    /// Returns null when there is no payload or no entry with that name; otherwise the bytes are
    /// decoded as UTF-8.
    /// </summary>
    public static string? Text(string name) =>
        Current?.Files.TryGetValue(name, out var bytes) == true ? Encoding.UTF8.GetString(bytes) : null;

    public static EmbeddedPlayerData? Read(string path)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length < FooterLength)
        {
            return null;
        }

        // A missing marker means a plain executable and returns null. Once the marker is found,
        // every later inconsistency throws instead.
        stream.Position = stream.Length - Magic.Length;
        var marker = new byte[Magic.Length];
        stream.ReadExactly(marker);
        if (!marker.SequenceEqual(Magic))
        {
            return null;
        }

        // The hash comes before the length in the footer. After ReadExactly the position rests on
        // the length field, which BinaryReader reads as a little-endian Int64.
        stream.Position = stream.Length - FooterLength;
        var expectedHash = new byte[32];
        stream.ReadExactly(expectedHash);
        using var footerReader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var length = footerReader.ReadInt64();
        if (length <= 0 || length > MaxPayload || length > stream.Length - FooterLength)
        {
            throw new InvalidDataException("Pacote de personalização inválido.");
        }

        // payloadStart is the count of bytes before the payload, and it is returned as
        // PrefixLength.
        var payloadStart = stream.Length - FooterLength - length;
        stream.Position = payloadStart;
        var payload = new byte[(int)length];
        stream.ReadExactly(payload);
        if (!CryptographicOperations.FixedTimeEquals(expectedHash, SHA256.HashData(payload)))
        {
            throw new InvalidDataException("O EXE está incompleto ou sua personalização foi corrompida.");
        }

        using var payloadStream = new MemoryStream(payload, writable: false);
        using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long expanded = 0;
        foreach (var item in archive.Entries)
        {
            // expanded adds up each entry's declared uncompressed length. An entry over 32 MiB, a
            // running total over 256 MiB, a name that Allowed rejects, or a repeated name each
            // throws.
            expanded += item.Length;
            if (item.Length > 32 * 1024 * 1024 || expanded > MaxPayload || !Allowed(item.FullName) || files.ContainsKey(item.FullName))
            {
                throw new InvalidDataException("Entrada inválida no pacote do launcher.");
            }

            using var entryStream = item.Open();
            using var output = new MemoryStream();
            entryStream.CopyTo(output);
            files.Add(item.FullName, output.ToArray());
        }

        // A payload without both JSON files is rejected even if every entry passed.
        if (!files.ContainsKey("launcher.json") || !files.ContainsKey("layout.json"))
        {
            throw new InvalidDataException("O EXE não contém configuração e layout completos.");
        }

        return new EmbeddedPlayerData(payloadStart, files);
    }

    public static void Export(string sourceExe, string outputExe, IReadOnlyDictionary<string, byte[]> files)
    {
        if (!files.ContainsKey("launcher.json") || !files.ContainsKey("layout.json") ||
            files.Keys.Any(key => !Allowed(key)))
        {
            throw new InvalidDataException("Configuração, layout ou imagens inválidos para gerar o EXE.");
        }

        // Writing onto the source itself is refused. The paths are compared without regard to
        // case.
        if (Path.GetFullPath(sourceExe).Equals(Path.GetFullPath(outputExe), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Salve o EXE dos jogadores com outro nome.");
        }

        byte[] payload;
        using (var buffer = new MemoryStream())
        {
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var (name, bytes) in files)
                {
                    using var entryStream = archive.CreateEntry(name, CompressionLevel.Fastest).Open();
                    entryStream.Write(bytes);
                }
            }

            // Both the compressed archive and the raw byte total must stay within MaxPayload.
            if (buffer.Length > MaxPayload || files.Sum(p => (long)p.Value.Length) > MaxPayload)
            {
                throw new InvalidDataException("As imagens ultrapassam o limite de 256 MB. Reduza suas dimensões.");
            }

            payload = buffer.ToArray();
        }

        // If the source already carries a payload, only the bytes before it are copied; otherwise
        // the whole file is the prefix.
        long prefix = Read(sourceExe)?.PrefixLength ?? new FileInfo(sourceExe).Length;
        var output = Path.GetFullPath(outputExe);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // The temp file sits next to the output and has a random name. The finally block deletes
        // it after a failure; after a successful Move it no longer exists.
        var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var source = File.OpenRead(sourceExe))
            using (var destination = File.Create(temp))
            {
                var buffer = new byte[128 * 1024];
                var remaining = prefix;
                // The prefix is copied in 128 KiB chunks. If the source ends before prefix bytes
                // are read, EndOfStreamException is thrown.
                while (remaining > 0)
                {
                    var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    destination.Write(buffer, 0, read);
                    remaining -= read;
                }

                // The write order (payload, hash, length, marker) has to mirror the offsets that
                // Read computes from the end.
                destination.Write(payload);
                destination.Write(SHA256.HashData(payload));
                using var footer = new BinaryWriter(destination, Encoding.UTF8, leaveOpen: true);
                footer.Write((long)payload.Length);
                footer.Write(Magic);
                destination.Flush(true);
            }

            // The temp file is read back before it replaces the output. Read throws on a bad hash
            // or bad entries and returns null only when the marker is missing.
            if (Read(temp) is null)
            {
                throw new InvalidDataException("A verificação do EXE gerado falhou.");
            }

            File.Move(temp, output, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Accepts the two JSON files at the root and theme/&lt;key&gt;.png or .gif files whose key is
    /// in a fixed set. For example, "theme/Play-hover.gif" gives the key "Play-hover", which is
    /// accepted.
    /// </summary>
    private static bool Allowed(string name)
    {
        if (name is "launcher.json" or "layout.json")
        {
            return true;
        }
        if (!name.StartsWith("theme/", StringComparison.Ordinal) ||
            (!name.EndsWith(".png", StringComparison.Ordinal) && !name.EndsWith(".gif", StringComparison.Ordinal)))
        {
            return false;
        }
        // This strips the 6-character "theme/" prefix and the 4-character extension.
        var key = name[6..^4];
        // app-icon is accepted only as .png.
        if (key == "app-icon" && name.EndsWith(".gif", StringComparison.Ordinal))
        {
            return false;
        }
        // Matches progress bar parts such as "TotalProgress-peak" or "FileProgress-track".
        if (new[] { "FileProgress", "TotalProgress" }.Any(bar =>
                new[] { "track", "fill", "decoration", "peak" }.Any(part => key == $"{bar}-{part}")))
        {
            return true;
        }
        // Social button keys from LayoutStore, and their "-hover" variants, are allowed too.
        return key is "background" or "Play" or "Play-hover" or "logo" or "app-icon" or
            "Minimize" or "Minimize-hover" or "Close" or "Close-hover" or "Cancel" or "Cancel-hover" or
            "Check" or "Check-hover" ||
            LayoutStore.SocialButtons.Any(button => key == button.Key || key == button.Key + "-hover");
    }
}
