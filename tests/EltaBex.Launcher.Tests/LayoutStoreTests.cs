/*
 * Tests LayoutStore. Load merges layout.json over the defaults, with rules for unknown keys,
 * free-text items and the social buttons that follow the Links row. Validate rejects each kind of
 * bad value. Save writes the project layout only when every item is valid. The Save test sets the
 * static LauncherConfig.EditingProjectDirectory and resets it in finally, so the other tests still
 * see null.
 */
using EltaBex.Launcher.Services;
using Xunit;

namespace EltaBex.Launcher.Tests;

public class LayoutStoreTests
{
    /// <summary>
    /// A free-text key is "Text_" followed by 32 lower-case hex digits.
    /// </summary>
    const string FreeText = "Text_0123456789abcdef0123456789abcdef";

    [Fact]
    public void Load_MergesTheFileOverTheDefaults()
    {
        using var folder = new TempFolder();
        // The raw string uses $$, so single braces stay literal JSON and only {{FreeText}} is
        // interpolated.
        folder.File("layout.json", $$"""
        {
          "Play": { "x": 10, "text": "JOGAR" },
          "Links": { "x": 0, "y": 0 },
          "Discord": { "x": 700, "y": 20, "width": 50, "height": 20 },
          "Bogus": { "x": 1 },
          "Text_0123456789ABCDEF0123456789ABCDEF": { "text": "upper-case key" },
          "{{FreeText}}": { "text": "Olá", "x": -100 }
        }
        """);

        var layout = LayoutStore.Load(folder.Path);

        // Missing fields keep the defaults.
        Assert.Equal(10, layout["Play"].X);
        Assert.Equal("JOGAR", layout["Play"].Text);
        // The file gave only x and text for Play, so Y and Alignment come from the defaults.
        Assert.Equal(471, layout["Play"].Y);
        Assert.Equal("Center", layout["Play"].Alignment);
        // Unknown keys are dropped; a free text starts from NewText and may leave the canvas.
        Assert.False(layout.ContainsKey("Bogus"));
        // The upper-case variant of the key does not count as a free text and is dropped like any
        // other unknown key.
        Assert.DoesNotContain(layout.Keys, key => key.StartsWith("Text_0123456789ABCDEF"));
        Assert.Equal("Olá", layout[FreeText].Text);
        Assert.Equal(-100, layout[FreeText].X);
        Assert.Equal(LayoutStore.NewText().Width, layout[FreeText].Width);
        // Social buttons missing from the file follow the moved Links row; the one in the file stays.
        Assert.Equal((47, 0), (layout["Whatsapp"].X, layout["Whatsapp"].Y));
        // Register keeps its default text while its position shifts with Links.
        Assert.Equal((149, 36), (layout["Register"].X, layout["Register"].Y));
        Assert.Equal("Cadastro", layout["Register"].Text);
        Assert.Equal((700, 20, 50), (layout["Discord"].X, layout["Discord"].Y, layout["Discord"].Width));
    }

    [Fact]
    public void Load_RefusesAnInvalidComponent()
    {
        using var folder = new TempFolder();
        // X 800 breaks Play's bounds, and Load throws rather than skipping the item or falling
        // back to defaults.
        folder.File("layout.json", """{ "Play": { "x": 800 } }""");

        Assert.Throws<InvalidDataException>(() => LayoutStore.Load(folder.Path));
    }

    [Fact]
    public void Validate_RefusesEachKindOfBadValue()
    {
        // A 10 by 10 item at the origin is the valid base that each case changes in a single
        // field.
        static LayoutItem Item(Action<LayoutItem> change) { var item = new LayoutItem { Width = 10, Height = 10 }; change(item); return item; }

        LayoutStore.Validate(Item(_ => { }));
        // The canvas for ordinary controls; 2048 px beyond it for the logo and free texts.
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.X = -1)));
        // Exactly 2048 outside the canvas is still accepted for items allowed outside it.
        LayoutStore.Validate(Item(i => i.X = -2048), allowOutside: true);
        // Even items allowed outside the canvas have a limit, and Y 2600 passes it.
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.Y = 2600), allowOutside: true));
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.Width = 0.5)));
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.Height = double.NaN)));
        // Colours must be hex strings: a colour name is refused, and so is a five-digit hex value.
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.Foreground = "red")));
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.GradientEnd = "#12345")));
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.ProgressPeakOffsetX = 2049)));
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.ProgressPeakWidth = -1)));
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.Opacity = 1.5)));
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.FontFamily = " ")));
        Assert.Throws<InvalidDataException>(() => LayoutStore.Validate(Item(i => i.Alignment = "Justify")));
    }

    [Fact]
    public void Save_WritesTheProjectLayoutAndKeepsItWhenAnItemIsInvalid()
    {
        using var folder = new TempFolder();
        LauncherConfig.EditingProjectDirectory = folder.Path;
        try
        {
            var layout = LayoutStore.Defaults();
            layout["Status"].Text = "Pronto";
            layout[FreeText] = LayoutStore.NewText();
            // Save writes into the directory set above.
            LayoutStore.Save(layout);

            var saved = LayoutStore.Load(folder.Path);
            Assert.Equal("Pronto", saved["Status"].Text);
            Assert.True(saved.ContainsKey(FreeText));

            layout["Play"].Width = 5000;
            var before = File.ReadAllText(Path.Combine(folder.Path, "layout.json"));
            Assert.Throws<InvalidDataException>(() => LayoutStore.Save(layout));
            // The failed save leaves the earlier file byte for byte as it was.
            Assert.Equal(before, File.ReadAllText(Path.Combine(folder.Path, "layout.json")));
            // No temporary or backup file remains beside layout.json.
            Assert.Single(Directory.GetFiles(folder.Path));
        }
        finally { LauncherConfig.EditingProjectDirectory = null; }
    }
}
