/*
 * A one-time migration that gathers the newest project files into the studio's Projeto folder. The
 * candidate folders are Projeto itself plus the release and compilador folders of a sibling
 * launcher-wpf directory. The visuals (layout.json and the theme PNGs) come from the candidate
 * whose visual files were modified most recently. launcher.json is chosen separately by its own
 * timestamp, so the two may come from different folders. A marker file written last makes later
 * calls return early.
 */
using System.IO;

namespace EltaBex.Launcher.Services;

public static class AuthorWorkspace
{
    private static readonly string[] Images =
    [
        "background", "logo", "app-icon", "Play", "Play-hover", "Check", "Check-hover",
        "Cancel", "Cancel-hover", "Minimize", "Minimize-hover", "Close", "Close-hover",
        .. LayoutStore.SocialButtons.SelectMany(b => new[] { b.Key, b.Key + "-hover" })
    ];

    public static void ImportNewest(string studioDirectory)
    {
        string project = Path.Combine(studioDirectory, "Projeto");
        string marker = Path.Combine(project, ".migrated-to-studio");
        if (File.Exists(marker)) return;
        // Falls back to the studio directory itself when it has no parent, such as a drive root.
        string parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(studioDirectory))?.FullName ?? studioDirectory;
        string[] candidates = [project,
            Path.Combine(parent, "launcher-wpf", "release"),
            Path.Combine(parent, "launcher-wpf", "compilador")];
        string? source = candidates.Where(d => File.Exists(Path.Combine(d, "layout.json")))
            .OrderByDescending(VisualTime).FirstOrDefault();
        Directory.CreateDirectory(project);
        if (source is not null && !Path.GetFullPath(source).Equals(Path.GetFullPath(project), StringComparison.OrdinalIgnoreCase))
        {
            // Before Projeto's layout is overwritten, it and its config are copied to a fresh
            // GUID-named folder under Backups, so the plain copy cannot collide.
            if (File.Exists(Path.Combine(project, "layout.json")))
            {
                string backup = Path.Combine(studioDirectory, "Backups", Guid.NewGuid().ToString("N"));
                CopyVisual(project, backup);
                if (File.Exists(Path.Combine(project, "launcher.json")))
                    File.Copy(Path.Combine(project, "launcher.json"), Path.Combine(backup, "launcher.json"));
            }
            CopyVisual(source, project);
        }

        var config = candidates.Select(d => Path.Combine(d, "launcher.json"))
                               .Where(File.Exists)
                               .OrderByDescending(File.GetLastWriteTimeUtc)
                               .FirstOrDefault();
        string targetConfig = Path.Combine(project, "launcher.json");
        if (config is not null && !Path.GetFullPath(config).Equals(Path.GetFullPath(targetConfig), StringComparison.OrdinalIgnoreCase))
            File.Copy(config, targetConfig, overwrite: true);
        File.WriteAllText(marker, "Projeto unificado no EltaBex Studio.");
    }

    /// <summary>
    /// Returns the latest write time among layout.json and the known theme PNGs, or MinValue when
    /// none exist. Only folders with a layout.json reach here, so that file's time is the floor.
    /// </summary>
    private static DateTime VisualTime(string directory) => new[] { Path.Combine(directory, "layout.json") }
        .Concat(Images.Select(key => Path.Combine(directory, "theme", key + ".png")))
        .Where(File.Exists).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();

    private static void CopyVisual(string source, string target)
    {
        Directory.CreateDirectory(target);
        Directory.CreateDirectory(Path.Combine(target, "theme"));
        File.Copy(Path.Combine(source, "layout.json"), Path.Combine(target, "layout.json"), overwrite: true);
        foreach (string key in Images)
        {
            string from = Path.Combine(source, "theme", key + ".png");
            string to = Path.Combine(target, "theme", key + ".png");
            // Deleting a target image the source lacks makes the target mirror the source's set of
            // images instead of keeping older ones.
            if (File.Exists(from)) File.Copy(from, to, overwrite: true);
            else if (File.Exists(to)) File.Delete(to);
        }
    }
}
