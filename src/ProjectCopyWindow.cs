/*
 * A modal dialog that asks for a name for a copy of the studio project, prefilled with a
 * suggestion. Clicking the default button runs the name through the studio's validation. On
 * success the validated name is stored in ProjectName and the dialog closes with a true result.
 * Otherwise the exception message appears in red under the text box and the dialog stays open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EltaBex.Launcher;

public sealed class ProjectCopyWindow : Window
{
    /// <summary>
    /// Stays empty unless the dialog ended through a successful create click, so callers should
    /// read it only after a true dialog result.
    /// </summary>
    public string ProjectName { get; private set; } = "";

    public ProjectCopyWindow(string studio)
    {
        Title = "Criar outro launcher";
        Width = 430; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(24, 26, 30));
        Foreground = Brushes.WhiteSmoke;

        var panel = new StackPanel { Margin = new Thickness(22) };
        Content = panel;
        panel.Children.Add(new TextBlock
        {
            Text = "Nome do novo projeto",
            FontSize = 19, FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text = "A cópia terá arquivos próprios. O projeto anterior será preservado.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10)
        });
        var name = new TextBox
        {
            Text = Services.StudioProjects.SuggestCopyName(studio),
            MaxLength = 80, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 8)
        };
        panel.Children.Add(name);
        var error = new TextBlock { Foreground = Brushes.Salmon, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(error);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        panel.Children.Add(actions);
        // IsCancel lets Esc close the dialog without a result, and IsDefault on the create button
        // lets Enter trigger validation.
        var cancel = new Button { Content = "Cancelar", IsCancel = true,
            Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
        var create = new Button { Content = "Criar cópia", IsDefault = true,
            Padding = new Thickness(12, 6, 12, 6) };
        actions.Children.Add(cancel); actions.Children.Add(create);
        create.Click += (_, _) =>
        {
            try
            {
                ProjectName = Services.StudioProjects.ValidateCopyName(studio, name.Text);
                DialogResult = true;
            }
            catch (Exception ex) { error.Text = ex.Message; }
        };
        // Focusing and selecting the suggested name once the window loads means typing replaces it
        // outright.
        Loaded += (_, _) => { name.Focus(); name.SelectAll(); };
    }
}
