/*
 * Holds the launcher's theme images in memory, keyed by component name, each as an ImageSequence.
 * In the player, with no directory given and a package loaded, images come from the package's
 * theme/ entries. Otherwise they are read from the theme folder, preferring a .gif over a .png of
 * the same key. Import, ImportBytes, Reset and Restore record keys in a changed set that Save
 * later writes back to disk. Snapshot turns the images into theme/-prefixed file bytes for
 * packaging or export.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace EltaBex.Launcher;

public sealed class ThemeAssets
{
    public static readonly string[] Buttons =
    [
        "Play", "Check", "Cancel", "Minimize", "Close", "Whatsapp", "Discord",
        "Facebook", "Site", "Register", "Download"
    ];
    public static readonly string[] ProgressParts = ["track", "fill", "decoration", "peak"];
    /// <summary>
    /// True for names such as FileProgress-track or TotalProgress-peak: one of the two bar names, a
    /// hyphen, then one of ProgressParts.
    /// </summary>
    public static bool IsProgressImage(string key) =>
        new[] { "FileProgress", "TotalProgress" }.Any(bar =>
            ProgressParts.Any(part => key == bar + "-" + part));
    private readonly string directory;
    private readonly Dictionary<string, ImageSequence> images = new();
    /// <summary>
    /// Keys edited since the last Save, including removed ones; Save writes or deletes only these.
    /// </summary>
    private readonly HashSet<string> changed = [];

    public ThemeAssets(string? directory = null)
    {
        this.directory = directory ?? Path.Combine(Services.LauncherConfig.ProjectDirectory, "theme");
        if (directory is null && Services.PlayerPackage.Current is { } player)
        {
            foreach (var entry in player.Files.Where(p => p.Key.StartsWith("theme/", StringComparison.Ordinal)))
            {
                // Strips the six-character theme/ prefix and the four-character extension, so
                // theme/logo.png becomes logo. Images loaded this way are not marked changed.
                SetImage(entry.Key[6..^4], ImageSequence.Decode(entry.Value));
            }
            return;
        }
        // The key order is app-icon, logo, background, each button and its hover, then every
        // progress part of both bars. Keys with neither file stay absent.
        foreach (string key in Buttons.SelectMany(b => new[] { b, b + "-hover" })
                     .Prepend("background").Prepend("logo").Prepend("app-icon")
                     .Concat(new[] { "FileProgress", "TotalProgress" }.SelectMany(bar => ProgressParts.Select(part => bar + "-" + part))))
        {
            string gif = Path.Combine(this.directory, key + ".gif");
            string png = Path.Combine(this.directory, key + ".png");
            string path = File.Exists(gif) ? gif : png;
            if (File.Exists(path)) SetImage(key, ReadFile(path));
        }
    }

    public BitmapSource? Get(string key) => GetSequence(key)?.Frames[0];
    public ImageSequence? GetSequence(string key) => images.GetValueOrDefault(key);

    public Dictionary<string, ImageSequence> Capture() => new(images);

    public void Restore(IReadOnlyDictionary<string, ImageSequence> snapshot)
    {
        // Marking both the old and the restored keys as changed lets Save delete files for keys
        // that vanished and rewrite the ones that remain.
        changed.UnionWith(images.Keys); changed.UnionWith(snapshot.Keys);
        images.Clear();
        foreach (var item in snapshot) images.Add(item.Key, item.Value);
    }

    public Dictionary<string, byte[]> Snapshot() =>
        images.ToDictionary(p => "theme/" + p.Key + Extension(p.Value), p => Bytes(p.Value));

    public void Import(string key, string path)
    {
        ValidateKey(key);
        // A hover image needs its normal image first; Play-hover is the one exception.
        if (key.EndsWith("-hover", StringComparison.Ordinal) && key != "Play-hover" &&
            Get(key[..^6]) is null) throw new InvalidOperationException("Escolha a imagem normal desse botão antes da imagem ao passar o mouse.");
        var sequence = ReadFile(path);
        // The app icon keeps only its first frame, as a still image.
        SetImage(key, key == "app-icon" ? ImageSequence.Still(sequence.Frames[0]) : sequence);
        changed.Add(key);
    }

    public void ImportBytes(string key, byte[] bytes)
    {
        ValidateKey(key);
        SetImage(key, ImageSequence.Decode(bytes));
        changed.Add(key);
    }

    public void Reset(string key)
    {
        ValidateKey(key);
        images.Remove(key);
        changed.Add(key);
        // Resetting a button also drops its hover image, so no hover image is left without a
        // normal one.
        if (Buttons.Contains(key))
        {
            images.Remove(key + "-hover");
            changed.Add(key + "-hover");
        }
    }

    public void Save()
    {
        if (changed.Count == 0) return;
        Directory.CreateDirectory(directory);
        foreach (string key in changed.ToArray())
        {
            if (images.TryGetValue(key, out var image))
            {
                string extension = Extension(image);
                string path = Path.Combine(directory, key + extension);
                string temp = path + ".tmp";
                try
                {
                    // Writing to a .tmp file and then moving it over the target keeps a partial
                    // write from replacing the existing image.
                    File.WriteAllBytes(temp, Bytes(image));
                    File.Move(temp, path, overwrite: true);
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
                // A key is stored as either GIF or PNG, so the other format's file is removed.
                // Otherwise the constructor, which prefers .gif, could load an old GIF.
                string other = Path.Combine(directory, key + (extension == ".gif" ? ".png" : ".gif"));
                if (File.Exists(other)) File.Delete(other);
            }
            else
            {
                foreach (string extension in new[] { ".gif", ".png" })
                {
                    string path = Path.Combine(directory, key + extension);
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            changed.Remove(key);
        }
    }

    public void ExportTo(string targetDirectory)
    {
        // Exporting into its own folder is skipped; the comparison ignores case and a trailing
        // separator. Files in the target that are not in the snapshot are left alone.
        if (Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar)
            .Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(targetDirectory);
        foreach (var (entry, bytes) in Snapshot())
            File.WriteAllBytes(Path.Combine(targetDirectory, entry["theme/".Length..]), bytes);
    }

    private static string Extension(ImageSequence image) => image.GifBytes is null ? ".png" : ".gif";

    private void SetImage(string key, ImageSequence sequence)
    {
        // Rejects the change if the total in-memory size, counted without this key's old image,
        // would exceed 256 MB. For example, a still 1920x1080 image counts 1920*1080*4 = 8,294,400
        // bytes.
        if (images.Where(p => p.Key != key).Sum(p => Measure(p.Value)) + Measure(sequence) > 256L * 1024 * 1024)
            throw new InvalidDataException(
                "As imagens deste modelo ultrapassam 256 MB na memória. Reduza as dimensões ou a quantidade de quadros dos GIFs.");
        images[key] = sequence;
    }

    internal static long Measure(ImageSequence image) =>
        (image.GifBytes?.LongLength ?? 0) + image.Frames.Sum(f => (long)f.PixelWidth * f.PixelHeight * 4);

    private static ImageSequence ReadFile(string path)
    {
        if (new FileInfo(path).Length > 32L * 1024 * 1024)
            throw new InvalidDataException("Escolha uma imagem com até 32 MB.");
        return ImageSequence.Decode(File.ReadAllBytes(path));
    }

    private static byte[] Bytes(ImageSequence image)
    {
        // GIFs are returned as their original bytes; anything else is re-encoded as a single-frame
        // PNG from its first frame.
        if (image.GifBytes is { } gif) return gif;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image.Frames[0]));
        using var memory = new MemoryStream();
        encoder.Save(memory);
        return memory.ToArray();
    }

    private static void ValidateKey(string key)
    {
        if (key is not ("background" or "logo" or "app-icon") &&
            !Buttons.Contains(key) && !Buttons.Any(b => b + "-hover" == key) && !IsProgressImage(key))
            throw new ArgumentException("Este componente não aceita imagem.");
    }
}
