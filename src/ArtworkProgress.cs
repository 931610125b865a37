/*
 * Draws a progress bar from up to four image sequences stacked in order: track, fill clipped to
 * the Value percentage, decoration, and a peak glow at the fill's edge. Brushes stand in when
 * track or fill artwork is missing. While any layer animates, a 33 ms timer only invalidates the
 * visual, and OnRender picks each layer's frame from one shared Stopwatch. That keeps all layers
 * in step, and a late tick does not slow playback.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EltaBex.Launcher.Services;

namespace EltaBex.Launcher;

/// <summary>Paints one animated/static progress asset layer by layer.</summary>
public sealed class ArtworkProgress : FrameworkElement {
    /// <summary>
    /// Every property is registered with AffectsRender and the shared Changed callback, so any
    /// change both redraws and re-checks the timer.
    /// </summary>
    private static DependencyProperty Property(string name, Type type, object? initial = null) =>
        DependencyProperty.Register(name, type, typeof(ArtworkProgress),
            new FrameworkPropertyMetadata(initial, FrameworkPropertyMetadataOptions.AffectsRender, Changed));

    public static readonly DependencyProperty ValueProperty = Property(nameof(Value), typeof(double), 0.0);
    public static readonly DependencyProperty TrackProperty = Property(nameof(Track), typeof(ImageSequence));
    public static readonly DependencyProperty FillProperty = Property(nameof(Fill), typeof(ImageSequence));
    public static readonly DependencyProperty DecorationProperty = Property(nameof(Decoration), typeof(ImageSequence));
    public static readonly DependencyProperty PeakProperty = Property(nameof(Peak), typeof(ImageSequence));
    public static readonly DependencyProperty PeakOffsetXProperty = Property(nameof(PeakOffsetX), typeof(double), -11.0);
    public static readonly DependencyProperty PeakOffsetYProperty = Property(nameof(PeakOffsetY), typeof(double), -1.0);
    /// <summary>
    /// A PeakWidth or PeakHeight of 0 means that dimension is derived from the glow image.
    /// </summary>
    public static readonly DependencyProperty PeakWidthProperty = Property(nameof(PeakWidth), typeof(double), 0.0);
    public static readonly DependencyProperty PeakHeightProperty = Property(nameof(PeakHeight), typeof(double), 0.0);
    public static readonly DependencyProperty CenterPeakProperty = Property(nameof(CenterPeak), typeof(bool), false);
    public static readonly DependencyProperty FillBrushProperty = Property(nameof(FillBrush), typeof(Brush), Brushes.White);
    public static readonly DependencyProperty TrackBrushProperty = Property(nameof(TrackBrush), typeof(Brush), Brushes.Transparent);

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public ImageSequence? Track { get => (ImageSequence?)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }
    public ImageSequence? Fill { get => (ImageSequence?)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public ImageSequence? Decoration { get => (ImageSequence?)GetValue(DecorationProperty); set => SetValue(DecorationProperty, value); }
    public ImageSequence? Peak { get => (ImageSequence?)GetValue(PeakProperty); set => SetValue(PeakProperty, value); }
    public double PeakOffsetX { get => (double)GetValue(PeakOffsetXProperty); set => SetValue(PeakOffsetXProperty, value); }
    public double PeakOffsetY { get => (double)GetValue(PeakOffsetYProperty); set => SetValue(PeakOffsetYProperty, value); }
    public double PeakWidth { get => (double)GetValue(PeakWidthProperty); set => SetValue(PeakWidthProperty, value); }
    public double PeakHeight { get => (double)GetValue(PeakHeightProperty); set => SetValue(PeakHeightProperty, value); }
    public bool CenterPeak { get => (bool)GetValue(CenterPeakProperty); set => SetValue(CenterPeakProperty, value); }
    public Brush FillBrush { get => (Brush)GetValue(FillBrushProperty); set => SetValue(FillBrushProperty, value); }
    public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }

    /// <summary>The visual center of the artwork's hottest pixels (for a glowing peak).</summary>
    public static Point LightCenter(BitmapSource bitmap) {
        // Pbgra32 stores bytes as blue, green, red, alpha with premultiplied color, so transparent
        // pixels have zero brightness. The weights are the Rec. 709 luma coefficients.
        var pixels = new FormatConvertedBitmap(bitmap, PixelFormats.Pbgra32, null, 0);
        var bytes = new byte[pixels.PixelWidth * pixels.PixelHeight * 4];
        pixels.CopyPixels(bytes, pixels.PixelWidth * 4, 0);
        static double Brightness(byte[] value, int pixel) =>
            0.2126 * value[pixel + 2] + 0.7152 * value[pixel + 1] + 0.0722 * value[pixel];
        var peak = 0.0;
        for (var i = 0; i < bytes.Length; i += 4) peak = Math.Max(peak, Brightness(bytes, i));
        // Computes the brightness-weighted centroid of pixels within 90% of the brightest one,
        // adds .5 to reach pixel centers, and normalizes the result to 0..1. E.g. in a 4×1 image
        // where only pixel 3 is lit, x = 3.5 / 4 = 0.875. An all-black image gives the middle.
        double x = 0, y = 0, mass = 0;
        for (var i = 0; i < bytes.Length; i += 4) {
            var brightness = Brightness(bytes, i);
            if (brightness < peak * .9 || brightness <= 0) continue;
            x += (i / 4 % pixels.PixelWidth + .5) * brightness;
            y += (i / 4 / pixels.PixelWidth + .5) * brightness;
            mass += brightness;
        }
        return mass > 0 ? new Point(x / mass / pixels.PixelWidth, y / mass / pixels.PixelHeight) : new Point(.5, .5);
    }

    private IEnumerable<ImageSequence> Sequences() =>
        new[] { Track, Fill, Decoration, Peak }.OfType<ImageSequence>();
    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
        ((ArtworkProgress)sender).UpdateAnimation();
    }

    private readonly Stopwatch elapsed = new();
    private readonly DispatcherTimer timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// The cache is keyed by reference, so the pixel scan reruns only when Peak is replaced.
    /// </summary>
    private ImageSequence? anchorSource;
    private Point anchor;

    public ArtworkProgress() {
        IsHitTestVisible = false;
        timer.Tick += (_, _) => InvalidateVisual();
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => { timer.Stop(); elapsed.Stop(); };
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }

    private void UpdateAnimation() {
        // Stopwatch.Start resumes without resetting, so a hidden animation continues from where it
        // paused.
        if (IsLoaded && IsVisible && Sequences().Any(s => s.Frames.Count > 1)) {
            elapsed.Start();
            timer.Start();
        } else {
            timer.Stop();
            elapsed.Stop();
        }
    }

    private BitmapSource? Frame(ImageSequence? sequence) {
        if (sequence is null) return null;
        // Elapsed time is folded into one loop of the sequence, then the delays are walked in
        // order. E.g. delays 100, 50 and 100 with 1130 ms elapsed give 130. Frame 0 consumes 100,
        // leaving 30, which is under 50, so frame 1 is shown.
        var millis = elapsed.ElapsedMilliseconds % sequence.Delays.Sum();
        for (var i = 0; i < sequence.Frames.Count; i++) {
            if (millis < sequence.Delays[i]) return sequence.Frames[i];
            millis -= sequence.Delays[i];
        }
        return sequence.Frames[0];
    }

    protected override void OnRender(DrawingContext drawing) {
        base.OnRender(drawing);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        var track = Frame(Track);
        var fill = Frame(Fill);
        if (track is not null) drawing.DrawImage(track, bounds);
        else drawing.DrawRectangle(TrackBrush, null, bounds);

        // Value is a percentage, and NaN or infinity counts as empty. E.g. Value 45 on a 200-wide
        // control clips the fill to the left 90 units, so the artwork is cut rather than squeezed.
        var ratio = double.IsFinite(Value) ? Math.Clamp(Value / 100, 0, 1) : 0;
        if (ratio > 0) {
            drawing.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth * ratio, ActualHeight)));
            if (fill is not null) drawing.DrawImage(fill, bounds);
            else drawing.DrawRectangle(FillBrush, null, bounds);
            drawing.Pop();
        }

        var decoration = Frame(Decoration);
        if (decoration is not null) drawing.DrawImage(decoration, bounds);
        if (ratio > 0 && ratio < 1 && Frame(Peak) is { } glow) {
            // A user can scale the artwork, so every asset maps through its pixel ratio.
            var pixelRatio = ActualHeight / (track?.PixelHeight ?? fill?.PixelHeight ?? glow.PixelHeight);
            var width = PeakWidth > 0 ? PeakWidth : PeakHeight > 0 ? PeakHeight * glow.PixelWidth / glow.PixelHeight : glow.PixelWidth * pixelRatio;
            var height = PeakHeight > 0 ? PeakHeight : PeakWidth > 0 ? PeakWidth * glow.PixelHeight / glow.PixelWidth : glow.PixelHeight * pixelRatio;
            var fillWidth = ActualWidth * ratio;
            var x = fillWidth + PeakOffsetX;
            var y = PeakOffsetY;
            // Aligns the anchor, taken from Peak's first frame, with the fill edge and the
            // vertical middle, then adds the offsets. E.g. anchor (0.5, 0.5), glow 60×20, height
            // 40, fill edge 90 and default offsets give x = 90 − 11 − 30 = 49 and y = 20 − 10 − 1
            // = 9.
            if (CenterPeak) {
                if (!ReferenceEquals(anchorSource, Peak)) {
                    anchorSource = Peak;
                    anchor = LightCenter(Peak!.Frames[0]);
                }
                x -= anchor.X * width;
                y = ActualHeight / 2 - anchor.Y * height + PeakOffsetY;
            }
            drawing.DrawImage(glow, new Rect(x, y, width, height));
        }
    }
}
