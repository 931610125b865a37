/*
 * Tests LauncherConfig: the embedded defaults Load falls back to, the cases Parse refuses with
 * InvalidDataException, and the FileNotFoundException LaunchGame throws when no game executable is
 * found.
 */
using EltaBex.Launcher.Services;
using Xunit;

namespace EltaBex.Launcher.Tests;

public class LauncherConfigTests
{
    [Fact]
    public void Load_FallsBackToTheEmbeddedDefault()
    {
        // No player package, no envelope and no launcher.json beside the test host.
        var config = LauncherConfig.Load();

        Assert.Equal("Updater EltaBex", config.Launcher.Title);
        Assert.Equal(900, config.Launcher.Width);
        Assert.Equal(535, config.Launcher.Height);
        Assert.False(config.Patch.Enabled);
        Assert.Equal("system/l2.exe", config.Game.ExecutableRelativePath);
        Assert.Equal(["discord", "download", "facebook", "register", "site", "whatsapp"], config.Links.Keys.Order());
        // Every link key exists by default but holds an empty value.
        Assert.All(config.Links.Values, Assert.Empty);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("""{ "links": null }""")]
    [InlineData("""{ "launcher": { "width": 399 } }""")]
    public void Parse_RefusesEmptyNullSectionsAndOutOfRangeSizes(string json)
    {
        // Covers a null document, a section set to null, and a width of 399 that lies outside the
        // accepted range.
        Assert.Throws<InvalidDataException>(() => LauncherConfig.Parse(json));
    }

    [Fact]
    public void LaunchGame_WithNoGameExecutable_ThrowsAMessage()
    {
        // The test host folder holds no l2.exe under any of the fallback paths.
        var config = new LauncherConfig { Game = { ExecutableRelativePath = "missing/game.exe" } };

        var error = Assert.Throws<FileNotFoundException>(config.LaunchGame);
        // The message names l2.exe, although the configured path points elsewhere.
        Assert.Contains("l2.exe", error.Message);
    }
}
