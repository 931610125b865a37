/*
 * Builds in code a modal dialog that edits an ARGB colour with four 0–255 sliders and a hex text
 * box. SetColor validates the text, converts it with WPF's ColorConverter and loads the four
 * channels into the sliders. UpdateColor then rebuilds the colour from the sliders and refreshes
 * SelectedColor, the hex text, the swatch and the number labels. OK sets DialogResult to true only
 * when the typed text parses. Otherwise the error appears in feedback and the dialog stays open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EltaBex.Launcher.Services;

namespace EltaBex.Launcher;

public sealed class ColorPickerWindow : Window
{
    /// <summary>
    /// updating suppresses UpdateColor while SetColor is writing all four sliders.
    /// </summary>
    private readonly Slider[] sliders; private readonly TextBlock[] values; private readonly Border swatch; private readonly TextBox hex; private readonly TextBlock feedback; private bool updating;
    /// <summary>
    /// Holds the constructor argument until a colour is applied. After that it is in Color.ToString
    /// form, so "#FF0000" becomes "#FFFF0000".
    /// </summary>
    public string SelectedColor { get; private set; }
    public ColorPickerWindow(string color)
    {
        Title = "Escolher cor";
        Width = 380; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(24, 26, 30));
        Foreground = Brushes.WhiteSmoke;
        SelectedColor = color;

        var panel = new StackPanel { Margin = new Thickness(22) };
        Content = panel;
        swatch = new Border { Height = 48, CornerRadius = new CornerRadius(4), BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(swatch);
        sliders = new Slider[4]; values = new TextBlock[4];
        // The index order is red, green, blue, alpha, and UpdateColor and SetColor rely on it.
        string[] labels = ["Vermelho", "Verde", "Azul", "Alfa"];
        for (int i = 0; i < 4; i++)
        {
            // The label docks left and the value right; the slider fills the space between.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var label = new TextBlock { Text = labels[i], Width = 70, VerticalAlignment = VerticalAlignment.Center };
            values[i] = new TextBlock { Text = "0", Width = 36, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(label, Dock.Left); DockPanel.SetDock(values[i], Dock.Right);
            sliders[i] = new Slider { Minimum = 0, Maximum = 255, VerticalAlignment = VerticalAlignment.Center };
            sliders[i].ValueChanged += OnSlider;
            row.Children.Add(label); row.Children.Add(values[i]); row.Children.Add(sliders[i]);
            panel.Children.Add(row);
        }

        var hexRow = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        var apply = new Button { Content = "Aplicar", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        apply.Click += OnApplyHex;
        DockPanel.SetDock(apply, Dock.Right);
        // The hex box starts with the caller's text, which OnApplyHex then tries to apply.
        hex = new TextBox { Text = color, Padding = new Thickness(6, 4, 6, 4) };
        hexRow.Children.Add(apply); hexRow.Children.Add(hex);
        panel.Children.Add(hexRow);
        feedback = new TextBlock { Foreground = Brushes.Salmon, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(feedback);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        panel.Children.Add(actions);
        // IsCancel closes on Esc and IsDefault runs OnOk on Enter.
        var cancel = new Button { Content = "Cancelar", IsCancel = true,
            Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
        var ok = new Button { Content = "OK", IsDefault = true, Padding = new Thickness(12, 6, 12, 6) };
        ok.Click += OnOk;
        actions.Children.Add(cancel); actions.Children.Add(ok);
        // The given text goes through OnApplyHex, so an empty or invalid colour shows its message
        // in feedback instead of throwing.
        OnApplyHex(this, new RoutedEventArgs());
    }
    private void SetColor(string value)
    {
        LayoutStore.ValidateColor(value); var color=(Color)ColorConverter.ConvertFromString(value);
        // With updating set, the four ValueChanged events do nothing. Otherwise setting red first
        // would rebuild the hex text from the old green, blue and alpha. One UpdateColor follows
        // at the end.
        updating=true; sliders[0].Value=color.R; sliders[1].Value=color.G; sliders[2].Value=color.B; sliders[3].Value=color.A; updating=false; UpdateColor();
    }
    private void UpdateColor()
    {
        // Returns early while any slider slot is still null, so no colour is built from a partly
        // filled array.
        if(updating || Array.Exists(sliders,s=>s is null)) return;
        // Slider values are doubles and are truncated by the byte cast. FromArgb takes alpha
        // first, which is why sliders[3] comes first.
        var color=Color.FromArgb((byte)sliders[3].Value,(byte)sliders[0].Value,(byte)sliders[1].Value,(byte)sliders[2].Value);
        // Rewriting hex.Text turns whatever was typed into the #AARRGGBB form.
        SelectedColor=color.ToString(); hex.Text=SelectedColor; swatch.Background=new SolidColorBrush(color);
        for(int i=0;i<4;i++) values[i].Text=((int)sliders[i].Value).ToString();
    }
    private void OnSlider(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateColor();
    private void OnApplyHex(object sender, RoutedEventArgs e)
    {
        // A valid colour clears the old error message.
        try { SetColor(hex.Text.Trim()); feedback.Text=""; }
        catch(Exception error) { feedback.Text=error.Message; }
    }
    private void OnOk(object sender, RoutedEventArgs e)
    {
        // OK re-applies the typed text, so edits made without pressing Aplicar are still used.
        // Setting DialogResult closes the dialog.
        try { SetColor(hex.Text.Trim()); DialogResult=true; }
        catch(Exception error) { feedback.Text=error.Message; }
    }
}
