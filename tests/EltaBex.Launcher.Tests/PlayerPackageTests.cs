/*
 * Tests PlayerPackage, which appends a project's files to a launcher EXE and reads them back. The
 * tests check that Read returns the files and the original EXE length, and that exporting from a
 * player EXE replaces the old package instead of stacking another. They also cover rejection of
 * damaged data, disallowed file names, a project without layout.json and an output that is its own
 * source. A refused export must create no output file.
 */
using System.Text;
using System.Text.Json;
using EltaBex.Launcher.Services;
using Xunit;

namespace EltaBex.Launcher.Tests;

public class PlayerPackageTests
{
    /// <summary>A project as the editor captures it: the whole layout, with the Play caption changed.</summary>
    internal static Dictionary<string, byte[]> ProjectFiles(string title = "Servidor Teste")
    {
        // The layout is serialised with LauncherConfig.JsonOptions, as the editor would save it.
        var layout = LayoutStore.Defaults();
        layout["Play"].Text = "JOGAR";
        return new()
        {
            ["launcher.json"] = Encoding.UTF8.GetBytes($$"""{ "launcher": { "title": "{{title}}" } }"""),
            ["layout.json"] = JsonSerializer.SerializeToUtf8Bytes(layout, LauncherConfig.JsonOptions),
            ["theme/Play.png"] = [1, 2, 3],
            ["theme/Whatsapp-hover.gif"] = [4, 5]
        };
    }

    /// <summary>Any small file serves as the launcher EXE.</summary>
    internal static string FakeExe(TempFolder folder, string name = "launcher.exe") => folder.File(name, "MZ fake launcher executable");

    [Fact]
    public void Export_AppendsAPackageThatReadReturns()
    {
        using var folder = new TempFolder();
        var exe = FakeExe(folder);
        var output = Path.Combine(folder.Path, "out", "Jogador.exe");

        PlayerPackage.Export(exe, output, ProjectFiles());

        var package = PlayerPackage.Read(output)!;
        // PrefixLength marks where the untouched EXE ends and the package begins.
        Assert.Equal(new FileInfo(exe).Length, package.PrefixLength);
        Assert.Equal(ProjectFiles().Keys.Order(), package.Files.Keys.Order());
        Assert.Equal([1, 2, 3], package.Files["theme/Play.png"]);
        // A plain EXE with no package gives null rather than an error.
        Assert.Null(PlayerPackage.Read(exe));
        // The output folder is created, and no temporary file is left beside the result.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(output)!));
    }

    [Fact]
    public void Export_FromAPlayerExe_ReplacesItsPackage()
    {
        using var folder = new TempFolder();
        var exe = FakeExe(folder);
        var first = Path.Combine(folder.Path, "first.exe");
        var second = Path.Combine(folder.Path, "second.exe");
        PlayerPackage.Export(exe, first, ProjectFiles("Primeiro"));

        PlayerPackage.Export(first, second, ProjectFiles("Segundo"));

        var package = PlayerPackage.Read(second)!;
        Assert.Equal(new FileInfo(exe).Length, package.PrefixLength);
        Assert.Contains("Segundo", Encoding.UTF8.GetString(package.Files["launcher.json"]));
        // The second EXE begins with the original EXE bytes, with the first package stripped.
        Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(second)[..(int)package.PrefixLength]);
    }

    [Fact]
    public void Read_RefusesADamagedPackage()
    {
        using var folder = new TempFolder();
        var output = Path.Combine(folder.Path, "player.exe");
        PlayerPackage.Export(FakeExe(folder), output, ProjectFiles());
        var bytes = File.ReadAllBytes(output);
        // Byte 40 lies past the short fake EXE text, inside the appended package.
        bytes[40] ^= 0xFF;
        File.WriteAllBytes(output, bytes);

        Assert.Throws<InvalidDataException>(() => PlayerPackage.Read(output));
    }

    [Theory]
    [InlineData("theme/evil.png")]
    [InlineData("theme/app-icon.gif")]
    [InlineData("../launcher.json")]
    public void Export_RefusesNamesOutsideTheAllowedSet(string name)
    {
        using var folder = new TempFolder();
        var files = ProjectFiles();
        // Only this one name is added to an otherwise valid project.
        files[name] = [0];

        Assert.Throws<InvalidDataException>(() => PlayerPackage.Export(FakeExe(folder), Path.Combine(folder.Path, "p.exe"), files));
        // A refused name stops the export before any output is written.
        Assert.False(File.Exists(Path.Combine(folder.Path, "p.exe")));
    }

    [Fact]
    public void Export_RefusesAProjectWithoutLayoutOrItsOwnSourceAsOutput()
    {
        using var folder = new TempFolder();
        var exe = FakeExe(folder);

        // A project holding only launcher.json, with no layout.json, is refused.
        Assert.Throws<InvalidDataException>(() => PlayerPackage.Export(exe, Path.Combine(folder.Path, "p.exe"), new Dictionary<string, byte[]> { ["launcher.json"] = [] }));
        // Using the source EXE as the output throws IOException rather than InvalidDataException.
        Assert.Throws<IOException>(() => PlayerPackage.Export(exe, exe, ProjectFiles()));
    }
}
