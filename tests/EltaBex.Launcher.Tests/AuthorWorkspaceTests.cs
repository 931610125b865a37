/*
 * Tests AuthorWorkspace.ImportNewest on a temporary tree. The Studio project is two days old, and
 * newer files sit beside it under launcher-wpf. The import must take the newest layout, theme and
 * launcher.json, drop theme files the newer source lacks, and move the replaced project into a
 * single Backups folder. It must also do this only once.
 */
using EltaBex.Launcher.Services;
using Xunit;

namespace EltaBex.Launcher.Tests;

public class AuthorWorkspaceTests
{
    [Fact]
    public void ImportNewest_CopiesTheNewestVisualsOnceAndBacksUpTheProject()
    {
        using var root = new TempFolder();
        var studio = Path.Combine(root.Path, "Studio");
        // Backdating the project files makes the launcher-wpf copies, written just now or one day
        // ago, the newest.
        var old = DateTime.UtcNow.AddDays(-2);
        File.SetLastWriteTimeUtc(root.File("Studio/Projeto/layout.json", "{}"), old);
        File.SetLastWriteTimeUtc(root.File("Studio/Projeto/theme/Close.png", "old close"), old);
        File.SetLastWriteTimeUtc(root.File("Studio/Projeto/launcher.json", """{ "launcher": { "title": "Antigo" } }"""), old);
        root.File("launcher-wpf/release/layout.json", """{ "Play": { "x": 1 } }""");
        root.File("launcher-wpf/release/theme/Discord-hover.png", "new hover");
        File.SetLastWriteTimeUtc(root.File("launcher-wpf/compilador/launcher.json", """{ "launcher": { "title": "Novo" } }"""), DateTime.UtcNow.AddDays(-1));

        // The trailing separator here and the plain path in the second call must both find the
        // same Studio folder.
        AuthorWorkspace.ImportNewest(studio + Path.DirectorySeparatorChar);

        var project = Path.Combine(studio, "Projeto");
        Assert.Contains("\"x\": 1", File.ReadAllText(Path.Combine(project, "layout.json")));
        Assert.Equal("new hover", File.ReadAllText(Path.Combine(project, "theme", "Discord-hover.png")));
        // Close.png exists only in the old project, so the import replaces the theme rather than
        // merging it.
        Assert.False(File.Exists(Path.Combine(project, "theme", "Close.png")));
        Assert.Contains("Novo", File.ReadAllText(Path.Combine(project, "launcher.json")));
        // Exactly one backup folder holds the project as it was before the import.
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(studio, "Backups")));
        Assert.Equal("old close", File.ReadAllText(Path.Combine(backup, "theme", "Close.png")));
        Assert.Contains("Antigo", File.ReadAllText(Path.Combine(backup, "launcher.json")));

        // The marker stops a second import.
        root.File("launcher-wpf/release/layout.json", "{}");
        AuthorWorkspace.ImportNewest(studio);
        Assert.Contains("\"x\": 1", File.ReadAllText(Path.Combine(project, "layout.json")));
    }
}
