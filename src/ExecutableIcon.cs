using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EltaBex.Launcher;

/// <summary>
/// Reads and replaces the RT_ICON images of an executable. A single-file EXE keeps its bundle, and
/// a player build its package, after the PE image at absolute file offsets, so the resources are
/// never rebuilt: each icon image is overwritten in place and the file keeps its length.
/// </summary>
public static class ExecutableIcon
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private const int SHCNE_UPDATEITEM = 0x2000;
    private const uint SHCNF_PATHW = 0x0005;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

    public static BitmapSource? ReadNativeIcon(string? path)
    {
        if (path is null || !File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        // Sizes are read from each image's header, so only the largest image is decoded.
        (long Offset, int Length, long Area, bool Png) largest = default;
        foreach (var (offset, length) in FindIconImages(stream))
        {
            var head = new byte[Math.Min(length, 40)];
            stream.Position = offset;
            stream.ReadExactly(head);
            // A PNG's IHDR chunk holds its width and height, big-endian, at bytes 16 and 20.
            bool png = head.AsSpan().StartsWith(PngSignature);
            long area = png && head.Length >= 24
                ? (long)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(16)) * BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(20))
                : !png && Dib32(head, length) is { } dib ? (long)dib.Width * dib.Height : 0;
            if (area > largest.Area) largest = (offset, length, area, png);
        }
        if (largest.Area == 0) return null;
        var data = new byte[largest.Length];
        stream.Position = largest.Offset;
        stream.ReadExactly(data);
        BitmapSource image;
        if (largest.Png)
            image = new PngBitmapDecoder(new MemoryStream(data), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        else
        {
            var (width, height, header) = Dib32(data, data.Length)!.Value;
            var pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                Array.Copy(data, header + (height - 1 - y) * width * 4, pixels, y * width * 4, width * 4);
            image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        }
        image.Freeze();
        return image;
    }

    public static async Task ExportAsync(string source, string output, BitmapSource icon)
    {
        await Task.Run(() => File.Copy(source, output, overwrite: false));
        // The images are drawn on the calling thread, which owns the icon.
        using var stream = new FileStream(output, FileMode.Open, FileAccess.ReadWrite);
        int replaced = 0;
        foreach (var (offset, length) in FindIconImages(stream))
        {
            var head = new byte[Math.Min(length, 40)];
            stream.Position = offset;
            stream.ReadExactly(head);
            if (Dib32(head, length) is not { } dib) continue;
            var (width, height, header) = dib;
            var visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            using (var context = visual.RenderOpen())
                context.DrawImage(icon, new Rect(0, 0, width, height));
            var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            var pixels = new byte[width * height * 4];
            new FormatConvertedBitmap(target, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, width * 4, 0);
            // Rows run bottom-up. The AND mask follows the colour rows, each row padded to 4 bytes,
            // with a bit set, most significant first, for every fully transparent pixel.
            int maskStride = (width + 31) / 32 * 4;
            var image = new byte[height * (width * 4 + maskStride)];
            for (int y = 0; y < height; y++)
            {
                int row = height - 1 - y;
                Array.Copy(pixels, row * width * 4, image, y * width * 4, width * 4);
                for (int x = 0; x < width; x++)
                    if (pixels[(row * width + x) * 4 + 3] == 0)
                        image[height * width * 4 + y * maskStride + x / 8] |= (byte)(0x80 >> (x % 8));
            }
            stream.Position = offset + header;
            stream.Write(image);
            replaced++;
        }
        if (replaced == 0)
            throw new InvalidDataException("O EXE de origem não tem um ícone de 32 bits para substituir.");
    }

    public static void NotifyChanged(string path) => SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, path, IntPtr.Zero);

    /// <summary>
    /// Width, height and header length of a 32-bit uncompressed DIB: a BITMAPINFOHEADER whose
    /// biHeight counts the colour rows and the AND mask, so twice the height. Null for any other
    /// image, or when the entry is too short for its pixels and mask.
    /// </summary>
    private static (int Width, int Height, int Header)? Dib32(ReadOnlySpan<byte> head, int length)
    {
        if (head.Length < 40) return null;
        int header = BinaryPrimitives.ReadInt32LittleEndian(head);
        int width = BinaryPrimitives.ReadInt32LittleEndian(head[4..]);
        int height = BinaryPrimitives.ReadInt32LittleEndian(head[8..]) / 2;
        if (header < 40 || width <= 0 || height <= 0 || BinaryPrimitives.ReadUInt16LittleEndian(head[14..]) != 32 ||
            BinaryPrimitives.ReadInt32LittleEndian(head[16..]) != 0)
            return null;
        return header + (long)height * (width * 4L + (width + 31) / 32 * 4) <= length ? (width, height, header) : null;
    }

    /// <summary>
    /// File offset and length of every RT_ICON image; none when the file is not a PE image with
    /// resources.
    /// </summary>
    private static List<(long Offset, int Length)> FindIconImages(FileStream stream)
    {
        var images = new List<(long Offset, int Length)>();
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        uint U32(long offset) { stream.Position = offset; return reader.ReadUInt32(); }
        ushort U16(long offset) { stream.Position = offset; return reader.ReadUInt16(); }
        try
        {
            if (U16(0) != 0x5A4D) return images; // "MZ"
            long pe = U32(0x3C);
            if (U32(pe) != 0x4550) return images; // "PE\0\0"
            int sections = U16(pe + 6);
            long optional = pe + 24, table = optional + U16(pe + 20);
            // The data directories follow NumberOfRvaAndSizes, at 96 in a PE32 optional header
            // and at 112 in a PE32+ one; entry 2 is the resource table.
            ushort magic = U16(optional);
            if (magic != 0x10B && magic != 0x20B) return images;
            long directories = optional + (magic == 0x20B ? 112 : 96);
            if (U32(directories - 4) <= 2) return images;
            // An RVA lies in the section whose raw data covers it; -1 when none does.
            long Map(uint rva)
            {
                for (int i = 0; i < sections; i++)
                {
                    long section = table + i * 40;
                    uint address = U32(section + 12);
                    if (rva >= address && rva - address < U32(section + 16)) return U32(section + 20) + (long)(rva - address);
                }
                return -1;
            }
            long root = Map(U32(directories + 16));
            if (root < 0) return images;
            // Each directory holds its named, then its ID entries; an entry's high bit marks a
            // subdirectory, and its offset counts from the resource root.
            List<(uint Name, uint Target)> Entries(long directory)
            {
                var entries = new List<(uint Name, uint Target)>();
                int count = U16(directory + 12) + U16(directory + 14);
                for (int i = 0; i < count; i++)
                    entries.Add((U32(directory + 16 + i * 8), U32(directory + 20 + i * 8)));
                return entries;
            }
            const uint Subdirectory = 0x80000000;
            foreach (var type in Entries(root).Where(e => e.Name == 3 && e.Target >= Subdirectory)) // RT_ICON
                foreach (var name in Entries(root + (type.Target & ~Subdirectory)).Where(e => e.Target >= Subdirectory))
                    foreach (var language in Entries(root + (name.Target & ~Subdirectory)).Where(e => e.Target < Subdirectory))
                    {
                        long offset = Map(U32(root + language.Target));
                        uint length = U32(root + language.Target + 4);
                        if (offset >= 0 && offset + length <= stream.Length) images.Add((offset, (int)length));
                    }
        }
        catch (EndOfStreamException)
        {
            // A truncated file yields the images found before its end.
        }
        return images;
    }
}
