/*
 * Builds the players' executable. It checks the config and layout, then bundles them with the
 * theme images as a map of names to bytes. It copies the source executable to a staged file,
 * swapping in an icon when one is available. Finally it hands the staged file and the map to the
 * package exporter, which produces the output.
 */
using System.Text.Json;
using System.IO;
using System.Windows.Media.Imaging;

namespace EltaBex.Launcher;

public static class PlayerBuilder
{
    public static async Task BuildAsync(string source, string output,
        Services.LauncherConfig config,
        Dictionary<string, Services.LayoutItem> layout, ThemeAssets theme,
        BitmapSource? icon = null)
    {
        // Round-trips the config through Parse and discards the result, so any exception Parse
        // raises stops the build before anything is written.
        _ = Services.LauncherConfig.Parse(JsonSerializer.Serialize(config, Services.LauncherConfig.JsonOptions));
        foreach (var pair in layout)
            Services.LayoutStore.Validate(pair.Value, pair.Key == "Logo" ||
                Services.LayoutStore.IsCustomText(pair.Key));

        var files = theme.Snapshot();
        files["launcher.json"] = System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(config, Services.LauncherConfig.JsonOptions));
        files["layout.json"] = System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(layout, Services.LauncherConfig.JsonOptions));

        source = Path.GetFullPath(source);
        output = Path.GetFullPath(output);
        if (source.Equals(output, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Escolha outro nome para o EXE dos jogadores.");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // The random suffix keeps the intermediate copy from clashing with an existing file; the
        // finally block removes it whether export succeeds or throws.
        string staged = output + "." + Guid.NewGuid().ToString("N") + ".building.exe";
        try
        {
            BitmapSource? appIcon = theme.Get("app-icon") ?? icon;
            if (appIcon != null)
                await ExecutableIcon.ExportAsync(source, staged, appIcon);
            else
                await Task.Run(() => File.Copy(source, staged, overwrite: false));
            await Task.Run(() => Services.PlayerPackage.Export(staged, output, files));
            ExecutableIcon.NotifyChanged(output);
        }
        finally
        {
            if (File.Exists(staged)) File.Delete(staged);
        }
    }
}
