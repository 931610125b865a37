/*
 * Loads the launcher configuration from the first source that yields JSON. The order is
 * PlayerPackage text, then a marked block near the end of the running executable, then
 * launcher.json in the project directory, then an embedded resource. Parse rejects null sections
 * and out-of-range window sizes before the config is returned. LaunchGame finds the game
 * executable under the base directory and starts it.
 */
using System.IO;
using System.Text.Json;

namespace EltaBex.Launcher.Services;

public sealed class LauncherConfig
{
    public LauncherOptions Launcher { get; set; } = new();
    public Dictionary<string, string> Links { get; set; } = new();
    public GameOptions Game { get; set; } = new();
    public PatchOptions Patch { get; set; } = new();

    public static string BaseDirectory => AppContext.BaseDirectory;
    /// <summary>
    /// Studio mode depends only on the process file name containing that text, ignoring case.
    /// </summary>
    public static bool IsStudio => (Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "").Contains("EltaBex Studio", StringComparison.OrdinalIgnoreCase);
    /// <summary>Pasta do projeto (configuração) a exibir. O launcher usa a pasta do
    /// jogo; o Studio usa a subpasta <c>Projeto</c>.</summary>
    internal static string? EditingProjectDirectory { get; set; }
    /// <summary>
    /// An explicit EditingProjectDirectory wins. Otherwise a Studio process that is not a player
    /// package uses the Projeto subfolder, and anything else uses the base directory.
    /// </summary>
    public static string ProjectDirectory =>
        EditingProjectDirectory ?? (IsStudio && !PlayerPackage.IsPlayer ? Path.Combine(BaseDirectory, "Projeto") : BaseDirectory);
    public static JsonSerializerOptions JsonOptions { get; } = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public static LauncherConfig Load()
    {
        var json = PlayerPackage.Text("launcher.json");
        // O .exe do launcher carrega o envelope da configuração no fim.
        if (Environment.ProcessPath is { } selfPath && json is null)
            using (var stream = File.OpenRead(selfPath))
            {
                // Reads only the last 1 MiB, or the whole file if it is smaller. Latin1 decodes
                // each byte to one char, so the markers are found byte for byte.
                stream.Seek(Math.Max(0, stream.Length - 1024 * 1024), SeekOrigin.Begin);
                using var reader = new StreamReader(stream, System.Text.Encoding.Latin1);
                var tail = reader.ReadToEnd();
                // The final start marker is used, and the end marker is searched only after it. If
                // either is missing, json stays null and the next source is tried.
                var start = tail.LastIndexOf("__L2CFG_START__", StringComparison.Ordinal);
                var end = start < 0 ? -1 : tail.IndexOf("__L2CFG_END__", start + "__L2CFG_START__".Length, StringComparison.Ordinal);
                if (end >= 0) json = tail[(start + "__L2CFG_START__".Length)..end].Trim();
            }
        if (json is null && File.Exists(Path.Combine(ProjectDirectory, "launcher.json"))) json = File.ReadAllText(Path.Combine(ProjectDirectory, "launcher.json"));
        if (json is null)
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("EltaBex.Launcher.launcher.json")
                ?? throw new InvalidDataException("Configuração padrão não encontrada.");
            using var reader = new StreamReader(stream);
            json = reader.ReadToEnd();
        }
        return Parse(json);
    }

    public static LauncherConfig Parse(string json)
    {
        var loaded = JsonSerializer.Deserialize<LauncherConfig>(json, JsonOptions) ?? throw new InvalidDataException("Configuração vazia.");
        if (loaded.Launcher is null || loaded.Game is null || loaded.Patch is null || loaded.Links is null)
            throw new InvalidDataException("Configuração inválida: launcher, game, patch e links não podem ser nulos.");
        // NaN fails the range patterns' comparisons and would slip through, so finiteness is
        // checked first.
        if (!double.IsFinite(loaded.Launcher.Width) || !double.IsFinite(loaded.Launcher.Height) ||
            loaded.Launcher.Width is < 400 or > 3840 || loaded.Launcher.Height is < 250 or > 2160)
            throw new InvalidDataException("Dimensões do launcher fora dos limites (400–3840 × 250–2160).");
        return loaded;
    }

    public void LaunchGame()
    {
        // Tries the configured path first, then fixed fallbacks. The first resolved path that
        // exists is started.
        var exe = new[] { Game.ExecutableRelativePath, "system/l2.exe", "System/l2.exe", "l2.exe" }
            .Select(p => SafePaths.Resolve(BaseDirectory, p)).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("Não encontrei o l2.exe. Coloque o launcher na pasta do jogo ou ajuste game.executableRelativePath.");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
        { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = true });
    }
}

public sealed class LauncherOptions
{
    public string Title { get; set; } = "Updater EltaBex";
    public double Width { get; set; } = 900;
    public double Height { get; set; } = 535;
}

public sealed class GameOptions
{
    public string ExecutableRelativePath { get; set; } = "system/l2.exe";
}

public sealed class PatchOptions
{
    public bool Enabled { get; set; } = true;
    public string ManifestUrl { get; set; } = "";
    public string PackagesBaseUrl { get; set; } = "";
    public bool AutoCheckOnStartup { get; set; } = true;
}
