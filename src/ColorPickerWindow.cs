using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EltaBex.Launcher.Services;

namespace EltaBex.Launcher;

public sealed class ColorPickerWindow : Window
{
    private readonly Slider[] sliders; private readonly TextBlock[] values; private readonly Border swatch; private readonly TextBox hex; private readonly TextBlock feedback; private bool updating;
    public string SelectedColor { get; private set; }
    private void SetColor(string value)
    {
        // updating stops each slider's ValueChanged from rewriting the hex text with a half-set
        // colour. A single UpdateColor then runs once all four sliders are set.
        LayoutStore.ValidateColor(value); var color=(Color)ColorConverter.ConvertFromString(value);
        updating=true; sliders[0].Value=color.R; sliders[1].Value=color.G; sliders[2].Value=color.B; sliders[3].Value=color.A; updating=false; UpdateColor();
    }
    private void UpdateColor()
    {
        // Slider events can fire while the arrays are still being filled.
        if(updating || Array.Exists(sliders,s=>s is null)) return;
        // The byte casts truncate: a slider value of 127.9 gives 127.
        var color=Color.FromArgb((byte)sliders[3].Value,(byte)sliders[0].Value,(byte)sliders[1].Value,(byte)sliders[2].Value);
        SelectedColor=color.ToString(); hex.Text=SelectedColor; swatch.Background=new SolidColorBrush(color);
        for(int i=0;i<4;i++) values[i].Text=((int)sliders[i].Value).ToString();
    }
    private void OnSlider(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateColor();
    private void OnApplyHex(object sender, RoutedEventArgs e)
    {
        try { SetColor(hex.Text.Trim()); feedback.Text=""; }
        catch(Exception error) { feedback.Text=error.Message; }
    }
    private void OnOk(object sender, RoutedEventArgs e)
    {
        // OK re-applies the typed hex, so a value that was never applied still counts. An invalid
        // value keeps the dialog open.
        try { SetColor(hex.Text.Trim()); DialogResult=true; }
        catch(Exception error) { feedback.Text=error.Message; }
    }
}
