/*
 * Hosts the launcher window: it positions and styles tagged border slots on a canvas from a layout
 * dictionary, applies theme images to the buttons, progress bars, logo and background, and runs a
 * patch check with live progress before starting the game. While an editor window is open, pointer
 * and keyboard input selects, drags, nudges and resizes slots. Editor events change the layout or
 * theme and then redraw through ApplyLayout, ApplyTheme, Highlight and RefreshInspector.
 * ApplyLayout and ApplyTheme both end in RecordEdit, which snapshots the layout JSON, theme images
 * and selection into the undo history, and RestoreEdit replays a snapshot under flags that stop
 * the redraw from recording again. The busy flag and updateCancellation tie a running patch to the
 * Play, Check and Cancel buttons and to closing the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Text.Json;
using EltaBex.Launcher.Services;

namespace EltaBex.Launcher;

public partial class MainWindow
{
    /// <summary>
    /// historyReady becomes true once OpenEditor has given the history its first baseline;
    /// restoringHistory blocks recording while a snapshot is being reapplied.
    /// </summary>
    bool historyReady, restoringHistory;
    readonly LauncherConfig config;
    readonly bool preview;
    /// <summary>
    /// Undo, redo and reset replace this dictionary as a whole, so a LayoutItem reference taken
    /// before one of those calls no longer belongs to the live layout.
    /// </summary>
    Dictionary<string, LayoutItem> layout;
    /// <summary>
    /// Filled from the XAML Border children whose Tag is a string, and later from custom text
    /// borders. Every key here must also exist in layout, because ApplyLayout indexes layout[key]
    /// for each slot.
    /// </summary>
    readonly Dictionary<string, Border> slots;
    CancellationTokenSource? updateCancellation;
    EditorWindow? editor;
    /// <summary>
    /// One client with a 30-minute timeout serves every patch run; OnClosing disposes it.
    /// </summary>
    readonly HttpClient client = new() { Timeout = TimeSpan.FromMinutes(30) };
    readonly ThemeAssets theme = new(null);
    readonly BitmapSource? nativeIcon = ExecutableIcon.ReadNativeIcon(Environment.ProcessPath);
    /// <summary>
    /// Holds each themed button's local Template value from before theming, which may be
    /// DependencyProperty.UnsetValue, so ApplyTheme can put back the template declared in XAML.
    /// </summary>
    readonly Dictionary<string, object> originalTemplates = new();
    readonly LayoutSelection selection = new("Play");
    /// <summary>
    /// Snapshots are compared with SameState and measured with HistoryMemory; the 100 is passed to
    /// EditorHistory together with them.
    /// </summary>
    readonly EditorHistory<EditState> history = new(SameState, HistoryMemory, 100);
    /// <summary>
    /// dragStart is the pointer position in Surface coordinates at press time. dragOrigins holds
    /// each selected item's bounds from that moment, so each move is applied as one offset from the
    /// origins instead of adding up step by step.
    /// </summary>
    Point dragStart;
    Border? dragged;
    Dictionary<string, LayoutBounds> dragOrigins = new();
    /// <summary>
    /// syncingSelection keeps the editor's SelectionChanged from collapsing a multi-selection that
    /// this window pushed itself; closing marks a close request that arrived during an update;
    /// updateCompleted feeds HideWhenComplete in SetBusy.
    /// </summary>
    bool syncingSelection, closing, busy, updateCompleted;

    /// <summary>
    /// The layout is stored as a JSON string, so later changes to the live LayoutItem objects
    /// cannot alter a stored snapshot. Primary and Selection rebuild the selection on restore.
    /// </summary>
    private sealed record EditState(string Layout, Dictionary<string, ImageSequence> Images, string Primary, string[] Selection);

    EditState CaptureEdit()
        => new(JsonSerializer.Serialize(layout, LauncherConfig.JsonOptions), theme.Capture(), selected, selection.Keys.ToArray());

    /// <summary>
    /// Compares the layout text and compares image sequences only by reference. Primary and
    /// Selection are not compared, so two states that differ only in selection count as the same.
    /// </summary>
    static bool SameState(EditState a, EditState b)
        => a.Layout == b.Layout &&
           a.Images.Count == b.Images.Count &&
           a.Images.All(pair => b.Images.TryGetValue(pair.Key, out var other) && ReferenceEquals(pair.Value, other));

    /// <summary>
    /// Estimates the bytes held by the history: two bytes per layout JSON character, plus the GIF
    /// bytes of each distinct sequence and four bytes per pixel of each distinct frame. The
    /// reference sets count an image shared by several states once; a 200×100 frame held by ten
    /// states adds 80,000 one time.
    /// </summary>
    static long HistoryMemory(IReadOnlyList<EditState> states)
    {
        var sequences = new HashSet<ImageSequence>(ReferenceEqualityComparer.Instance);
        var frames = new HashSet<BitmapSource>(ReferenceEqualityComparer.Instance);
        var total = states.Sum(static state => state.Layout.Length * 2L);
        foreach (var sequence in states.SelectMany(static state => state.Images.Values))
            if (sequences.Add(sequence)) {
                total += sequence.GifBytes?.Length ?? 0;
                foreach (var frame in sequence.Frames)
                    if (frames.Add(frame)) total += (long) frame.PixelWidth * frame.PixelHeight * 4;
            }
        return total;
    }

    void RecordEdit()
    {
        // Nothing is recorded outside edit mode, before the baseline exists, during a restore, or
        // in the middle of a drag or resize. Drags record once in EndComponentDrag, and resizes
        // record once in OnResizeCompleted.
        if (!EditMode || !historyReady || restoringHistory || dragged != null || ResizeHandle.IsDragging) return;
        history.Record(CaptureEdit());
        editor?.DisplayHistory(history.CanUndo, history.CanRedo);
    }

    public void UndoLayout() => RestoreEdit(false);
    public void RedoLayout() => RestoreEdit(true);

    /// <summary>
    /// Ends any drag and commits the editor's pending field values first. A failed commit aborts
    /// the restore. Both flags stay set for the whole redraw, so the redraw records nothing and the
    /// editor's selection echo cannot collapse the restored selection.
    /// </summary>
    void RestoreEdit(bool redo)
    {
        if (!EditMode || restoringHistory) return;
        EndComponentDrag();
        if (editor?.CommitPendingValues() != true) return;
        var restored = redo ? history.Redo() : history.Undo();
        if (restored == null) return;
        restoringHistory = syncingSelection = true;
        try {
            layout = JsonSerializer.Deserialize<Dictionary<string, LayoutItem>>(restored.Layout, LauncherConfig.JsonOptions)!;
            theme.Restore(restored.Images);
            // Custom text borders whose keys are not in the restored layout leave the surface;
            // EnsureCustomTexts then creates borders for restored custom texts that have none.
            // ToArray is needed because slots changes inside the loop.
            foreach (var key in slots.Keys.Where(LayoutStore.IsCustomText).Where(key => !layout.ContainsKey(key)).ToArray()) {
                Surface.Children.Remove(slots[key]);
                slots.Remove(key);
            }
            EnsureCustomTexts();
            // Rebuilds the selection from the keys that still exist: the first becomes the single
            // selection (or Play when none survive), the rest are added, and the saved primary is
            // reselected if it still exists.
            var selectedKeys = restored.Selection.Where(layout.ContainsKey).ToArray();
            selection.SetSingle(selectedKeys.FirstOrDefault() ?? "Play");
            foreach (var key in selectedKeys.Skip(1)) selection.PointerSelect(key, additive: true);
            if (layout.ContainsKey(restored.Primary)) selection.PointerSelect(restored.Primary, additive: false);
            editor?.SetComponents(slots.Keys.ToArray(), selected);
            ApplyLayout(); ApplyTheme(); Highlight(); RefreshInspector(); editor?.DisplayHistory(history.CanUndo, history.CanRedo);
        } finally { restoringHistory = syncingSelection = false; }
    }

    /// <summary>
    /// Ctrl+Z undoes, while Ctrl+Y or Ctrl+Shift+Z redoes. The check is skipped when a text box has
    /// focus, so its own undo keeps working. Returns true once the key is handled, which ends
    /// OnKeyDown.
    /// </summary>
    bool HistoryKey(KeyEventArgs e)
    {
        if (!EditMode || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || e.Key != Key.Z && e.Key != Key.Y) return false;
        if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return false;
        RestoreEdit(e.Key == Key.Y || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        e.Handled = true; return true;
    }

    void OnResizeCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) => RecordEdit();
    /// <summary>
    /// Many handlers index layout[selected], so the primary key has to name an existing layout
    /// entry; that is why removals and resets fall back to Play.
    /// </summary>
    string selected => selection.Primary;
    /// <summary>
    /// Edit mode lasts exactly as long as an editor window is open; the editor's Closed handler
    /// clears the field.
    /// </summary>
    bool EditMode => editor != null;

    /// <summary>
    /// Loads the layout, collects the tagged slots and hooks their pointer handlers, then applies
    /// layout and theme. On Loaded, the editor opens when editing is requested outside a player
    /// build; otherwise the window shows the preview or, if configured, starts the update check.
    /// </summary>
    public MainWindow(LauncherConfig config, bool edit, bool preview)
    {
        InitializeComponent();
        this.config = config;
        this.preview = preview;
        if (PlayerPackage.IsPlayer) StatusText.Text = PlayerText.Ready;
        Title = config.Launcher.Title;
        Width = config.Launcher.Width;
        Height = config.Launcher.Height;
        layout = LayoutStore.Load(null);
        slots = Surface.Children.OfType<Border>().Where(b => b.Tag is string).ToDictionary(b => (string) b.Tag!);
        foreach (var slot in slots.Values) {
            slot.PreviewMouseLeftButtonDown += OnSelect;
            slot.PreviewMouseMove += OnMove;
            slot.PreviewMouseLeftButtonUp += OnRelease;
        }
        EnsureCustomTexts();
        ApplyLayout();
        // Has to run before the first ApplyTheme, which replaces these templates; the stored
        // values are what ApplyTheme restores later.
        foreach (var name in ThemeAssets.Buttons) originalTemplates[name] = ((Button) slots[name].Child).ReadLocalValue(TemplateProperty);
        ApplyTheme();
        // Template changes can change button metrics, so user geometry is reapplied once after the new visuals exist.
        ApplyLayout(); ApplyTheme();
        Loaded += async (_, _) => {
            if (edit && !PlayerPackage.IsPlayer) OpenEditor();
            else if (preview) ShowPreview();
            else if (config.Patch.Enabled && config.Patch.AutoCheckOnStartup) await RunCheckAsync();
        };
    }

    void ApplyTheme()
    {
        // The icon comes from the theme, then from the running executable's own icon, then from
        // the embedded asset.
        Icon = theme.Get("app-icon") ?? nativeIcon ?? new BitmapImage(new Uri("pack://application:,,,/Updater EltaBex;component/Assets/app-icon.png"));
        Artwork.Source = theme.Get("background") ?? new BitmapImage(new Uri("pack://application:,,,/Updater EltaBex;component/Assets/launcher-art.png"));
        LogoImage.Source = theme.Get("logo");
        // The background animation falls back to a still frame of whatever Artwork now shows.
        AnimatedArtwork.SetNormal(Artwork, theme.GetSequence("background") ?? ImageSequence.Still((BitmapSource?) Artwork.Source));
        AnimatedArtwork.SetNormal(LogoImage, theme.GetSequence("logo"));
        ApplyProgressArtwork();
        foreach (var name in ThemeAssets.Buttons) {
            var button = (Button) slots[name].Child;
            var asset = theme.Get(name);
            var hover = theme.Get(name + "-hover");
            // Buttons with UseImage off, and buttons other than Play that have neither a normal
            // nor a hover image, get a layout-styled template. So the next branch can only be
            // reached by Play with no images and no caption, and it restores the XAML template.
            if (!layout[name].UseImage || name != "Play" && asset == null && hover == null) { button.Template = LayoutStyling.ButtonTemplate(layout[name]); continue; }
            if (asset == null && hover == null && !layout[name].ShowTextOnImage) {
                if (originalTemplates[name] == DependencyProperty.UnsetValue) button.ClearValue(TemplateProperty);
                else button.Template = (ControlTemplate) originalTemplates[name];
                continue;
            }
            // When the normal image is missing, Play uses the built-in start image and other
            // buttons reuse their hover image.
            asset ??= name == "Play" ? new BitmapImage(new Uri("pack://application:,,,/Updater EltaBex;component/Assets/start-btn.png")) : hover;
            // Play gets the built-in hover image only when the theme has neither a normal nor a
            // hover image for it.
            if (name == "Play" && hover == null && theme.Get(name) == null)
                hover = new BitmapImage(new Uri("pack://application:,,,/Updater EltaBex;component/Assets/start-btn-hover.png"));
            var root = new FrameworkElementFactory(typeof(Grid), "ButtonSurface");
            var image = new FrameworkElementFactory(typeof(Image), "ButtonArtwork");
            image.SetValue(Image.SourceProperty, asset);
            image.SetValue(Image.StretchProperty, Stretch.Fill);
            var normal = theme.GetSequence(name) ?? ImageSequence.Still(asset);
            // The hover sequence is the themed hover sequence, else a still of the hover image,
            // else the normal sequence.
            var animatedHover = theme.GetSequence(name + "-hover") ?? (hover == null ? normal : ImageSequence.Still(hover));
            // When either sequence has more than one frame, the frames are driven through the
            // AnimatedArtwork attached properties, and the static hover trigger below is not
            // added.
            var animated = normal.Frames.Count > 1 || animatedHover!.Frames.Count > 1;
            if (animated) {
                image.SetValue(AnimatedArtwork.NormalProperty, normal);
                image.SetValue(AnimatedArtwork.HoverProperty, animatedHover);
            }
            root.AppendChild(image);
            if (layout[name].ShowTextOnImage) {
                var label = new FrameworkElementFactory(typeof(ContentPresenter), "ButtonCaption");
                label.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
                label.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                // Enum.Parse throws if Alignment is not a HorizontalAlignment name.
                label.SetValue(HorizontalAlignmentProperty, Enum.Parse<HorizontalAlignment>(layout[name].Alignment));
                label.SetValue(MarginProperty, new Thickness(4, 0, 4, 0));
                label.SetValue(IsHitTestVisibleProperty, false);
                LayoutStyling.ConfigureCaption(label, layout[name]);
                root.AppendChild(label);
            }
            var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
            // The trigger swaps the ButtonArtwork source to the hover image, or to the normal
            // image if there is none, only while the pointer is over an enabled button.
            var trigger = new MultiTrigger();
            trigger.Conditions.Add(new Condition(IsMouseOverProperty, true));
            trigger.Conditions.Add(new Condition(IsEnabledProperty, true));
            trigger.Setters.Add(new Setter(Image.SourceProperty, hover ?? asset, "ButtonArtwork"));
            if (!animated) template.Triggers.Add(trigger);
            button.Template = template;
        }
        RecordEdit();
    }

    /// <summary>
    /// Pushes each item's bounds, style and text onto its border. Logo and custom text borders take
    /// pointer input only while editing. Afterwards it resizes the workspace, rebuilds the progress
    /// templates, reapplies button states for the current busy value, and records an edit.
    /// </summary>
    void ApplyLayout()
    {
        foreach (var (key, border) in slots) {
            var item = layout[key];
            Canvas.SetLeft(border, item.X); Canvas.SetTop(border, item.Y);
            border.Width = item.Width; border.Height = item.Height;
            LayoutStyling.Apply(border, item, EditMode);
            if (LayoutStore.IsSocial(key)) UpdateSocialVisibility(key, border, item);
            if (key == "Logo" || LayoutStore.IsCustomText(key)) border.IsHitTestVisible = EditMode;
            if (border.Child is Button button) button.Content = item.Text;
            if ((key is "FileLabel" or "TotalLabel" || LayoutStore.IsCustomText(key)) && border.Child is TextBlock text) text.Text = item.Text;
        }
        UpdateWorkspaceBounds();
        ApplyProgressArtwork();
        SetBusy(busy);
        RecordEdit();
    }

    // Social controls have an authored position in layout.json; configured URLs only enable them.
    void UpdateSocialVisibility(string key, Border slot, LayoutItem item)
    {
        // Outside edit mode the slot collapses when the Links section is disabled or hidden or has
        // no URL, and it is enabled only if both the section and the item are enabled. In edit
        // mode it stays visible when it has a link, is one of the three named keys, or is
        // selected, and its opacity drops to at most 0.4 when it would not work at run time.
        var section = layout["Links"];
        // First throws for a key missing from SocialButtons; the callers pass only keys that
        // IsSocial accepts.
        var field = LayoutStore.SocialButtons.First(button => button.Key == key).LinkKey;
        var hasLink = config.Links.TryGetValue(field, out var url) && !string.IsNullOrWhiteSpace(url);
        if (!EditMode) {
            if (!section.Enabled || !section.Visible || !hasLink) slot.Visibility = Visibility.Collapsed;
            slot.IsEnabled = section.Enabled && item.Enabled;
            return;
        }
        slot.Visibility = hasLink || key is "Whatsapp" or "Discord" or "Facebook" || selection.Keys.Contains(key) ? Visibility.Visible : Visibility.Collapsed;
        if (!section.Enabled || !section.Visible || !hasLink) slot.Opacity = Math.Min(slot.Opacity, 0.4);
    }

    /// <summary>
    /// Moves Surface so the measured content starts at the workspace origin. It scales the window
    /// by the smaller of the configured-size to canvas-size ratios; a 1000×600 window over an
    /// 800×500 canvas gives 1.2. After load it shifts the window by the change in offset, so
    /// content keeps its place on screen: if the content origin moves from 0 to −20, the window
    /// moves left by 20×scale.
    /// </summary>
    void UpdateWorkspaceBounds()
    {
        var content = LayoutViewport.Measure(layout, EditMode);
        var left = Canvas.GetLeft(Surface); var top = Canvas.GetTop(Surface);
        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;
        var scale = Math.Min(config.Launcher.Width / LayoutStore.CanvasWidth, config.Launcher.Height / LayoutStore.CanvasHeight);
        Canvas.SetLeft(Surface, -content.X);
        Canvas.SetTop(Surface, -content.Y);
        Workspace.Width = content.Width;
        Workspace.Height = content.Height;
        Workspace.Background = EditMode ? new SolidColorBrush(Color.FromArgb(12, 40, 40, 40)) : Brushes.Transparent;
        Width = content.Width * scale;
        Height = content.Height * scale;
        if (IsLoaded) { Left += (left + content.X) * scale; Top += (top + content.Y) * scale; }
    }

    /// <summary>
    /// Fills the progress controls with fixed sample values, so progress visuals show without a
    /// real patch run.
    /// </summary>
    void ShowPreview()
    {
        FileBar.Value = 68; TotalBar.Value = 42;
        SpeedText.Text = "12.40 MB/s";
        CounterText.Text = SizeText.Transfer(42_000_000, 1_500_000_000);
        StatusText.Text = "Downloading System\\l2.exe";
    }

    /// <summary>
    /// A bar gets the ArtworkProgress template only when UseImage is on and at least one of its
    /// part images is themed; otherwise its current template stays. The bar's foreground and
    /// background brushes are passed to the template, and the peak image is set only while the peak
    /// is visible.
    /// </summary>
    void ApplyProgressArtwork()
    {
        foreach (var key in new[] { "FileProgress", "TotalProgress" }) {
            var bar = (ProgressBar) slots[key].Child;
            var item = layout[key];
            if (!item.UseImage || !ThemeAssets.ProgressParts.Any(part => theme.GetSequence(key + "-" + part) != null)) continue;
            var root = new FrameworkElementFactory(typeof(ArtworkProgress));
            root.SetValue(ArtworkProgress.ValueProperty, new TemplateBindingExtension(RangeBase.ValueProperty));
            root.SetValue(ArtworkProgress.FillBrushProperty, bar.Foreground);
            root.SetValue(ArtworkProgress.TrackBrushProperty, bar.Background);
            root.SetValue(ArtworkProgress.TrackProperty, theme.GetSequence(key + "-track"));
            root.SetValue(ArtworkProgress.FillProperty, theme.GetSequence(key + "-fill"));
            root.SetValue(ArtworkProgress.DecorationProperty, theme.GetSequence(key + "-decoration"));
            root.SetValue(ArtworkProgress.PeakProperty, item.ProgressPeakVisible ? theme.GetSequence(key + "-peak") : null);
            root.SetValue(ArtworkProgress.PeakOffsetXProperty, item.ProgressPeakOffsetX);
            root.SetValue(ArtworkProgress.PeakOffsetYProperty, item.ProgressPeakOffsetY);
            root.SetValue(ArtworkProgress.PeakWidthProperty, item.ProgressPeakWidth);
            root.SetValue(ArtworkProgress.PeakHeightProperty, item.ProgressPeakHeight);
            root.SetValue(ArtworkProgress.CenterPeakProperty, item.ProgressPeakCentered);
            bar.Template = new ControlTemplate(typeof(ProgressBar)) { VisualTree = root };
        }
    }

    /// <summary>
    /// In edit mode every button stays enabled so it can be selected. Otherwise Cancel needs the
    /// Cancel function, a running update and a live cancellation source. Counter and Speed show
    /// when visible and enabled, unless HideWhenComplete applies after a finished update.
    /// </summary>
    void SetBusy(bool value)
    {
        busy = value;
        PlayButton.IsEnabled = CheckButton.IsEnabled = EditMode || !value;
        CancelButton.IsEnabled = EditMode || (layout["Cancel"].Enabled && value && updateCancellation != null);
        foreach (var key in new[] { "Counter", "Speed" }) {
            var item = layout[key];
            slots[key].Visibility = EditMode || item.Visible && item.Enabled && (!item.HideWhenComplete || !updateCompleted) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The busy flag allows only one run at a time. The Progress object is created on the UI
    /// thread, so its callbacks run there even though the patch service itself runs in Task.Run.
    /// </summary>
    async Task RunCheckAsync()
    {
        if (busy || EditMode) return;
        if (preview) { ShowPreview(); return; }
        // The source is disposed when the method exits, and updateCancellation is cleared in
        // finally before that point.
        using var cancellation = new CancellationTokenSource();
        updateCancellation = cancellation;
        updateCompleted = false;
        SetBusy(true);
        FileBar.Value = TotalBar.Value = 0;
        SpeedText.Text = string.Empty;
        CounterText.Text = string.Empty;
        var progress = new Progress<PatchProgress>(p => {
            // Reports that arrive after a close request are ignored.
            if (closing) return;
            StatusText.Text = PlayerText.Status(p);
            SpeedText.Text = p.Stage == "download" ? SizeText.Speed(p.BytesPerSecond) : string.Empty;
            // The counter changes only when the total size is known.
            if (p.Total > 0) CounterText.Text = SizeText.Transfer(p.Downloaded, p.Total);
            // Retry preserves the interrupted pack progress until the retried body is accepted or discarded.
            if (p.Stage is "retry" or "extract") { if (p.Stage == "extract") FileBar.Value = 100; }
            else { FileBar.Value = p.FilePercent; TotalBar.Value = p.TotalPercent; }
        });
        // The finally block always clears the cancellation source, resets the speed text, ends
        // busy, and carries out a close that OnClosing deferred.
        try {
            // Each run builds a new PatchService on the shared client.
            var result = await Task.Run(() => new PatchService(client, null).RunAsync(config.Patch, LauncherConfig.BaseDirectory, progress, cancellation.Token));
            updateCompleted = true;
            StatusText.Text = PlayerText.Ready;
            FileBar.Value = TotalBar.Value = 100;
            // The counter is cleared when the run downloaded no packs.
            if (result.DownloadedPacks == 0) CounterText.Text = string.Empty;
        } catch (OperationCanceledException) { StatusText.Text = "Update canceled"; }
        catch (Exception exception) { StatusText.Text = exception.Message; MessageBox.Show(this, exception.Message, "Update failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { updateCancellation = null; SpeedText.Text = SizeText.Speed(0); SetBusy(false); if (closing) Close(); }
    }

    async void OnCheck(object sender, RoutedEventArgs e) => await RunCheckAsync();

    /// <summary>
    /// The button's Tag holds the link key, which is mapped back to its layout key. Clicks do
    /// nothing while editing or when the section or item is disabled or hidden. The URL goes
    /// through PatchService.HttpUri and opens through the shell; errors appear in the status text.
    /// </summary>
    void OnSocialClick(object sender, RoutedEventArgs e)
    {
        var linkKey = (string) ((Button) sender).Tag;
        var key = LayoutStore.SocialButtons.First(button => button.LinkKey == linkKey).Key;
        if (EditMode || !layout["Links"].Enabled || !layout["Links"].Visible || !layout[key].Enabled || !layout[key].Visible) return;
        try {
            if (!config.Links.TryGetValue(linkKey, out var url) || string.IsNullOrWhiteSpace(url)) return;
            Process.Start(new ProcessStartInfo(PatchService.HttpUri(url).AbsoluteUri) { UseShellExecute = true });
        } catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// A null source means no update is running, so the click does nothing.
    /// </summary>
    void OnCancel(object sender, RoutedEventArgs e) { if (layout["Cancel"].Enabled && !EditMode) updateCancellation?.Cancel(); }

    /// <summary>
    /// A successful launch closes the launcher; a failure keeps it open and shows the message.
    /// </summary>
    void OnPlay(object sender, RoutedEventArgs e)
    {
        if (busy || EditMode) return;
        if (preview) { StatusText.Text = PlayerText.Ready; return; }
        try { config.LaunchGame(); Close(); }
        catch (Exception exception) { StatusText.Text = exception.Message; MessageBox.Show(this, exception.Message, "Abrir jogo"); }
    }

    void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The window drags only for a left press that is still down and when WindowDragPolicy allows
    /// it for the clicked element, the edit state and the Alt key.
    /// </summary>
    void OnWindowPointerDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || Mouse.LeftButton != MouseButtonState.Pressed) return;
        if (!WindowDragPolicy.CanDrag(e.OriginalSource as DependencyObject, EditMode, Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))) return;
        e.Handled = true;
        DragMove();
    }

    /// <summary>
    /// In edit mode the arrow keys move the whole selection by 1 unit, or by 10 with Shift;
    /// Shift+Left gives dx −10, dy 0. The state is recorded before the move and again through
    /// ApplyLayout after it. Escape ends a drag and keeps only the primary selected. F2 toggles the
    /// editor outside player builds.
    /// </summary>
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (HistoryKey(e)) return;
        if (EditMode && e.Key is Key.Left or Key.Right or Key.Up or Key.Down) {
            RecordEdit();
            var distance = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            LayoutGroupMovement.Translate(layout, LayoutGroupMovement.Capture(layout, selection.Keys),
                e.Key == Key.Left ? -distance : e.Key == Key.Right ? distance : 0,
                e.Key == Key.Up ? -distance : e.Key == Key.Down ? distance : 0);
            ApplyLayout(); Highlight(); RefreshInspector(); e.Handled = true;
        } else if (EditMode && e.Key == Key.Escape) {
            EndComponentDrag();
            selection.SetSingle(selected); Highlight(); RefreshInspector(); e.Handled = true;
        } else if (e.Key == Key.F2 && !PlayerPackage.IsPlayer) { e.Handled = true; if (EditMode) editor!.Close(); else OpenEditor(); }
    }

    /// <summary>
    /// While an update runs, the close is canceled and the update is cancelled; RunCheckAsync calls
    /// Close again once busy is cleared. If the editor refuses to close, it stays set and this
    /// window stays open. The HTTP client is disposed only on a close that goes through.
    /// </summary>
    void OnClosing(object? sender, CancelEventArgs e)
    {
        if (busy) { e.Cancel = true; closing = true; StatusText.Text = "Canceling..."; updateCancellation?.Cancel(); return; }
        editor?.Close();
        if (editor != null) {
            e.Cancel = true;
            return;
        }
        client.Dispose();
    }

    /// <summary>
    /// Refuses while an update is running. The history baseline is captured only on the first open,
    /// so later sessions continue the same history. Wires every editor request, then places the
    /// editor 12 px to the right of this window inside the work area.
    /// </summary>
    void OpenEditor()
    {
        if (PlayerPackage.IsPlayer) return;
        if (busy) { StatusText.Text = "Aguarde ou cancele a atualização antes de editar."; return; }
        editor = new EditorWindow(slots.Keys.ToArray()) { Owner = this };
        if (!historyReady) { history.Reset(CaptureEdit()); historyReady = true; }
        editor.HistoryRequested += redo => RestoreEdit(redo);
        editor.DisplayHistory(history.CanUndo, history.CanRedo);
        editor.AddTextRequested += () => {
            // The key is Text_ plus a GUID without hyphens. The layout entry is added before
            // EnsureCustomTexts creates its border, and both exist before ApplyLayout reads them.
            var key = "Text_" + Guid.NewGuid().ToString("N");
            layout[key] = LayoutStore.NewText(); EnsureCustomTexts(); ApplyLayout();
            selection.SetSingle(key);
            editor.SetComponents(slots.Keys.ToArray(), key); Highlight(); RefreshInspector();
            editor.FocusText();
            RecordEdit();
        };
        editor.RemoveTextRequested += () => {
            // Only custom texts can be removed. The border, slot and layout entry are all dropped
            // before ApplyLayout, which walks slots and indexes layout.
            if (!LayoutStore.IsCustomText(selected)) return;
            Surface.Children.Remove(slots[selected]); slots.Remove(selected); layout.Remove(selected);
            selection.SetSingle("Play");
            editor.SetComponents(slots.Keys.ToArray(), selected); ApplyLayout(); Highlight(); RefreshInspector();
        };
        editor.SelectionChanged += key => {
            // When syncingSelection is set, this window pushed the selection itself, so it is not
            // reset to a single key.
            if (!syncingSelection) selection.SetSingle(key);
            Highlight(); RefreshInspector(); RecordEdit();
        };
        // The editor's item replaces the primary key's LayoutItem object as a whole.
        editor.ApplyRequested += item => { layout[selected] = item; ApplyLayout(); ApplyTheme(); SetBusy(busy); Highlight(); RefreshImages(); RefreshFunctions(); };
        // Enabling a function also makes it visible; disabling it leaves Visible as it was.
        editor.FunctionsRequested += (cancel, links) => {
            layout["Cancel"].Enabled = cancel;
            layout["Links"].Enabled = links;
            if (cancel) layout["Cancel"].Visible = true;
            if (links) layout["Links"].Visible = true;
            ApplyLayout(); SetBusy(busy); Highlight(); RefreshInspector();
        };
        editor.SaveRequested += () => { LayoutStore.Save(layout); theme.Save(); };
        // Proceeds only when the assembly reports no file location and throws otherwise. It saves
        // the layout and theme, then builds from the running executable with the themed icon or
        // the current window icon.
        editor.IconExportRequested += async output => {
            if (!string.IsNullOrEmpty(typeof(App).Assembly.Location)) throw new InvalidOperationException("Abra a versão publicada na pasta release para gerar um EXE independente.");
            LayoutStore.Save(layout); theme.Save();
            var source = Environment.ProcessPath ?? throw new IOException("Executável atual não encontrado.");
            var icon = (theme.Get("app-icon") ?? Icon as BitmapSource) ?? throw new IOException("Escolha um ícone primeiro.");
            await PlayerBuilder.BuildAsync(source, output, config, layout, theme, icon);
        };
        // A hover key maps to its button by dropping the six-character "-hover" suffix
        // ("Play-hover" gives "Play"). A progress key maps to its bar by the text before its last
        // hyphen ("FileProgress-peak" gives "FileProgress"). Importing a peak turns on centering
        // and zeroes the offsets, and importing the logo makes the Logo slot visible.
        editor.ImageRequested += (key, path) => { theme.Import(key, path); var name = key.EndsWith("-hover") ? key[..^6] : key; if (ThemeAssets.Buttons.Contains(name)) layout[name].UseImage = true; if (ThemeAssets.IsProgressImage(key)) { var item = layout[key[..key.LastIndexOf('-')]]; item.UseImage = true; if (key.EndsWith("-peak") && !item.ProgressPeakCentered) { item.ProgressPeakCentered = true; item.ProgressPeakOffsetX = item.ProgressPeakOffsetY = 0; } } if (key == "logo") layout["Logo"].Visible = true; ApplyLayout(); ApplyTheme(); RefreshImages(); };
        editor.ProgressStyleRequested += () => {
            // Acts only on the two progress bars. It copies each built-in part image for the bar
            // into the theme, then sets a height of 26 or 30 capped to the canvas space below Y;
            // with Y at CanvasHeight − 20, the height becomes 20.
            if (selected is not ("FileProgress" or "TotalProgress")) return;
            var item = layout[selected];
            var folder = selected == "FileProgress" ? "file" : "total";
            foreach (var part in ThemeAssets.ProgressParts) {
                var resource = Application.GetResourceStream(new Uri($"pack://application:,,,/Updater EltaBex;component/Assets/progress-{folder}-{part}.png"));
                using var source = resource!.Stream;
                using var image = new MemoryStream(); source.CopyTo(image); theme.ImportBytes(selected + "-" + part, image.ToArray());
            }
            var height = selected == "FileProgress" ? 26d : 30d;
            item.Height = Math.Min(height, LayoutStore.CanvasHeight - item.Y);
            // Reapplying the built-in style restores its intended shape after any manual peak nudging
            item.ProgressPeakOffsetX = item.ProgressPeakOffsetY = 0;
            item.ProgressPeakWidth = item.ProgressPeakHeight = 0;
            item.ProgressPeakVisible = item.ProgressPeakCentered = item.UseImage = true;
            item.BorderWidth = 0; item.Background = "#00000000";
            ApplyLayout(); ApplyTheme(); Highlight(); RefreshInspector();
        };
        // Resetting the logo image also hides the Logo slot.
        editor.ImageResetRequested += key => { theme.Reset(key); if (key == "logo") layout["Logo"].Visible = false; ApplyLayout(); ApplyTheme(); RefreshImages(); };
        editor.ResetRequested += () => {
            // Custom text borders are removed before the layout is replaced, so slots holds no
            // keys that ApplyLayout would look up in the new layout.
            foreach (var key in slots.Keys.Where(LayoutStore.IsCustomText).ToArray()) { Surface.Children.Remove(slots[key]); slots.Remove(key); }
            layout = LayoutStore.Defaults();
            selection.SetSingle("Play");
            editor.SetComponents(slots.Keys.ToArray(), selected);
            ApplyLayout(); ApplyTheme(); Highlight(); RefreshInspector();
        };
        // A custom text resets to a fresh text item, and any other key resets to its default
        // entry.
        editor.ResetSelectedRequested += () => { layout[selected] = LayoutStore.IsCustomText(selected) ? LayoutStore.NewText() : LayoutStore.Defaults()[selected]; ApplyLayout(); ApplyTheme(); Highlight(); RefreshInspector(); };
        editor.PreviewRequested += ShowPreview;
        // Leaving edit mode ends any drag, clears the editor field, removes the selection chrome
        // from every slot, and reapplies the layout in run mode.
        editor.Closed += (_, _) => { EndComponentDrag(); editor = null; foreach (var border in slots.Values) { border.BorderThickness = new Thickness(0); border.Background = null; border.Cursor = null; } SelectionOutline.Visibility = ResizeHandle.Visibility = Visibility.Collapsed; SelectionMarkers.Children.Clear(); ApplyLayout(); StatusText.Text = "Edição encerrada. F2 para editar novamente."; };
        ShowPreview();
        ApplyLayout(); editor.Show();
        var work = SystemParameters.WorkArea;
        // The Math.Max bound keeps Clamp's upper limit at or above its lower limit when the editor
        // is wider or taller than the work area; Math.Clamp throws if the minimum exceeds the
        // maximum.
        editor.Left = Math.Clamp(Left + ActualWidth + 12, work.Left, Math.Max(work.Left, work.Right - editor.Width));
        editor.Top = Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - editor.Height));
        editor.Select(selected);
    }

    /// <summary>
    /// Social visibility depends on the selection, so it is evaluated again here before the outline
    /// is redrawn.
    /// </summary>
    void Highlight()
    {
        foreach (var (key, border) in slots) {
            border.Cursor = Cursors.SizeAll;
            if (LayoutStore.IsSocial(key)) UpdateSocialVisibility(key, border, layout[key]);
        }
        UpdateSelectionOutline();
    }

    /// <summary>
    /// Each custom text key without a slot gets a border holding a wrapping TextBlock, with the
    /// same pointer handlers; ApplyLayout fills in its text and bounds later.
    /// </summary>
    void EnsureCustomTexts()
    {
        foreach (var key in layout.Keys.Where(LayoutStore.IsCustomText).Where(key => !slots.ContainsKey(key))) {
            var border = new Border { Tag = key, Child = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap } };
            border.PreviewMouseLeftButtonDown += OnSelect; border.PreviewMouseMove += OnMove; border.PreviewMouseLeftButtonUp += OnRelease;
            Surface.Children.Add(border); slots.Add(key, border);
        }
    }

    /// <summary>
    /// Throws when the editor's pending values fail to commit, so invalid fields are never saved.
    /// </summary>
    public void SaveProject()
    {
        if (editor != null && !editor.CommitPendingValues()) throw new InvalidDataException("Revise os valores do componente selecionado antes de salvar.");
        LayoutStore.Save(layout); theme.Save();
    }
    /// <summary>
    /// Returns a map from file name to bytes: the theme snapshot plus launcher.json from the given
    /// settings and layout.json, which replace any snapshot entries of the same name.
    /// </summary>
    public Dictionary<string, byte[]> CaptureProject(LauncherConfig settings)
    {
        if (editor != null && !editor.CommitPendingValues()) throw new InvalidDataException("Revise os campos antes de duplicar.");
        var files = theme.Snapshot();
        files["launcher.json"] = JsonSerializer.SerializeToUtf8Bytes(settings, LauncherConfig.JsonOptions);
        files["layout.json"] = JsonSerializer.SerializeToUtf8Bytes(layout, LauncherConfig.JsonOptions);
        return files;
    }

    /// <summary>
    /// SaveOnClose is turned off only for the length of this Close; if the close was canceled and
    /// the editor is still open, its previous value is restored.
    /// </summary>
    public void CloseWithoutSaving()
    {
        var save = editor?.SaveOnClose ?? true;
        if (editor != null) editor.SaveOnClose = false;
        Close();
        if (editor != null) editor.SaveOnClose = save;
    }

    /// <summary>
    /// Saves first, then builds with the window icon, or null when the icon is not a BitmapSource.
    /// </summary>
    public Task CompileProjectAsync(string output, LauncherConfig settings)
    { SaveProject(); return PlayerBuilder.BuildAsync(Environment.ProcessPath!, output, settings, layout, theme, Icon as BitmapSource); }

    // The shared outline wraps all selected items by their layout bounds.
    void UpdateSelectionOutline()
    {
        if (!EditMode) return;
        var items = selection.Keys.Select(key => layout[key]).ToArray();
        var primary = layout[selected];
        SelectionOutline.Visibility = Visibility.Visible;
        ResizeHandle.Visibility = selection.Keys.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
        var minX = items.Min(i => i.X); var minY = items.Min(i => i.Y);
        Canvas.SetLeft(SelectionOutline, minX); Canvas.SetTop(SelectionOutline, minY);
        SelectionOutline.Width = items.Max(i => i.X + i.Width) - minX; SelectionOutline.Height = items.Max(i => i.Y + i.Height) - minY;
        SelectionMarkers.Children.Clear();
        if (selection.Keys.Count > 1) foreach (var item in items) {
            var marker = new Border { Width = item.Width, Height = item.Height, BorderBrush = Brushes.DeepSkyBlue, BorderThickness = new Thickness(1) };
            Canvas.SetLeft(marker, item.X); Canvas.SetTop(marker, item.Y); SelectionMarkers.Children.Add(marker);
        }
        editor?.DisplaySelectionCount(selection.Keys.Count);
        Canvas.SetLeft(ResizeHandle, primary.X + primary.Width - 5);
        Canvas.SetTop(ResizeHandle, primary.Y + primary.Height - 5);
    }

    /// <summary>
    /// Width and height stay between 1 and the space left in the item's area. With X 700 and area
    /// right edge 800, a width of 90 dragged by +30 is clamped to 100.
    /// </summary>
    void OnResize(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (!EditMode || selection.Keys.Count != 1) return;
        var item = layout[selected]; var area = LayoutStore.AreaFor(selected);
        item.Width = Math.Clamp(item.Width + e.HorizontalChange, 1, area.Right - item.X);
        item.Height = Math.Clamp(item.Height + e.VerticalChange, 1, area.Bottom - item.Y);
        ApplyLayout(); Highlight(); RefreshInspector();
    }

    void RefreshInspector() { editor?.Display(layout[selected]); RefreshImages(); RefreshFunctions(); }
    void RefreshFunctions() => editor?.DisplayFunctions(layout["Cancel"].Enabled, layout["Links"].Enabled);
    /// <summary>
    /// Tells the editor which background, selected button, hover, progress part, logo and icon
    /// images the theme holds.
    /// </summary>
    void RefreshImages() { editor?.DisplayImages(theme.Get("background") != null, theme.Get(selected) != null, theme.Get(selected + "-hover") != null); editor?.DisplayProgressImages(ThemeAssets.ProgressParts.Where(part => theme.Get(selected + "-" + part) != null)); editor?.DisplayLogo(theme.Get("logo") != null); editor?.DisplayAppIcon(Icon, theme.Get("app-icon") != null); }

    /// <summary>
    /// PointerSelect adds to the selection with Ctrl and reports whether a drag should start. The
    /// editor is updated under syncingSelection so it does not reset the selection. Capturing the
    /// mouse keeps move events coming when the pointer leaves the slot.
    /// </summary>
    void OnSelect(object sender, MouseButtonEventArgs e)
    {
        if (!EditMode) return;
        var slot = (Border) sender;
        var dragging = selection.PointerSelect((string) slot.Tag, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        syncingSelection = true;
        try { editor!.Select(selected); } finally { syncingSelection = false; }
        Highlight(); RefreshInspector(); Focus(); RecordEdit(); e.Handled = true;
        if (!dragging) return;
        dragged = slot; dragStart = e.GetPosition(Surface);
        dragOrigins = LayoutGroupMovement.Capture(layout, selection.Keys);
        dragged.CaptureMouse(); e.Handled = true;
    }

    /// <summary>
    /// Offsets are rounded to whole units from the press point and applied to the captured origins.
    /// Only Canvas positions change, not a full ApplyLayout, and RecordEdit would return early
    /// anyway while dragged is set.
    /// </summary>
    void OnMove(object sender, MouseEventArgs e)
    {
        if (!EditMode || dragged == null || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(Surface);
        LayoutGroupMovement.Translate(layout, dragOrigins, Math.Round(position.X - dragStart.X), Math.Round(position.Y - dragStart.Y));
        foreach (var key in selection.Keys) { Canvas.SetLeft(slots[key], layout[key].X); Canvas.SetTop(slots[key], layout[key].Y); }
        UpdateWorkspaceBounds();
        UpdateSelectionOutline(); RefreshInspector(); e.Handled = true;
    }

    void OnRelease(object sender, MouseButtonEventArgs e) { if (dragged == null) return; EndComponentDrag(); e.Handled = true; }
    /// <summary>
    /// Can be called with no drag active; it records a history step only when a drag was in
    /// progress.
    /// </summary>
    void EndComponentDrag() { var moved = dragged != null; dragged?.ReleaseMouseCapture(); dragged = null; dragOrigins.Clear(); if (moved) RecordEdit(); }
}
