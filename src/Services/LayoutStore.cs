/*
 * Holds the launcher's component layout as a dictionary of LayoutItem keyed by component name,
 * built from hard-coded defaults and overlaid with layout.json. Load starts from Defaults, reads a
 * packaged copy or the file, fills any property the JSON omits from the default item, validates
 * each entry, and then generates the social buttons the file lacks from the Links row. Save
 * validates every entry before writing. Validate and AreaFor share one rule: Logo and custom text
 * keys may reach LogoOverflow pixels past each canvas edge, and every other key must stay inside
 * the canvas.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace EltaBex.Launcher.Services;

public static class LayoutStore
{
    public const double CanvasWidth = 900, CanvasHeight = 535;
    public const double LogoOverflow = 2048;
    public static readonly (string Key, string LinkKey, string Label)[] SocialButtons =
    [
        ("Whatsapp", "whatsapp", "WhatsApp"), ("Discord", "discord", "Discord"),
        ("Facebook", "facebook", "Facebook"), ("Site", "site", "Site"),
        ("Register", "register", "Cadastro"), ("Download", "download", "Download")
    ];
    public static bool IsSocial(string key) => SocialButtons.Any(b => b.Key == key);
    /// <summary>
    /// The key must be "Text_" followed by exactly 32 lowercase hex digits, so a key with uppercase
    /// hex is not custom text and Load ignores it.
    /// </summary>
    public static bool IsCustomText(string key) => Regex.IsMatch(key, "^Text_[a-f0-9]{32}$");
    public static LayoutItem NewText() => new() { X = 330, Y = 250, Width = 240, Height = 42, Text = "Novo texto", FontSize = 24, Layer = 10 };
    /// <summary>
    /// Logo and custom text get the area from -2048 to 2948 horizontally and from -2048 to 2583
    /// vertically; every other key gets 0–900 by 0–535. Validate passes "Logo" or an empty string
    /// here just to pick one of the two areas.
    /// </summary>
    public static (double X, double Y, double Right, double Bottom) AreaFor(string key)
    => key == "Logo" || IsCustomText(key)
        ? (-LogoOverflow, -LogoOverflow, CanvasWidth + LogoOverflow, CanvasHeight + LogoOverflow)
        : (0, 0, CanvasWidth, CanvasHeight);
    public static string FilePath => Path.Combine(LauncherConfig.ProjectDirectory, "layout.json");

    public static Dictionary<string, LayoutItem> Defaults()
    {
        Dictionary<string, LayoutItem> layout = new()
        {
            ["Background"] = new() { X = 0, Y = 0, Width = CanvasWidth, Height = CanvasHeight, Layer = -10 },
            ["Logo"] = new() { X = 340, Y = 95, Width = 220, Height = 100, Layer = 5, Visible = false },
            ["FileLabel"] = new() { X = 92, Y = 337, Width = 540, Height = 22, Text = "File progress" },
            ["Speed"] = new() { X = 642, Y = 337, Width = 154, Height = 22 },
            ["FileProgress"] = new() { X = 92, Y = 362, Width = 704, Height = 8, Foreground = "#EBC074", Background = "#70352A21", BorderWidth = 0 },
            ["TotalLabel"] = new() { X = 92, Y = 382, Width = 200, Height = 22, Text = "Total progress" },
            ["Counter"] = new() { X = 302, Y = 382, Width = 494, Height = 22 },
            ["TotalProgress"] = new() { X = 92, Y = 408, Width = 704, Height = 8, Foreground = "#DE4A32", Background = "#70352A21", BorderWidth = 0 },
            ["Status"] = new() { X = 92, Y = 427, Width = 480, Height = 30 },
            ["Check"] = new() { X = 580, Y = 427, Width = 138, Height = 30, Text = "Check files" },
            ["Cancel"] = new() { X = 726, Y = 427, Width = 70, Height = 30, Text = "Cancel" },
            ["Play"] = new() { X = 313.5, Y = 471, Width = 273, Height = 40, Text = "START GAME" },
            ["Links"] = new() { X = 300, Y = 298, Width = 400, Height = 30 },
            ["Minimize"] = new() { X = 744, Y = 66, Width = 24, Height = 24, Text = "−" },
            ["Close"] = new() { X = 780, Y = 66, Width = 24, Height = 24, Text = "×" }
        };
        // These six items share centered text, a translucent dark background and a 1 px border,
        // set after construction instead of in each initializer.
        foreach (string key in new[] { "Check", "Cancel", "Play", "Minimize", "Close", "Links" })
        {
            layout[key].Alignment = "Center";
            layout[key].Background = "#C0201711";
            layout[key].BorderWidth = 1;
        }
        layout["Speed"].Alignment = layout["Counter"].Alignment = "Right";
        // An empty set means all six social buttons are generated from the default Links row.
        AddSocialDefaults(layout, new HashSet<string>());
        return layout;
    }

    /// <summary>
    /// Lays out the social buttons as two rows of three, centered in the Links row. With the
    /// default row (X 300, Y 298, width 400, height 30), buttonWidth is min(96, 400/3 - 6) = 96,
    /// the group spans 3 × 102 = 306, so the columns start at X 347, 449 and 551, and the rows sit
    /// at Y 298 and 298 + 30 + 6 = 334.
    /// </summary>
    private static void AddSocialDefaults(Dictionary<string, LayoutItem> items, ISet<string> existing)
    {
        LayoutItem row = items["Links"];
        double buttonWidth = Math.Max(1, Math.Min(96, row.Width / 3 - 6));
        for (int index = 0; index < SocialButtons.Length; index++)
        {
            (string key, _, string label) = SocialButtons[index];
            // A key already in existing keeps the item Load took from the file.
            if (existing.Contains(key)) continue;
            // The serialize and deserialize round trip gives each button a new LayoutItem that
            // carries the row's serialized styling, so the buttons never share the Links instance.
            LayoutItem item = JsonSerializer.Deserialize<LayoutItem>(JsonSerializer.Serialize(row, LauncherConfig.JsonOptions), LauncherConfig.JsonOptions)!;
            item.Width = buttonWidth;
            item.Height = Math.Min(100, row.Height);
            item.X = Math.Clamp(row.X + (row.Width - 3 * (buttonWidth + 6)) / 2 + index % 3 * (buttonWidth + 6), 0, CanvasWidth - item.Width);
            item.Y = Math.Clamp(row.Y + (index / 3) * (item.Height + 6), 0, CanvasHeight - item.Height);
            item.Text = label;
            item.Visible = true;
            item.Enabled = true;
            items[key] = item;
        }
    }

    /// <summary>
    /// With no directory, a packaged layout.json from PlayerPackage takes precedence over the
    /// project file. With an explicit directory, only that folder's file is read. If there is no
    /// source, the defaults are returned.
    /// </summary>
    public static Dictionary<string, LayoutItem> Load(string? directory = null)
    {
        Dictionary<string, LayoutItem> layout = Defaults();
        string? packaged = directory is null ? PlayerPackage.Text("layout.json") : null;
        string file = directory is null ? FilePath : Path.Combine(directory, "layout.json");
        if (packaged is null && !File.Exists(file)) return layout;
        string json = packaged ?? File.ReadAllText(file);
        using JsonDocument document = JsonDocument.Parse(json);
        // The JSON is read twice: the typed result supplies the values, and the JsonDocument shows
        // which properties the file actually contains. A top-level JSON null throws.
        Dictionary<string, LayoutItem> loaded = JsonSerializer.Deserialize<Dictionary<string, LayoutItem>>(json, LauncherConfig.JsonOptions)
            ?? throw new InvalidDataException("layout.json está vazio.");
        foreach ((string key, LayoutItem? loadedItem) in loaded)
        {
            // Unknown keys are skipped unless they are custom text, which starts from NewText so
            // that missing fields have a base to copy from.
            if (!layout.ContainsKey(key))
            {
                if (!IsCustomText(key)) continue;
                layout[key] = NewText();
            }
            // One null entry aborts the whole load instead of being skipped.
            if (loadedItem is null)
                throw new InvalidDataException("Componente vazio: " + key);
            JsonElement raw = document.RootElement.GetProperty(key);
            // Property names are matched case-insensitively, so "x" in the file counts as present
            // for X.
            foreach (PropertyInfo property in typeof(LayoutItem).GetProperties())
                if (!raw.EnumerateObject().Any(p => p.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase)))
                    property.SetValue(loadedItem, property.GetValue(layout[key])); // keep defaults for fields missing from the file
            // A failing item throws out of Load, so a partially merged layout is never returned.
            Validate(loadedItem, key == "Logo" || IsCustomText(key));
            layout[key] = loadedItem;
        }
        // Social keys present in the file are kept as loaded; the others are laid out from the
        // Links row as loaded, not the default one.
        AddSocialDefaults(layout, new HashSet<string>(loaded.Keys));
        return layout;
    }
    /// <summary>
    /// Checks run in a fixed order, and the first failure throws InvalidDataException with a
    /// user-facing message. For example, a normal item at X 880 with width 30 reaches 910 and
    /// fails, while a Logo may reach up to 2948.
    /// </summary>
    public static void Validate(LayoutItem item, bool allowOutside = false)
    {
        var area = AreaFor(allowOutside ? "Logo" : string.Empty);
        if (item is null || !double.IsFinite(item.X) || !double.IsFinite(item.Y) || !double.IsFinite(item.Width) || !double.IsFinite(item.Height) ||
            item.X < area.X || item.Y < area.Y || item.Width < 1 || item.Height < 1 ||
            item.X + item.Width > area.Right || item.Y + item.Height > area.Bottom)
            throw new InvalidDataException(allowOutside ? "Logos e textos livres aceitam até 2048 px além de cada lado da arte, com tamanho mínimo de 1 × 1." : "O componente deve ficar dentro da área de 900 × 535, com tamanho mínimo de 1 × 1.");
        // A null color fails as well, so these four properties must always be set.
        foreach (string? color in new[] { item.Foreground, item.Background, item.BorderColor, item.HoverColor })
            ValidateColor(color);
        if (!double.IsFinite(item.ProgressPeakOffsetX) || !double.IsFinite(item.ProgressPeakOffsetY) ||
            Math.Abs(item.ProgressPeakOffsetX) > LogoOverflow || Math.Abs(item.ProgressPeakOffsetY) > LogoOverflow)
            throw new InvalidDataException("O deslocamento do brilho deve ficar entre -2048 e 2048 px.");
        // A zero peak size is accepted and, according to the message, means automatic size.
        if (!double.IsFinite(item.ProgressPeakWidth) || !double.IsFinite(item.ProgressPeakHeight) ||
            item.ProgressPeakWidth < 0 || item.ProgressPeakHeight < 0 ||
            item.ProgressPeakWidth > LogoOverflow || item.ProgressPeakHeight > LogoOverflow)
            throw new InvalidDataException("O tamanho da luz deve ficar entre 0 e 2048 px. Use 0 para tamanho automático.");
        if (!string.IsNullOrEmpty(item.GradientEnd)) ValidateColor(item.GradientEnd);
        // Opacity is checked as a 0–1 fraction even though the message shows it as a percentage.
        if (!double.IsFinite(item.FontSize) || item.FontSize is < 6 or > 200 || !double.IsFinite(item.Opacity) || item.Opacity is < 0 or > 1 ||
            !double.IsFinite(item.CornerRadius) || item.CornerRadius is < 0 or > 250 || !double.IsFinite(item.BorderWidth) || item.BorderWidth is < 0 or > 20 || item.Layer is < -100 or > 100)
            throw new InvalidDataException("Fonte: 6–200; opacidade: 0–100%; cantos: 0–250; borda: 0–20; camada: -100–100.");
        if (string.IsNullOrWhiteSpace(item.FontFamily) || item.FontFamily.Length > 100 ||
            item.Alignment is not ("Left" or "Center" or "Right") || item.ImageFit is not ("Uniform" or "Fill" or "UniformToFill" or "None"))
            throw new InvalidDataException("Fonte, alinhamento ou ajuste da imagem inválido.");
    }
    public static void ValidateColor(string? color)
    {
        // Only # followed by 6 or 8 hex digits of either case is accepted; the 3-digit short form
        // is rejected.
        if (color is null || !Regex.IsMatch(color, "^#([a-fA-F0-9]{6}|[a-fA-F0-9]{8})$"))
            throw new InvalidDataException("Use uma cor #RRGGBB ou #AARRGGBB (com transparência).");
    }
    /// <summary>
    /// Every entry is validated before any file work, so one invalid item leaves layout.json
    /// untouched.
    /// </summary>
    public static void Save(Dictionary<string, LayoutItem> layout)
    {
        foreach ((string key, LayoutItem item) in layout)
            Validate(item, key == "Logo" || IsCustomText(key));
        Directory.CreateDirectory(LauncherConfig.ProjectDirectory);
        // Writing to a .tmp file first means layout.json is only replaced once the full text has
        // been written; the finally block removes the leftover temporary file if writing or moving
        // fails.
        string temporary = FilePath + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(layout, LauncherConfig.JsonOptions));
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
