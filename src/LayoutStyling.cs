using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using EltaBex.Launcher.Services;

namespace EltaBex.Launcher;

/// <summary>
/// Turns a layout item into the looks of its slot. Colours are already validated #RRGGBB or
/// #AARRGGBB strings.
/// </summary>
public static class LayoutStyling
{
    private static readonly Brush Guide = Solid("#8000BFFF");

    public static void Apply(Border slot, LayoutItem item, bool editing)
    {
        // While editing, a hidden item stays visible but dimmed so it can still be selected. At
        // runtime, social visibility and SetBusy may hide the slot further afterwards.
        slot.Opacity = editing && !item.Visible ? Math.Min(item.Opacity, 0.4) : item.Opacity;
        Panel.SetZIndex(slot, item.Layer);
        slot.Visibility = editing || item.Visible ? Visibility.Visible : Visibility.Collapsed;
        var weight = item.Bold ? FontWeights.Bold : FontWeights.Normal;
        switch (slot.Child)
        {
            case TextBlock text:
                slot.Background = Solid(item.Background);
                slot.BorderBrush = Solid(item.BorderColor);
                slot.BorderThickness = new Thickness(item.BorderWidth);
                slot.CornerRadius = new CornerRadius(item.CornerRadius);
                text.Foreground = Solid(item.Foreground);
                text.FontSize = item.FontSize;
                text.FontFamily = new FontFamily(item.FontFamily);
                text.FontWeight = weight;
                text.TextAlignment = Enum.Parse<TextAlignment>(item.Alignment);
                break;
            case Button button:
                // The button's surface comes from ApplyTheme's template.
                button.Foreground = Solid(item.Foreground);
                button.FontSize = item.FontSize;
                button.FontFamily = new FontFamily(item.FontFamily);
                button.FontWeight = weight;
                button.HorizontalContentAlignment = Enum.Parse<HorizontalAlignment>(item.Alignment);
                break;
            case Image image:
                image.Stretch = Enum.Parse<Stretch>(item.ImageFit);
                break;
            case ProgressBar bar:
                bar.Foreground = string.IsNullOrEmpty(item.GradientEnd)
                    ? Solid(item.Foreground)
                    : Frozen(new LinearGradientBrush(ToColor(item.Foreground), ToColor(item.GradientEnd), 0));
                bar.Background = Solid(item.Background);
                bar.BorderBrush = Solid(item.BorderColor);
                bar.BorderThickness = new Thickness(item.BorderWidth);
                // ApplyProgressArtwork replaces this template when the bar has images.
                bar.Template = BarTemplate(item.CornerRadius);
                break;
        }
        if (!editing) return;
        // A slot needs a background to take clicks. The editor's Closed handler clears it again.
        slot.Background ??= Brushes.Transparent;
        // Items that draw no border of their own get a 1 px guide so their bounds show. A text
        // slot draws its own border on the slot itself.
        if (item.BorderWidth == 0 || slot.Child is Image) { slot.BorderBrush = Guide; slot.BorderThickness = new Thickness(1); }
        else if (slot.Child is not TextBlock) slot.BorderThickness = new Thickness(0);
    }

    /// <summary>
    /// The look of a button without images. The hover colour shows only while the button is
    /// enabled.
    /// </summary>
    public static ControlTemplate ButtonTemplate(LayoutItem item)
    {
        var surface = new FrameworkElementFactory(typeof(Border), "ButtonSurface");
        surface.SetValue(Border.BackgroundProperty, Solid(item.Background));
        surface.SetValue(Border.BorderBrushProperty, Solid(item.BorderColor));
        surface.SetValue(Border.BorderThicknessProperty, new Thickness(item.BorderWidth));
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(item.CornerRadius));
        var caption = new FrameworkElementFactory(typeof(ContentPresenter), "ButtonCaption");
        caption.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
        caption.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        caption.SetValue(FrameworkElement.HorizontalAlignmentProperty, Enum.Parse<HorizontalAlignment>(item.Alignment));
        caption.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
        ConfigureCaption(caption, item);
        surface.AppendChild(caption);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
        var hover = new MultiTrigger();
        hover.Conditions.Add(new Condition(UIElement.IsMouseOverProperty, true));
        hover.Conditions.Add(new Condition(UIElement.IsEnabledProperty, true));
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Solid(item.HoverColor), "ButtonSurface"));
        template.Triggers.Add(hover);
        return template;
    }

    public static void ConfigureCaption(FrameworkElementFactory caption, LayoutItem item)
    {
        caption.SetValue(TextElement.ForegroundProperty, Solid(item.Foreground));
        caption.SetValue(TextElement.FontSizeProperty, item.FontSize);
        caption.SetValue(TextElement.FontFamilyProperty, new FontFamily(item.FontFamily));
        caption.SetValue(TextElement.FontWeightProperty, item.Bold ? FontWeights.Bold : FontWeights.Normal);
    }

    /// <summary>
    /// A rounded track drawn with the bar's Background and border. ProgressBar sizes
    /// PART_Indicator from Value against PART_Track's width, so the indicator is left-aligned.
    /// </summary>
    private static ControlTemplate BarTemplate(double radius)
    {
        var track = new FrameworkElementFactory(typeof(Border));
        track.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        track.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        track.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        var parts = new FrameworkElementFactory(typeof(Grid));
        parts.AppendChild(new FrameworkElementFactory(typeof(Border), "PART_Track"));
        var indicator = new FrameworkElementFactory(typeof(Border), "PART_Indicator");
        indicator.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
        indicator.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        indicator.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        parts.AppendChild(indicator);
        track.AppendChild(parts);
        return new ControlTemplate(typeof(ProgressBar)) { VisualTree = track };
    }

    private static Color ToColor(string color) => (Color)ColorConverter.ConvertFromString(color);

    private static SolidColorBrush Solid(string color) => Frozen(new SolidColorBrush(ToColor(color)));

    private static T Frozen<T>(T brush) where T : Brush
    {
        brush.Freeze();
        return brush;
    }
}
