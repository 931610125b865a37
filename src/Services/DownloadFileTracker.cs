/*
 * Follows a download stream made of one or more packs back to back and reports which listed file
 * the latest bytes belong to. Feed maps the global position into a pack and resets its state when
 * the pack changes or the bytes aren't contiguous. It then hands that pack's share to Scan, which
 * looks for local file headers and sets CurrentFile when an entry name matches that pack's files.
 */
namespace EltaBex.Launcher.Services;

/// <summary>
/// Infere o arquivo correspondente à fatia baixada a partir dos headers locais.
/// Usa a lista completa de arquivos do pack e varre cabeçalhos locais com um
/// carry de 1054 bytes entre fatias (cabeçalho de 30 bytes + nome de até 1024),
/// porque um cabeçalho pode terminar na fronteira da fatia seguinte.
/// </summary>
public sealed class DownloadFileTracker
{
    private const int CarryLength = 1054;
    private readonly (string Pack, long PackLength, Dictionary<string, string> Files)[] packs;
    private byte[] buffer = new byte[132128];
    private int tail;
    private long nextPosition;
    private int currentPack = -1;
    private long lastHeader = -1;

    public string? CurrentFile { get; private set; }

    public DownloadFileTracker(IEnumerable<(string Pack, long PackLength)> packs, IReadOnlyDictionary<string, PatchFile> files)
    {
        // Each pack maps forward-slash names, case-insensitively, to the original keys. Two keys
        // differing only in slash or case make ToDictionary throw.
        this.packs = packs.Select(p => (p.Pack, p.PackLength, Files: files.Where(f => f.Value.Pack == p.Pack)
            .ToDictionary(f => f.Key.Replace('\\', '/'), f => f.Key, StringComparer.OrdinalIgnoreCase))).ToArray();
        if (this.packs.Length == 1 && this.packs[0].Files.Count == 1)
            CurrentFile = this.packs[0].Files.Values.First();
    }

    public void Feed(ReadOnlySpan<byte> bytes, long position)
    {
        var offset = 0L;
        for (var index = 0; index < packs.Length && !bytes.IsEmpty; index++)
        {
            var pack = packs[index];
            // Packs lying wholly before the position are skipped, except the last one. A position
            // past the end therefore lands there with count 0.
            if (position >= offset + pack.PackLength && index != packs.Length - 1)
            {
                offset += pack.PackLength;
                continue;
            }
            if (currentPack != index || position - offset != nextPosition)
            {
                currentPack = index;
                tail = 0;
                nextPosition = position - offset;
                lastHeader = -1;
                CurrentFile = pack.Files.Count == 1 ? pack.Files.Values.First() : null;
            }
            // Limits the bytes to what remains of this pack. For example, with pack length 100,
            // local position 90 and 25 bytes fed, 10 are scanned here and 15 go to the next pack.
            var count = (int)Math.Min(bytes.Length, Math.Max(0, pack.PackLength - (position - offset)));
            if (count == 0) break;
            Scan(bytes[..count], pack.Files);
            bytes = bytes[count..];
            position += count;
            offset += pack.PackLength;
        }
    }

    private void Scan(ReadOnlySpan<byte> bytes, Dictionary<string, string> allowed)
    {
        var required = tail + bytes.Length;
        if (required > buffer.Length) Array.Resize(ref buffer, required);
        bytes.CopyTo(buffer.AsSpan(tail));
        var length = tail + bytes.Length;
        var data = buffer.AsSpan(0, length);
        var index = 0;
        // The carried tail precedes the new bytes, so buffer[0] sits tail bytes before
        // nextPosition.
        var basePosition = nextPosition - tail;
        while (index < length)
        {
            var header = data[index..].IndexOf("PK\u0003\u0004"u8);
            if (header < 0) break;
            var at = index + header;
            index = at + 4;
            // A header whose fixed 30 bytes or name isn't fully buffered ends this pass, and the
            // carry lets the next call see it.
            if (length - at < 30) break;

            var version = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 4)..]);
            var method = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 8)..]);
            var nameLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 26)..]);
            // Skips matches with an implausible version, a method other than stored or deflate, or
            // a name length outside 1–1024.
            if (version is < 10 or > 63 || method is not 0 and not 8 || nameLength == 0 || nameLength > 1024) continue;
            if (length - at < 30 + nameLength) break;
            var name = System.Text.Encoding.UTF8.GetString(data.Slice(at + 30, nameLength)).Replace('\\', '/');
            // Requiring a later offset keeps headers rescanned from the carry from counting again,
            // and CurrentFile never goes back to an earlier entry.
            if (basePosition + at > lastHeader && allowed.TryGetValue(name, out var path))
            {
                CurrentFile = path;
                lastHeader = basePosition + at;
            }
        }
        nextPosition += bytes.Length;
        // Keeps up to 1054 trailing bytes at the front of the buffer for the next call.
        tail = Math.Min(length, CarryLength);
        data.Slice(length - tail, tail).CopyTo(buffer);
    }
}
