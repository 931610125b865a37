/*
 * Tests studio project handling: making project copies from a map of files, listing and selecting
 * them with the choice persisted, checking copy names, and importing exported player exes. Each
 * test uses a temporary folder as the studio root, with the original project in "Projeto", copies
 * in "Projetos" and player exes in "Jogadores".
 */
using EltaBex.Launcher.Services;
using Xunit;

namespace EltaBex.Launcher.Tests;

public class StudioProjectsTests
{
    [Fact]
    public void CreateCopy_AddsAProjectThatListAndSelectionFind()
    {
        using var studio = new TempFolder();
        // Select writes static launcher configuration, so the finally clears
        // EditingProjectDirectory to keep this copy from leaking into other tests.
        try
        {
            // Spaces around the name and an ".exe" suffix are trimmed from the project name, while
            // the player exe path keeps the suffix.
            var copy = StudioProjects.CreateCopy(studio.Path, "  Meu Jogo.exe ", PlayerPackageTests.ProjectFiles());
            var other = StudioProjects.CreateCopy(studio.Path, "alfa", PlayerPackageTests.ProjectFiles());

            Assert.Equal("Meu Jogo", copy.Name);
            Assert.Equal(Path.Combine(studio.Path, "Jogadores", "Meu Jogo.exe"), copy.SourceExe);
            Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(copy.Directory, "theme", "Play.png")));
            Assert.Equal("JOGAR", LayoutStore.Load(copy.Directory)["Play"].Text);
            // The original project is always listed first, ahead of the copies.
            Assert.Equal(["Projeto original", "alfa", "Meu Jogo"], StudioProjects.List(studio.Path).Select(p => p.Name));
            // No dot-named folders remain under Projetos once a copy is made.
            Assert.DoesNotContain(Directory.GetDirectories(Path.Combine(studio.Path, "Projetos")), d => Path.GetFileName(d).StartsWith('.'));

            // With nothing selected yet, the saved selection is the original project folder.
            Assert.Equal(Path.Combine(studio.Path, "Projeto"), StudioProjects.SavedSelection(studio.Path));
            StudioProjects.Select(studio.Path, copy);
            Assert.Equal(copy.Directory, StudioProjects.SavedSelection(studio.Path));
            Assert.Equal(copy.Directory, LauncherConfig.ProjectDirectory);
            // A selection whose folder is gone falls back to the original project.
            Directory.Delete(copy.Directory, true);
            Assert.Equal(Path.Combine(studio.Path, "Projeto"), StudioProjects.SavedSelection(studio.Path));
            // Selecting a copy whose folder is gone throws instead of saving it.
            Assert.Throws<IOException>(() => StudioProjects.Select(studio.Path, copy));
        }
        finally { LauncherConfig.EditingProjectDirectory = null; }
    }

    [Fact]
    public void CreateCopy_RefusesAnInvalidProjectBeforeListingIt()
    {
        using var studio = new TempFolder();
        var badLayout = PlayerPackageTests.ProjectFiles();
        // A button placed at x 5000 makes the layout invalid.
        badLayout["layout.json"] = """{ "Play": { "x": 5000 } }"""u8.ToArray();
        var badFile = PlayerPackageTests.ProjectFiles();
        // A file the project does not expect makes the copy invalid too.
        badFile["notes.txt"] = [0];

        Assert.Throws<InvalidDataException>(() => StudioProjects.CreateCopy(studio.Path, "A", badLayout));
        Assert.Throws<InvalidDataException>(() => StudioProjects.CreateCopy(studio.Path, "B", badFile));
        // Only the original project is listed, so neither failed copy left a folder behind.
        Assert.Single(StudioProjects.List(studio.Path));
    }

    [Fact]
    public void ValidateCopyName_RefusesInvalidAndTakenNames()
    {
        using var studio = new TempFolder();
        StudioProjects.CreateCopy(studio.Path, "Launcher EltaBex", PlayerPackageTests.ProjectFiles());
        studio.File(Path.Combine("Jogadores", "Existente.exe"), "x");

        // Empty, trailing dot, reserved device name and path separator are each refused as invalid
        // data.
        foreach (var name in new[] { "", "a.", "com1.txt", "a/b" })
            Assert.Throws<InvalidDataException>(() => StudioProjects.ValidateCopyName(studio.Path, name));
        // Names clash with existing copies regardless of case, and a clash throws IOException
        // rather than InvalidDataException.
        Assert.Throws<IOException>(() => StudioProjects.ValidateCopyName(studio.Path, "launcher eltabex"));
        // An exe already in Jogadores also takes the name.
        Assert.Throws<IOException>(() => StudioProjects.ValidateCopyName(studio.Path, "Existente"));
        // The suggestion appends a number to the taken name "Launcher EltaBex".
        Assert.Equal("Launcher EltaBex2", StudioProjects.SuggestCopyName(studio.Path));
    }

    [Fact]
    public void ImportAndDiscoverPlayers_TakeExportedPlayerExesOnce()
    {
        using var studio = new TempFolder();
        var players = Path.Combine(studio.Path, "Jogadores");
        var exe = PlayerPackageTests.FakeExe(studio);
        PlayerPackage.Export(exe, Path.Combine(players, "Servidor.exe"), PlayerPackageTests.ProjectFiles("Servidor"));
        studio.File(Path.Combine("Jogadores", "outro.exe"), "not a player");

        // Discovery runs twice to show an already imported player is not added again.
        StudioProjects.DiscoverPlayers(studio.Path);
        StudioProjects.DiscoverPlayers(studio.Path);

        // Skip(1) passes over the original project, leaving just the one import.
        var imported = Assert.Single(StudioProjects.List(studio.Path).Skip(1));
        Assert.Equal("Servidor", imported.Name);
        Assert.Equal(Path.Combine(players, "Servidor.exe"), imported.SourceExe);
        Assert.Contains("Servidor", File.ReadAllText(Path.Combine(imported.Directory, "launcher.json")));
        // The plain fake exe is no player package, so importing it throws.
        Assert.Throws<InvalidDataException>(() => StudioProjects.Import(studio.Path, exe));
    }
}
