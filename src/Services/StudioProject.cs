/*
 * Keeps a library of launcher projects for a studio folder: the fixed original project in
 * "Projeto", plus imported or copied projects, each in its own folder under "Projetos" with a
 * studio-project.json metadata file. List scans that folder. Import and CreateCopy check their
 * names and files, then hand off to Create, which writes everything into a dot-prefixed work
 * folder and renames it into place at the end. DiscoverPlayers imports player EXEs in "Jogadores"
 * that no project points to yet. Select and SavedSelection store the chosen project directory in a
 * text file, checking it against List.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EltaBex.Launcher.Services;

/// <summary>
/// SourceExe is the player EXE a project came from and is null for the original project; List
/// always replaces the saved Directory with the folder it actually found.
/// </summary>
public sealed record StudioProject(string Name, string Directory, string? SourceExe = null);

public static class StudioProjects
{
    public static List<StudioProject> List(string studio)
    {
        studio = Path.GetFullPath(studio);
        List<StudioProject> projects =
        [
            new("Projeto original", Path.Combine(studio, "Projeto"))
        ];
        string customRoot = Path.Combine(studio, "Projetos");
        // With no "Projetos" folder, only the original project is returned.
        if (!Directory.Exists(customRoot)) return projects;
        foreach (string directory in Directory
            .GetDirectories(customRoot)
            .OrderBy(p => p))
        {
            // Dot-prefixed folders are skipped, which hides the ".import-" work folders that
            // Create is still filling.
            if (Path.GetFileName(directory).StartsWith('.')) continue;
            string metadata = Path.Combine(directory, "studio-project.json");
            // A folder counts as a project only if both files exist; a malformed metadata file is
            // skipped by the JsonException catch below.
            if (!File.Exists(metadata) || !File.Exists(Path.Combine(directory, "launcher.json"))) continue;
            try
            {
                StudioProject? saved = JsonSerializer.Deserialize<StudioProject>(
                    File.ReadAllText(metadata),
                    LauncherConfig.JsonOptions);
                if (saved is not null) projects.Add(new(saved.Name, directory, saved.SourceExe));
            }
            catch (JsonException) { }
        }
        // The original project stays first and the rest sort by name ignoring case, so "beta" and
        // "Alpha" list as original, Alpha, beta.
        return projects.Take(1).Concat(projects.Skip(1).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    public static StudioProject Import(string studio, string executable)
    {
        // A null result from PlayerPackage.Read means the EXE carries no embedded player data.
        EmbeddedPlayerData package = PlayerPackage.Read(executable)
            ?? throw new InvalidDataException("Selecione um EXE de jogador gerado pelo EltaBex Studio.");
        // The full EXE path is stored as SourceExe so ValidateCopyName and DiscoverPlayers can
        // compare it with other full paths.
        return Create(
            studio,
            Path.GetFileNameWithoutExtension(executable),
            Path.GetFullPath(executable),
            package.Files);
    }

    public static string ValidateCopyName(string studio, string name)
    {
        name = name.Trim();
        // One trailing ".exe" is dropped, so " Meu Jogo.exe " becomes "Meu Jogo".
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4].Trim();
        // The pattern rejects reserved device names alone or followed by a dot, such as "con" or
        // "COM1.txt".
        if (name.Length is < 1 or > 80 || name is "." or ".." || name.EndsWith('.') ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            System.Text.RegularExpressions.Regex.IsMatch(
                name,
                "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            throw new InvalidDataException("Escolha um nome válido para o novo launcher.");
        string output = Path.GetFullPath(Path.Combine(studio, "Jogadores", name + ".exe"));
        // A conflict is a matching name, an existing project already sourced from the target EXE
        // path, or an existing file. It throws IOException, not InvalidDataException, so
        // SuggestCopyName can tell a taken name from an invalid one.
        if (List(studio).Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.SourceExe, output, StringComparison.OrdinalIgnoreCase)) ||
            File.Exists(output))
            throw new IOException("Esse nome já existe. Escolha outro para preservar o launcher anterior.");
        return name;
    }

    public static string SuggestCopyName(string studio)
    {
        for (int number = 1;; number++)
        {
            string candidate = "Launcher EltaBex" + (number == 1 ? "" : number);
            // Only a taken name moves on to the next number, giving "Launcher EltaBex", then
            // "Launcher EltaBex2", and so on.
            try { return ValidateCopyName(studio, candidate); }
            catch (IOException) { }
        }
    }

    public static StudioProject CreateCopy(
        string studio,
        string name,
        IReadOnlyDictionary<string, byte[]> files)
    {
        // Create gets the target EXE path only to record it as SourceExe.
        name = ValidateCopyName(studio, name);
        return Create(
            studio,
            name,
            Path.GetFullPath(Path.Combine(studio, "Jogadores", name + ".exe")),
            files);
    }

    private static StudioProject Create(
        string studio,
        string name,
        string source,
        IReadOnlyDictionary<string, byte[]> files)
    {
        if (!files.ContainsKey("launcher.json") || !files.ContainsKey("layout.json"))
            throw new InvalidDataException("Projeto incompleto.");
        // The config is parsed only as a check; its result is discarded.
        LauncherConfig.Parse(System.Text.Encoding.UTF8.GetString(files["launcher.json"]));
        // The second argument is true for the "Logo" key and for custom text keys.
        foreach (var (key, item) in JsonSerializer.Deserialize<Dictionary<string, LayoutItem>>(files["layout.json"],
            LauncherConfig.JsonOptions) ?? throw new InvalidDataException("Layout vazio."))
            LayoutStore.Validate(item, key == "Logo" || LayoutStore.IsCustomText(key));
        string root = Path.GetFullPath(Path.Combine(studio, "Projetos"));
        Directory.CreateDirectory(root);
        // One GUID names both the hidden work folder and the final "launcher-" folder.
        string workId = Guid.NewGuid().ToString("N");
        string work = SafePaths.Resolve(root, ".import-" + workId);
        string output = SafePaths.Resolve(root, "launcher-" + workId);
        StudioProject project = new(name, output, source);
        Directory.CreateDirectory(work);
        foreach (var (path, content) in files)
        {
            // Allowed entries are the two JSON files and theme files ending exactly in ".png" or
            // ".gif"; for example, "theme/bg.PNG" is rejected.
            if (path is not ("launcher.json" or "layout.json") &&
                (!path.StartsWith("theme/", StringComparison.Ordinal) ||
                 (!path.EndsWith(".png", StringComparison.Ordinal) && !path.EndsWith(".gif", StringComparison.Ordinal))))
                throw new InvalidDataException("Arquivo inválido no projeto.");
            string destination = SafePaths.Resolve(work, path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllBytes(destination, content);
        }
        // Metadata is written into the work folder, so List cannot see the project until the move
        // below.
        File.WriteAllText(Path.Combine(work, "studio-project.json"), JsonSerializer.Serialize(project, LauncherConfig.JsonOptions));
        LayoutStore.Load(work);
        // Both folders must lie strictly inside the "Projetos" root before the move.
        if (!work.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !output.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Pasta de projeto inválida.");
        // After the rename, List finds the project immediately, because the folder now has
        // metadata, launcher.json and no dot prefix.
        Directory.Move(work, output);
        return project;
    }

    public static void DiscoverPlayers(string studio)
    {
        List<StudioProject> known = List(studio);
        string folder = Path.GetFullPath(Path.Combine(studio, "Jogadores"));
        if (!Directory.Exists(folder)) return;
        // GetFiles returns full paths under a full folder path, so they can be compared directly
        // with stored SourceExe values.
        foreach (string executable in Directory.GetFiles(folder, "*.exe"))
            if (!known.Any(p => string.Equals(p.SourceExe, executable, StringComparison.OrdinalIgnoreCase))
                && PlayerPackage.Read(executable) is not null)
                known.Add(Import(studio, executable));
    }

    public static string SavedSelection(string studio)
    {
        studio = Path.GetFullPath(studio);
        string path = Path.Combine(studio, "projeto-selecionado.txt");
        if (File.Exists(path))
        {
            string selected = File.ReadAllText(path).Trim();
            // If the saved directory no longer matches a listed project, the original "Projeto"
            // folder is returned instead.
            StudioProject? project = List(studio).FirstOrDefault(p =>
                p.Directory.Equals(selected, StringComparison.OrdinalIgnoreCase));
            if (project is not null) return project.Directory;
        }
        return Path.Combine(studio, "Projeto");
    }

    public static void Select(string studio, StudioProject project)
    {
        if (!List(studio).Any(p => p.Directory.Equals(project.Directory, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Projeto não encontrado na biblioteca.");
        // The selection is stored in the file and also set as the current editing directory.
        File.WriteAllText(Path.Combine(studio, "projeto-selecionado.txt"), project.Directory);
        LauncherConfig.EditingProjectDirectory = project.Directory;
    }
}
