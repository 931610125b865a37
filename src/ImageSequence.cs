using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EltaBex.Launcher;

/// <summary>
/// The frozen frames of one theme image and how long each one shows, in milliseconds. A GIF keeps
/// its original bytes so it is saved and packed as a GIF; every other image is saved as PNG.
/// </summary>
public sealed class ImageSequence
{
    private ImageSequence(IReadOnlyList<BitmapSource> frames, IReadOnlyList<int> delays, byte[]? gifBytes)
    {
        Frames = frames; Delays = delays; GifBytes = gifBytes;
    }

    public IReadOnlyList<BitmapSource> Frames { get; }
    public IReadOnlyList<int> Delays { get; }
    public byte[]? GifBytes { get; }

    [return: NotNullIfNotNull(nameof(frame))]
    public static ImageSequence? Still(BitmapSource? frame)
    {
        if (frame is null) return null;
        if (frame.CanFreeze) frame.Freeze();
        return new ImageSequence([frame], [100], null);
    }

    /// <summary>
    /// Bytes that are not an image throw the decoder's own error. OnLoad reads everything before
    /// the stream is disposed.
    /// </summary>
    public static ImageSequence Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        if (bytes.AsSpan().StartsWith("GIF8"u8))
            return DecodeGif(bytes, new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad));
        // PNG, JPEG, BMP or ICO: only the first frame is kept.
        var first = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        first.Freeze();
        return new([first], [100], null);
    }

    /// <summary>
    /// A GIF frame may hold only the part that changed, so each one is drawn at its offset onto a
    /// Pbgra32 canvas the size of the logical screen, and the canvas is what is kept. Disposal 2
    /// clears the frame's rectangle after it shows; disposal 3 puts back the canvas as it was
    /// before the frame.
    /// </summary>
    private static ImageSequence DecodeGif(byte[] bytes, BitmapDecoder decoder)
    {
        int width = Read(decoder.Metadata, "/logscrdesc/Width") is > 0 and int w ? w : decoder.Frames[0].PixelWidth;
        int height = Read(decoder.Metadata, "/logscrdesc/Height") is > 0 and int h ? h : decoder.Frames[0].PixelHeight;
        int stride = width * 4;
        var canvas = new byte[stride * height];
        var frames = new List<BitmapSource>();
        var delays = new List<int>();
        foreach (var frame in decoder.Frames)
        {
            var metadata = frame.Metadata as BitmapMetadata;
            // Offsets are clamped to the canvas, so a frame placed beyond it draws nothing.
            int left = Math.Min(Read(metadata, "/imgdesc/Left") ?? 0, width);
            int top = Math.Min(Read(metadata, "/imgdesc/Top") ?? 0, height);
            int right = Math.Min(width, left + frame.PixelWidth), bottom = Math.Min(height, top + frame.PixelHeight);
            int disposal = Read(metadata, "/grctlext/Disposal") ?? 0;
            var before = disposal == 3 ? (byte[])canvas.Clone() : null;
            var pixels = new byte[frame.PixelWidth * frame.PixelHeight * 4];
            new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0).CopyPixels(pixels, frame.PixelWidth * 4, 0);
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    int source = ((y - top) * frame.PixelWidth + x - left) * 4;
                    // GIF transparency is all or nothing: an opaque pixel replaces the canvas
                    // pixel and a transparent one leaves it.
                    if (pixels[source + 3] != 0) Array.Copy(pixels, source, canvas, y * stride + x * 4, 4);
                }
            var composed = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, canvas, stride);
            composed.Freeze();
            frames.Add(composed);
            // The delay is stored in hundredths of a second. 0 or a missing value shows for 100 ms.
            delays.Add(Read(metadata, "/grctlext/Delay") is > 0 and int delay ? delay * 10 : 100);
            if (disposal == 2)
                for (int y = top; y < bottom; y++) Array.Clear(canvas, y * stride + left * 4, (right - left) * 4);
            else if (before is not null) canvas = before;
        }
        return new(frames, delays, bytes);
    }

    private static int? Read(BitmapMetadata? metadata, string query) =>
        metadata is not null && metadata.ContainsQuery(query) && metadata.GetQuery(query) is { } value
            ? Convert.ToInt32(value) : null;
}
