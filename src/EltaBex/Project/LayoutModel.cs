/*
 * Holds the layout editor's model: a selection that keeps one primary key, a group move that stays
 * inside each item's area, and the mutable item properties. Capture snapshots bounds once before a
 * drag. Translate then applies the whole drag delta to those snapshots, so repeated calls during
 * one drag don't accumulate.
 */
namespace EltaBex.Launcher.Services;

/// <summary>Seleção do layout: sempre existe um item principal.</summary>
public sealed class LayoutSelection
{
    private readonly HashSet<string> keys;
    public LayoutSelection(string initial) { keys = [initial]; Primary = initial; }
    public string Primary { get; private set; }
    public IReadOnlyCollection<string> Keys => keys;
    public void SetSingle(string key) { keys.Clear(); keys.Add(key); Primary = key; }
    public bool PointerSelect(string key, bool additive)
    {
        // An additive click on an already selected item removes it unless it is the only one. If
        // it was primary, another remaining key becomes primary, and false reports the removal.
        if (additive && keys.Contains(key) && keys.Count > 1) { keys.Remove(key); if (Primary == key) Primary = keys.Last(); return false; }
        // Seleção sem Ctrl também deve apontar sempre para um item principal; mantém a seleção existente se o hit recebeu o clique.
        if (!additive && !keys.Contains(key)) keys.Clear();
        keys.Add(key); Primary = key; return true;
    }
}

public sealed record LayoutBounds(double X, double Y, double Width, double Height);

/// <summary>Move a seleção como grupo, preservando a forma e limitando o deslocamento à área de cada item.</summary>
public static class LayoutGroupMovement
{
    /// <summary>
    /// ToDictionary throws on a duplicate key, so keys are expected to be distinct.
    /// </summary>
    public static Dictionary<string, LayoutBounds> Capture(IReadOnlyDictionary<string, LayoutItem> layout, IEnumerable<string> keys) =>
        keys.ToDictionary(key => key, key => new LayoutBounds(layout[key].X, layout[key].Y, layout[key].Width, layout[key].Height));

    public static void Translate(IDictionary<string, LayoutItem> layout, IReadOnlyDictionary<string, LayoutBounds> origins, double dx, double dy)
    {
        if (origins.Count == 0) return;
        // The lower bound is the largest of the per-item leftward limits and the upper the
        // smallest rightward room, so the tightest item limits the group. For example, with area X
        // 0, items at X 10 and 40 give limits -10 and -40, so dx cannot go below -10.
        dx = Math.Clamp(dx, origins.Max(p => LayoutStore.AreaFor(p.Key).X - p.Value.X), origins.Min(p => LayoutStore.AreaFor(p.Key).Right - p.Value.X - p.Value.Width));
        dy = Math.Clamp(dy, origins.Max(p => LayoutStore.AreaFor(p.Key).Y - p.Value.Y), origins.Min(p => LayoutStore.AreaFor(p.Key).Bottom - p.Value.Y - p.Value.Height));
        // Positions come from the captured origins, not the items' current values.
        foreach (var (key, origin) in origins) { layout[key].X = origin.X + dx; layout[key].Y = origin.Y + dy; }
    }
}

/// <summary>
/// Mutable so Translate and the editor can change items in place. Colors, alignment and fit are
/// kept as strings.
/// </summary>
public sealed class LayoutItem
{
    public string Text { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string Foreground { get; set; } = "#FFF1D5";
    public string Background { get; set; } = "#00000000";
    public string BorderColor { get; set; } = "#806E532C";
    public string HoverColor { get; set; } = "#E0503A20";
    public string GradientEnd { get; set; } = "";
    public double FontSize { get; set; } = 13;
    public string FontFamily { get; set; } = "Segoe UI";
    public bool Bold { get; set; }
    public string Alignment { get; set; } = "Left";
    public double Opacity { get; set; } = 1;
    public double CornerRadius { get; set; } = 4;
    public double BorderWidth { get; set; } = 0;
    public int Layer { get; set; } = 0;
    public bool Visible { get; set; } = true;
    public bool UseImage { get; set; } = true;
    public bool HideWhenComplete { get; set; }
    public bool ProgressPeakVisible { get; set; } = true;
    public double ProgressPeakOffsetX { get; set; }
    public double ProgressPeakOffsetY { get; set; }
    public double ProgressPeakWidth { get; set; }
    public double ProgressPeakHeight { get; set; }
    public bool ProgressPeakCentered { get; set; }
    public bool Enabled { get; set; } = true;
    public string ImageFit { get; set; } = "Uniform";
    public bool ShowTextOnImage { get; set; }
}
