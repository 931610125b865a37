/*
 * Edits one launcher layout component at a time and hands all real work to the host through
 * events, including applying, saving, image import, undo/redo and EXE export. Display copies a
 * LayoutItem into the fields while the displaying flag is raised. Apply parses the fields back
 * into a new LayoutItem, validates it and raises ApplyRequested. Field edits restart previewTimer,
 * so a burst of changes ends in one Apply when it ticks. Many actions run Apply first and stop if
 * it fails, so invalid field text blocks saving, closing, adding text, style changes and export.
 * While an export is awaited, the window cannot be closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace EltaBex.Launcher;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Raised only while OnExportIcon awaits the host's export; the Closing handler cancels every
    /// close attempt while it is true.
    /// </summary>
    private bool exportingIcon;
    /// <summary>
    /// True while Display writes into the fields; SchedulePreview, OnTextEdited and the timer tick
    /// all check it, so the writes are not sent back as an Apply of half-loaded values.
    /// </summary>
    private bool displaying;
    private readonly DispatcherTimer previewTimer = new();
    /// <summary>
    /// Every event is raised with ?.Invoke, so an event nobody subscribed to does nothing;
    /// exceptions thrown by handlers reach the calling method, and only some callers catch them.
    /// </summary>
    public event Action<string>? SelectionChanged;
    public event Action<Services.LayoutItem>? ApplyRequested;
    public event Action? SaveRequested;
    public event Action? ResetRequested;
    public event Action? ResetSelectedRequested;
    public event Action? PreviewRequested;
    public event Action<bool>? HistoryRequested;
    public event Action<string, string>? ImageRequested;
    public event Action<string>? ImageResetRequested;
    public event Action<bool, bool>? FunctionsRequested;
    public event Action? AddTextRequested;
    public event Action? RemoveTextRequested;
    public event Action? ProgressStyleRequested;
    /// <summary>
    /// A Func returning Task so the window can await the export; OnExportIcon returns early when
    /// nothing is subscribed.
    /// </summary>
    public event Func<string, Task>? IconExportRequested;
    /// <summary>
    /// Read only by the Closing handler; setting it to false lets the window close without the
    /// automatic apply-and-save.
    /// </summary>
    public bool SaveOnClose { get; set; } = true;
    public EditorWindow(string[] keys)
    {
        InitializeComponent();
        // Maps component keys to Portuguese list labels; a key not in this table is shown as the
        // key itself.
        var labels = new Dictionary<string, string> {
            ["Background"] = "Imagem de fundo",["Logo"] = "Logo sobre o launcher",
            ["FileProgress"] = "Barra do arquivo", ["TotalProgress"] = "Barra do progresso total",
            ["FileLabel"] = "Rótulo do arquivo", ["TotalLabel"] = "Rótulo do total",
            ["Speed"] = "Velocidade", ["Counter"] = "Contador de download",
            ["Status"] = "Mensagem de status", ["Play"] = "Botão Jogar",
            ["Check"] = "Botão Verificar", ["Cancel"] = "Botão Cancelar",
            ["Minimize"] = "Botão Minimizar", ["Close"] = "Botão Fechar",["Links"] = "Links sociais",["Whatsapp"] = "Botão WhatsApp",["Discord"] = "Botão Discord",
            ["Facebook"] = "Botão Facebook",["Site"] = "Botão Site",["Register"] = "Botão Cadastro",
            ["Download"] = "Botão Download"};
        // The list shows the label but uses the key as its value, so Select(key) and every
        // SelectedValue comparison below work on keys.
        ComponentBox.DisplayMemberPath = "Value";
        ComponentBox.SelectedValuePath = "Key";
        int textCount = 0;
        // Free-text keys are numbered in list order as ToArray runs, e.g. keys Play, a free text,
        // Logo, a free text become "Botão Jogar", "Texto livre 1", "Logo sobre o launcher", "Texto
        // livre 2".
        ComponentBox.ItemsSource = keys.Select(key => new KeyValuePair<string, string>(key, Services.LayoutStore.IsCustomText(key) ? $"Texto livre {++textCount}" : labels.GetValueOrDefault(key, key))).ToArray();
        var workArea = SystemParameters.WorkArea;
        // Keeps the window no taller than the screen's work area.
        MaxHeight = workArea.Height;
        FontFamilyBox.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(f => f).ToArray();
        // Each of these boxes is found by its XAML name, and any change to it restarts the preview
        // countdown.
        foreach (var name in new[] { "XBox", "YBox", "WidthBox", "HeightBox",
            "LayerBox", "OpacityBox", "ForegroundBox", "BackgroundColorBox", "GradientBox",
            "BorderColorBox", "HoverColorBox", "RadiusBox", "BorderWidthBox",
            "PeakOffsetXBox", "PeakOffsetYBox", "PeakWidthBox", "PeakHeightBox" })
            ((TextBox)FindName(name)).TextChanged += (_, _) => SchedulePreview();
        // Font size and text go through OnTextEdited, which may also switch on the caption over an
        // image before scheduling the preview.
        FontSizeBox.TextChanged += (_, _) => OnTextEdited();
        TextBox.TextChanged += (_, _) => OnTextEdited();
        foreach (var box in new[] { ImageFitBox, AlignmentBox, FontFamilyBox })
            box.SelectionChanged += (_, _) => SchedulePreview();
        // The font box is editable; typing raises TextChanged from its inner text box, and this
        // routed handler catches it so typed names preview as well as picked ones.
        FontFamilyBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => SchedulePreview()));
        foreach (var box in new[] { VisibleBox, BoldBox, UseImageBox, OverlayTextBox, EnabledBox, HideWhenCompleteBox, PeakVisibleBox, PeakCenteredBox })
            box.Click += (_, _) => SchedulePreview();
        // The tick stops the timer first, making it one-shot; it skips Apply if Display is loading
        // fields at that moment.
        previewTimer.Tick += (_, _) => { previewTimer.Stop(); if (!displaying) Apply(); };
        // Stopping on Closed keeps a pending tick from running Apply on a closed window.
        Closed += (_, _) => previewTimer.Stop();
        Closing += (_, e) => {
            if (exportingIcon) { e.Cancel = true; return; }
            // Auto-save only runs in the studio build that is not the player package. A failed
            // Apply keeps the window open with its error in Feedback, and so does a save handler
            // exception.
            if (SaveOnClose && Services.LauncherConfig.IsStudio && !Services.PlayerPackage.IsPlayer) {
            if (!Apply()) { e.Cancel = true; return; }
            try { SaveRequested?.Invoke(); } catch (Exception ex) { Feedback.Text = ex.Message; e.Cancel = true; }
        } };
        PreviewKeyDown += (_, e) => {
            // Ctrl+Z or Ctrl+Y. The check below leaves these keys to the focused text box, so text
            // editing keeps its own undo.
            var shortcut = Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)
                && e.Key is System.Windows.Input.Key.Z or System.Windows.Input.Key.Y;
            if (shortcut && Keyboard.FocusedElement is not TextBoxBase) {
                e.Handled = true;
                // true means redo: Ctrl+Y or Ctrl+Shift+Z give true, while plain Ctrl+Z gives
                // false, the same convention OnUndo and OnRedo use.
                HistoryRequested?.Invoke(e.Key == System.Windows.Input.Key.Y || Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift));
                return;
            }
            // F2 closes through Close, so the Closing handler's auto-save still runs.
            if (e.Key == System.Windows.Input.Key.F2) { e.Handled = true; Close(); }
        };
    }
    /// <summary>
    /// Setting SelectedValue raises OnSelection when the value changes, which reports the key to
    /// the host.
    /// </summary>
    public void Select(string key) => ComponentBox.SelectedValue = key;
    public void DisplayHistory(bool undo, bool redo) { UndoButton.IsEnabled = undo; RedoButton.IsEnabled = redo; }
    private void OnUndo(object sender, RoutedEventArgs e) => HistoryRequested?.Invoke(false);
    private void OnRedo(object sender, RoutedEventArgs e) => HistoryRequested?.Invoke(true);
    /// <summary>
    /// Rebuilds the list while keeping the labels already shown. Free texts are renumbered from 1,
    /// so removing the first of two makes the other "Texto livre 1". A new non-free-text key shows
    /// as its raw key, because the constructor's label table is not used here.
    /// </summary>
    public void SetComponents(string[] keys, string active)
    {
        var names = ((IEnumerable<KeyValuePair<string, string>>)ComponentBox.ItemsSource)
            .ToDictionary(p => p.Key, p => p.Value);
        int count = 0;
        ComponentBox.ItemsSource = keys.Select(key => new KeyValuePair<string, string>(key,
            Services.LayoutStore.IsCustomText(key) ? $"Texto livre {++count}" : names.GetValueOrDefault(key, key))).ToArray();
        Select(active);
    }
    /// <summary>
    /// Lets the host flush the fields before it acts; false means parsing or validation failed and
    /// Feedback holds the message.
    /// </summary>
    public bool CommitPendingValues() => Apply();
    public void FocusText()
    {
        // Tab 0 is where TextBox lives; selecting all lets the next keystroke replace the text.
        EditorTabs.SelectedIndex = 0;
        TextBox.Focus(); TextBox.SelectAll();
    }
    /// <summary>
    /// The current component's fields are applied before the host adds a text, so pending edits are
    /// not lost when the selection moves.
    /// </summary>
    private void OnAddText(object sender, RoutedEventArgs e) { if (!Apply()) return; AddTextRequested?.Invoke(); Feedback.Text = "Texto livre criado. Digite e arraste para posicionar."; }
    private void OnRemoveText(object sender, RoutedEventArgs e) { RemoveTextRequested?.Invoke(); Feedback.Text = "Texto removido do projeto. Salve para manter."; }
    public void DisplaySelectionCount(int count) => SelectionInfo.Text = count > 1 ? $"{count} componentes selecionados · mova juntos. Os campos abaixo editam apenas o componente ativo." : "1 componente selecionado · Ctrl + clique adiciona outro.";
    /// <summary>
    /// Accepts comma or dot as the decimal mark and parses invariantly, e.g. " 12,5 " becomes
    /// "12.5", which gives 12.5. Empty or non-numeric text throws FormatException, which Apply
    /// turns into a Feedback message.
    /// </summary>
    private static double Number(string text) => double.Parse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    private void OnTextEdited()
    {
        // Skipped during Display and before the window has loaded, so filling the fields never
        // ticks the overlay box.
        if (displaying || !IsLoaded) return;
        // When a button draws an image and now has text, the caption-over-image box is ticked so
        // the typed text becomes visible.
        if (OverlayTextBox.IsEnabled && UseImageBox.IsChecked == true && !string.IsNullOrWhiteSpace(TextBox.Text))
            OverlayTextBox.IsChecked = true;
        SchedulePreview();
    }
    private void OnStepFontSize(object sender, RoutedEventArgs e)
    {
        double current;
        // An unreadable size falls back to 13 before stepping.
        try { current = Number(FontSizeBox.Text); } catch (FormatException) { current = 13; }
        // The button's Tag holds the step. The result is kept within 6 to 200, e.g. 199.5 plus 1
        // gives 200, and is written with at most two decimals in the current culture, which Number
        // reads back.
        FontSizeBox.Text = Math.Clamp(current + Number((string)((Button)sender).Tag), 6, 200).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        // Writing the text has just scheduled a preview; Apply stops that timer and applies at
        // once.
        Apply();
    }
    public void DisplayFunctions(bool cancel, bool links) { CancelFeatureBox.IsChecked = cancel; SocialFeatureBox.IsChecked = links; }
    public void DisplayLogo(bool present) => LogoInfo.Text = present ? "Logo personalizada · camada independente" : "Nenhuma logo selecionada";
    public void DisplayAppIcon(System.Windows.Media.ImageSource image, bool custom) { ExeIconPreview.Source = image; ExeIconInfo.Text = custom ? "Ícone selecionado · gere uma cópia para aplicar no EXE" : "Ícone atual do executável"; }
    private void OnChooseAppIcon(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Escolher ícone do EXE",
            Filter = "Ícones e imagens|*.ico;*.png;*.jpg;*.jpeg;*.bmp|Ícones ICO|*.ico|Imagens PNG|*.png",
            CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        // The icon takes the same path as other images, under the key "app-icon"; an error from
        // the host is shown rather than thrown.
        try { ImportImage("app-icon", dialog.FileName); }
        catch (Exception ex) { Feedback.Text = "Não foi possível usar o ícone: " + ex.Message; }
    }
    private async void OnExportIcon(object sender, RoutedEventArgs e)
    {
        // Nothing is exported unless the current fields apply cleanly and a host handler exists.
        if (!Apply() || IconExportRequested is null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Compilar EXE único para os jogadores",
            Filter = "Executável Windows|*.exe", DefaultExt = ".exe", AddExtension = true,
            OverwritePrompt = true, FileName = "Launcher EltaBex.exe", InitialDirectory = Services.LauncherConfig.BaseDirectory };
        if (dialog.ShowDialog(this) != true) return;
        // The flag and the disabled buttons block closing and a second export while the await
        // runs; finally restores both whether the export succeeded or failed.
        exportingIcon = true;
        ExportExeButton.IsEnabled = CompilePlayerButton.IsEnabled = false;
        Feedback.Text = "Compilando EXE com layout, imagens e configuração…";
        // The method is async void, so every export error is caught here and shown in Feedback.
        try { await IconExportRequested(dialog.FileName); Feedback.Text = "Pronto. Envie somente este EXE: " + dialog.FileName; }
        catch (Exception ex) { Feedback.Text = "Falha ao gerar EXE: " + ex.Message; }
        finally { exportingIcon = false; ExportExeButton.IsEnabled = CompilePlayerButton.IsEnabled = true; }
    }
    private void OnFunctionsChanged(object sender, RoutedEventArgs e)
    {
        bool cancel = CancelFeatureBox.IsChecked == true;
        bool links = SocialFeatureBox.IsChecked == true;
        // The feature toggles reach the host only if the field values are valid.
        if (!Apply()) return;
        FunctionsRequested?.Invoke(cancel, links);
        Feedback.Text = "Funções atualizadas na prévia. Salve para manter.";
    }
    // Preview changes are coalesced; Apply runs once when the timer fires.
    private void SchedulePreview()
    {
        // With live preview unchecked, edits wait for an explicit Apply.
        if (displaying || !IsLoaded || LivePreviewBox.IsChecked != true) return;
        // Stop then Start restarts the countdown, so each new edit pushes the single Apply later.
        previewTimer.Stop();
        previewTimer.Start();
    }
    private void OnChooseColor(object sender, RoutedEventArgs e)
    {
        // The color button's Tag names the TextBox it edits; the picker opens with that box's
        // current text, and choosing a color applies at once.
        var target = (TextBox)FindName((string)((Button)sender).Tag);
        var picker = new ColorPickerWindow(target.Text) { Owner = this };
        if (picker.ShowDialog() == true) { target.Text = picker.SelectedColor; Apply(); }
    }
    public void DisplayImages(bool background, bool normal, bool hover)
    {
        BackgroundInfo.Text = background ? "Fundo personalizado" : "Fundo original";
        // Button image controls are enabled only when the selected key is one of
        // ThemeAssets.Buttons.
        bool hasButton = ComponentBox.SelectedValue is string s && ThemeAssets.Buttons.Contains(s);
        ButtonImageControls.IsEnabled = hasButton;
        ButtonImageInfo.Text = hasButton
            ? "Normal: " + (normal ? "personalizada" : "original") + " · Mouse: " + (hover ? "personalizada" : "original")
            : "Selecione um botão na lista para trocar suas imagens.";
    }
    public void DisplayProgressImages(IEnumerable<string> parts)
    {
        var labels = new Dictionary<string, string> { ["track"] = "fundo", ["fill"] = "preenchimento",
            ["decoration"] = "moldura", ["peak"] = "brilho" };
        // Each part name must be one of the four keys above; any other name makes the dictionary
        // indexer throw KeyNotFoundException.
        var active = parts.Select(p => labels[p]).ToArray();
        ProgressImageInfo.Text = active.Length == 0
            ? "Nenhuma imagem na barra. As cores de Aparência continuam disponíveis."
            : "Imagens: " + string.Join(", ", active) + ".";
    }
    public void ImportImage(string key, string path)
    {
        // The host handles the file first; if it throws, none of the field changes below happen
        // and the caller shows the error.
        ImageRequested?.Invoke(key, path);
        // Hover images share their button's base key, e.g. "Play-hover" becomes "Play"; only an
        // image for the selected button ticks its image box.
        string baseKey = key.EndsWith("-hover") ? key[..^6] : key;
        if (ThemeAssets.Buttons.Contains(baseKey) && (ComponentBox.SelectedValue as string) == baseKey)
            UseImageBox.IsChecked = true;
        // Setting IsChecked in code raises no Click, so these check-box changes reach the host at
        // the next Apply rather than through the preview timer.
        if (ThemeAssets.IsProgressImage(key)) UseImageBox.IsChecked = true;
        // The host centres a new peak with zero offsets; the boxes follow, or the next Apply
        // would send the old placement back.
        if (ThemeAssets.IsProgressImage(key) && key.EndsWith("-peak") && PeakCenteredBox.IsChecked != true)
        { PeakOffsetXBox.Text = PeakOffsetYBox.Text = "0"; PeakCenteredBox.IsChecked = true; }
        // An imported logo switches the selection to Logo and makes it visible.
        if (key == "logo") { Select("Logo"); VisibleBox.IsChecked = true; }
        Feedback.Text = "Imagem aplicada à prévia. Clique em Salvar alterações para manter.";
    }
    private void ChooseImage(string key)
    {
        // Background, logo, button and progress images all use this picker and ImportImage; errors
        // are shown rather than thrown.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Escolher imagem",
            Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Todos os arquivos|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try { ImportImage(key, dialog.FileName); }
        catch (Exception ex) { Feedback.Text = "Não foi possível usar a imagem: " + ex.Message; }
    }
    private void OnChooseBackground(object sender, RoutedEventArgs e) => ChooseImage("background");
    private void OnChooseLogo(object sender, RoutedEventArgs e) => ChooseImage("logo");
    /// <summary>
    /// Resetting the logo also hides it; the cleared check box is sent at the next Apply.
    /// </summary>
    private void OnResetLogo(object sender, RoutedEventArgs e) { Select("Logo"); ResetImage("logo"); VisibleBox.IsChecked = false; }
    private void OnChooseButton(object sender, RoutedEventArgs e)
    { if (ComponentBox.SelectedValue is string key) ChooseImage(key); }
    private void OnChooseHover(object sender, RoutedEventArgs e)
    { if (ComponentBox.SelectedValue is string key) ChooseImage(key + "-hover"); }
    private void OnChooseProgress(object sender, RoutedEventArgs e)
    { if (ComponentBox.SelectedValue is "FileProgress" or "TotalProgress") ChooseImage(ComponentBox.SelectedValue + "-" + ((Button)sender).Tag); }
    private void OnProgressStyle(object sender, RoutedEventArgs e)
    {
        // Only a progress bar with valid fields gets the style, and the fields are applied first.
        if ((ComponentBox.SelectedValue is "FileProgress" or "TotalProgress") && Apply())
        { ProgressStyleRequested?.Invoke(); Feedback.Text = "Estilo EltaBex5 aplicado à barra selecionada. Salve para manter."; }
    }
    private void OnCenterPeak(object sender, RoutedEventArgs e)
    { PeakOffsetXBox.Text = PeakOffsetYBox.Text = "0"; PeakCenteredBox.IsChecked = true; Apply(); }
    private void OnResetProgress(object sender, RoutedEventArgs e)
    { if (ComponentBox.SelectedValue is "FileProgress" or "TotalProgress") ResetImage(ComponentBox.SelectedValue + "-" + ((Button)sender).Tag); }
    private void ResetImage(string key)
    {
        // Host errors during a reset are shown in Feedback instead of propagating.
        try { ImageResetRequested?.Invoke(key); Feedback.Text = "Imagem original restaurada na prévia. Salve para manter."; }
        catch (Exception ex) { Feedback.Text = ex.Message; }
    }
    private void OnResetBackground(object sender, RoutedEventArgs e) => ResetImage("background");
    private void OnResetButton(object sender, RoutedEventArgs e)
    { if (ComponentBox.SelectedValue is string key) ResetImage(key); }
    public void Display(Services.LayoutItem item)
    {
        // The pending tick is cancelled first, so it cannot run Apply partway through loading,
        // with old and new values mixed.
        previewTimer.Stop();
        displaying = true;
        // Coordinates are written in the current culture with at most two decimals, e.g. 12.5
        // shows as "12,5" under a comma culture; Number accepts either mark.
        XBox.Text = item.X.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        YBox.Text = item.Y.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        WidthBox.Text = item.Width.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        HeightBox.Text = item.Height.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        TextBox.Text = item.Text; ForegroundBox.Text = item.Foreground;
        BackgroundColorBox.Text = item.Background; BorderColorBox.Text = item.BorderColor;
        HoverColorBox.Text = item.HoverColor; GradientBox.Text = item.GradientEnd;
        FontSizeBox.Text = item.FontSize.ToString("0.##"); FontFamilyBox.Text = item.FontFamily;
        RadiusBox.Text = item.CornerRadius.ToString("0.##"); BorderWidthBox.Text = item.BorderWidth.ToString("0.##");
        // Opacity is held as 0 to 1 and shown as a percentage, e.g. 0.75 becomes "75"; Apply
        // divides by 100.
        LayerBox.Text = item.Layer.ToString(); OpacityBox.Text = (item.Opacity * 100).ToString("0.##");
        VisibleBox.IsChecked = item.Visible; BoldBox.IsChecked = item.Bold; UseImageBox.IsChecked = item.UseImage;
        HideWhenCompleteBox.IsChecked = item.HideWhenComplete;
        PeakOffsetXBox.Text = item.ProgressPeakOffsetX.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PeakOffsetYBox.Text = item.ProgressPeakOffsetY.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PeakWidthBox.Text = item.ProgressPeakWidth.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PeakHeightBox.Text = item.ProgressPeakHeight.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PeakVisibleBox.IsChecked = item.ProgressPeakVisible; PeakCenteredBox.IsChecked = item.ProgressPeakCentered;
        // The hide-when-complete option is shown only for Counter and Speed, with its wording
        // chosen per component.
        HideWhenCompleteBox.Visibility = ComponentBox.SelectedValue as string is "Counter" or "Speed" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        HideWhenCompleteBox.Content = ComponentBox.SelectedValue as string == "Speed"
            ? "Ocultar velocidade MB/s ao concluir a atualização"
            : "Ocultar contador MB/GB ao concluir a atualização";
        OverlayTextBox.IsChecked = item.ShowTextOnImage;
        EnabledBox.IsChecked = item.Enabled;
        // The index relies on the box items being in this order. An unknown value gives -1, which
        // leaves no item selected, and Apply then fails until one is picked.
        AlignmentBox.SelectedIndex = Array.IndexOf(new[] { "Left", "Center", "Right" }, item.Alignment);
        ImageFitBox.SelectedIndex = Array.IndexOf(new[] { "Uniform", "Fill", "UniformToFill", "None" }, item.ImageFit);
        bool progress = ComponentBox.SelectedValue as string is "FileProgress" or "TotalProgress";
        ProgressTab.Visibility = progress ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // If the progress tab was selected but is now hidden, the view moves back to tab 0.
        if (!progress && ProgressTab.IsSelected) EditorTabs.SelectedIndex = 0;
        AppearanceHint.Text = progress
            ? "Barra de progresso: edite a luz e as imagens na aba Barra. Na aba Posição, altura = espessura e largura = comprimento."
            : "Ajuste textos e botões. Para colorir o botão Jogar, desmarque Usar imagem no botão. Cores não recolorem os pixels de imagens importadas.";
        GradientBox.IsEnabled = progress;
        bool button = ComponentBox.SelectedValue as string is string selected && ThemeAssets.Buttons.Contains(selected);
        // The image box applies only to theme buttons and progress bars; the caption-over-image
        // box only to buttons.
        UseImageBox.IsEnabled = button || progress;
        UseImageBox.Content = progress ? "Usar imagens na barra de progresso" : "Usar imagem no botão (o texto pode aparecer por cima)";
        FontControls.IsEnabled = ComponentBox.SelectedValue as string is not ("FileProgress" or "TotalProgress" or "Background" or "Logo");
        FontSizeHint.Text = FontControls.IsEnabled
            ? "Use o campo ou − / +. Alterar texto ou tamanho ativa a legenda dos botões com imagem."
            : "Este componente não contém texto. Selecione um rótulo ou botão.";
        OverlayTextBox.IsEnabled = button;
        // Only free-text components can be removed.
        RemoveTextButton.IsEnabled = ComponentBox.SelectedValue is string key && Services.LayoutStore.IsCustomText(key);
        // The enable toggle is editable only for Cancel, Links and components LayoutStore.IsSocial
        // accepts.
        EnabledBox.IsEnabled = ComponentBox.SelectedValue is "Cancel" or "Links" || (ComponentBox.SelectedValue is string name && Services.LayoutStore.IsSocial(name));
        EnabledBox.Content = ComponentBox.SelectedValue is string link && Services.LayoutStore.IsSocial(link)
            ? "Ativar este botão de link"
            : "Ativar esta função (Cancelar ou redes sociais)";
        // Cleared last, so every field write above happens with preview scheduling off.
        displaying = false;
    }
    private void OnSelection(object sender, SelectionChangedEventArgs e)
    {
        if (ComponentBox.SelectedValue is not string key) return;
        SelectionChanged?.Invoke(key);
        // Selecting a progress bar jumps to its tab.
        if (key is "FileProgress" or "TotalProgress") EditorTabs.SelectedItem = ProgressTab;
    }
    private bool Apply()
    {
        try
        {
            // A pending tick is stopped so it does not apply the same values a second time.
            previewTimer.Stop();
            // Every field is read into a fresh item. A parse failure, an unselected combo or a
            // Validate exception is caught below; Feedback shows the message, the host is not
            // notified and the method returns false.
            var item = new Services.LayoutItem {
            X = Number(XBox.Text), Y = Number(YBox.Text), Width = Number(WidthBox.Text),
            Height = Number(HeightBox.Text), Text = TextBox.Text, Foreground = ForegroundBox.Text.Trim(),
            Background = BackgroundColorBox.Text.Trim(), BorderColor = BorderColorBox.Text.Trim(),
            HoverColor = HoverColorBox.Text.Trim(), GradientEnd = GradientBox.Text.Trim(),
            FontSize = Number(FontSizeBox.Text), FontFamily = FontFamilyBox.Text.Trim(), Bold = BoldBox.IsChecked == true,
            Alignment = ((ComboBoxItem)AlignmentBox.SelectedItem).Tag.ToString()!,
            ImageFit = ((ComboBoxItem)ImageFitBox.SelectedItem).Tag.ToString()!,
            Opacity = Number(OpacityBox.Text) / 100, CornerRadius = Number(RadiusBox.Text),
            BorderWidth = Number(BorderWidthBox.Text), Layer = int.Parse(LayerBox.Text),
            Visible = VisibleBox.IsChecked == true, UseImage = UseImageBox.IsChecked == true,
            ShowTextOnImage = OverlayTextBox.IsChecked == true, Enabled = EnabledBox.IsChecked == true,
            HideWhenComplete = HideWhenCompleteBox.IsChecked == true,
            ProgressPeakOffsetX = Number(PeakOffsetXBox.Text), ProgressPeakOffsetY = Number(PeakOffsetYBox.Text),
            ProgressPeakWidth = Number(PeakWidthBox.Text), ProgressPeakHeight = Number(PeakHeightBox.Text),
            ProgressPeakVisible = PeakVisibleBox.IsChecked == true, ProgressPeakCentered = PeakCenteredBox.IsChecked == true };
        // The second argument is true for Logo and for free-text components.
        Services.LayoutStore.Validate(item, ComponentBox.SelectedValue as string == "Logo" || ComponentBox.SelectedValue is string key && Services.LayoutStore.IsCustomText(key));
        ApplyRequested?.Invoke(item); Feedback.Text = "Valores aplicados. Salve para usar na próxima abertura.";
        return true;
        }
        catch (Exception ex) { Feedback.Text = ex.Message; return false; }
    }
    private void OnApply(object sender, RoutedEventArgs e) => Apply();
    private void OnPreview(object sender, RoutedEventArgs e) => PreviewRequested?.Invoke();
    private void OnReset(object sender, RoutedEventArgs e)
    { ResetRequested?.Invoke(); Feedback.Text = "Posições e aparência restauradas. Salve para manter. As imagens são preservadas."; }
    private void OnResetSelected(object sender, RoutedEventArgs e)
    { ResetSelectedRequested?.Invoke(); Feedback.Text = "Componente restaurado. Salve para manter."; }
    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Saving is refused while any field fails to apply.
        if (!Apply()) return;
        try { SaveRequested?.Invoke(); Feedback.Text = "Layout e imagens salvos ao lado do executável."; }
        catch (Exception ex) { Feedback.Text = "Não foi possível salvar: " + ex.Message; }
    }
}
