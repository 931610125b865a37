/*
 * Lets the user pick a studio project, edit its launcher settings in form fields, import, open or
 * duplicate launchers, open a live editor window and build a single player EXE. DisplayConfig
 * copies the shared config object into the fields, and ReadConfig copies the fields back, checks
 * them and can write launcher.json. The building flag blocks closing, project switching and
 * duplication while a build runs. The changingProject flag stops RefreshProjects from
 * re-triggering OnProjectChanged. The preview field holds the open MainWindow editor and is
 * cleared when that window closes.
 */
using Microsoft.Win32;
using EltaBex.Launcher.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;

namespace EltaBex.Launcher;

public partial class BuilderWindow : Window
{
    /// <summary>
    /// preview is the single open editor window, and it is null when none is open.
    /// </summary>
    private LauncherConfig config; private readonly string studioDirectory; private bool changingProject; private MainWindow? preview; private bool building;
    public BuilderWindow(LauncherConfig config, string? studioDirectory = null)
    {
        InitializeComponent();
        // The window height is capped at the work area so it never grows past the visible screen.
        this.config = config; this.studioDirectory = studioDirectory ?? LauncherConfig.BaseDirectory; MaxHeight = SystemParameters.WorkArea.Height;
        // If loading fails, the passed-in config is still shown, the project list is still filled
        // and the error appears in Status.
        try
        {
            StudioProjects.DiscoverPlayers(this.studioDirectory);
            LauncherConfig.EditingProjectDirectory = StudioProjects.SavedSelection(this.studioDirectory);
            var configPath = Path.Combine(LauncherConfig.ProjectDirectory, "launcher.json");
            // When the project has no launcher.json, the config passed to the constructor is kept.
            if (File.Exists(configPath)) this.config = LauncherConfig.Parse(File.ReadAllText(configPath));
            DisplayConfig();
            RefreshProjects();
        }
        catch (Exception ex) { DisplayConfig(); RefreshProjects(); Status.Text = ex.Message; }
        Closing += (_, e) =>
        {
            // Closing is refused while a build is running.
            if (building) { e.Cancel = true; return; }
            // The preview is saved and the fields are written without validation. Any exception
            // cancels the close and shows its message.
            try { preview?.SaveProject(); ReadConfig(validate:false); }
            catch (Exception ex) { e.Cancel = true; Status.Text = ex.Message; }
        };
    }
    /// <summary>
    /// Missing link keys give an empty string, so the text boxes never receive null.
    /// </summary>
    string Link(string key) => config.Links.GetValueOrDefault(key, "");

    private void DisplayConfig()
    {
        TitleBox.Text = config.Launcher.Title; GameBox.Text = config.Game.ExecutableRelativePath;
        PatchEnabledBox.IsChecked = config.Patch.Enabled; AutoCheckBox.IsChecked = config.Patch.AutoCheckOnStartup;
        ManifestBox.Text = config.Patch.ManifestUrl; PackagesBox.Text = config.Patch.PackagesBaseUrl;
        SiteBox.Text = Link("site"); RegisterBox.Text = Link("register"); DownloadBox.Text = Link("download"); DiscordBox.Text = Link("discord");
        WhatsappBox.Text = Link("whatsapp"); FacebookBox.Text = Link("facebook");
    }
    private void RefreshProjects()
    {
        // While this flag is set, the ItemsSource and SelectedItem assignments are ignored by
        // OnProjectChanged. The finally block resets it even when listing throws.
        changingProject = true;
        try { var projects = StudioProjects.List(studioDirectory); ProjectBox.ItemsSource = projects; ProjectBox.SelectedItem = projects.FirstOrDefault(p => p.Directory.Equals(LauncherConfig.ProjectDirectory, StringComparison.OrdinalIgnoreCase)) ?? projects[0]; }
        finally { changingProject = false; }
    }
    /// <summary>
    /// Does nothing when the target is already the current project, compared without case.
    /// </summary>
    public void OpenProject(StudioProject project, bool saveCurrent = true)
    {
        if (building) throw new InvalidOperationException("Aguarde a compilação antes de trocar de projeto.");
        if (project.Directory.Equals(LauncherConfig.ProjectDirectory, StringComparison.OrdinalIgnoreCase)) return;
        // The target's launcher.json, layout and theme are loaded before the current project is
        // touched, so a broken target throws and leaves the current one as it was.
        var next = LauncherConfig.Parse(File.ReadAllText(Path.Combine(project.Directory, "launcher.json")));
        LayoutStore.Load(project.Directory); _ = new ThemeAssets(Path.Combine(project.Directory, "theme"));
        if (saveCurrent) { preview?.SaveProject(); ReadConfig(false); preview?.Close(); }
        else preview?.CloseWithoutSaving();
        // Closing the preview runs its Closed handler, which sets preview to null. If preview is
        // still set, the window did not close, so the switch stops here.
        if (preview is not null) throw new InvalidOperationException("Revise e salve os campos do editor antes de trocar de launcher.");
        // The selection is stored first, and only then is the new config displayed and the list
        // rebuilt.
        StudioProjects.Select(studioDirectory, project); config = next; DisplayConfig(); RefreshProjects();
        Status.Text = "Projeto aberto: " + project.Name + ". Clique em Editar launcher para personalizar.";
    }
    private void OnProjectChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // On failure, RefreshProjects moves the list back to the project that is actually open.
        if (!changingProject && ProjectBox.SelectedItem is StudioProject project) try { OpenProject(project); } catch (Exception ex) { Status.Text = ex.Message; RefreshProjects(); }
    }
    public void ImportLauncher(string executable)
    {
        var imported = StudioProjects.Import(studioDirectory, executable);
        var importedIcon = Path.Combine(imported.Directory, "theme", "app-icon.png");
        // An icon is taken from the executable only when the imported theme has no app-icon.png.
        // It is saved as a PNG.
        if (!File.Exists(importedIcon) && ExecutableIcon.ReadNativeIcon(executable) is { } nativeIcon)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(importedIcon)!);
            var png = new PngBitmapEncoder { Frames = { BitmapFrame.Create(nativeIcon) } };
            using var file = File.Create(importedIcon); png.Save(file);
        }
        OpenProject(imported);
    }
    private void OnOpenLauncher(object sender, RoutedEventArgs e)
    {
        var selected = new OpenFileDialog { Title = "Abrir launcher salvo para editar", Filter = "Launcher EltaBex|*.exe", InitialDirectory = Path.Combine(studioDirectory, "Jogadores") };
        if (selected.ShowDialog(this) != true) return;
        try { ImportLauncher(selected.FileName); } catch (Exception ex) { Status.Text = "Não foi possível abrir: " + ex.Message; RefreshProjects(); }
    }
    public StudioProject DuplicateProject(string name)
    {
        if (building) throw new InvalidOperationException("Aguarde a compilação antes de duplicar.");
        StudioProjects.ValidateCopyName(studioDirectory, name);
        // The fields are read without validating or writing, so the current project's files stay
        // unchanged.
        var launcherConfig = ReadConfig(false, false);
        // The snapshot comes from the open editor when there is one, and otherwise from the stored
        // theme and layout.
        var snapshot = preview?.CaptureProject(launcherConfig) ?? CaptureProjectBytes(launcherConfig);
        var copy = StudioProjects.CreateCopy(studioDirectory, name, snapshot);
        // saveCurrent is false, so the editor closes without saving. The copy already holds the
        // captured state.
        OpenProject(copy, false);
        Status.Text = "Cópia criada: " + copy.Name + ". Agora você está editando o novo projeto.";
        return copy;
    }
    /// <summary>
    /// Maps file names to bytes. The launcher.json and layout.json entries replace any same-named
    /// entries in the theme snapshot.
    /// </summary>
    private Dictionary<string, byte[]> CaptureProjectBytes(LauncherConfig source)
    {
        var files = new ThemeAssets(null).Snapshot();
        files["launcher.json"] = JsonSerializer.SerializeToUtf8Bytes(source, LauncherConfig.JsonOptions);
        files["layout.json"] = JsonSerializer.SerializeToUtf8Bytes(LayoutStore.Load(), LauncherConfig.JsonOptions);
        return files;
    }
    private void OnDuplicateProject(object sender, RoutedEventArgs e)
    {
        var prompt = new ProjectCopyWindow(studioDirectory) { Owner = this };
        if (prompt.ShowDialog() != true) return;
        try { DuplicateProject(prompt.ProjectName); }
        catch (Exception ex) { Status.Text = ex.Message; RefreshProjects(); }
    }

    private LauncherConfig ReadConfig(bool validate = true, bool persist = true)
    {
        // The fields are written into the shared config object itself, so every holder of that
        // object sees the change.
        config.Launcher.Title = TitleBox.Text.Trim(); config.Game.ExecutableRelativePath = GameBox.Text.Trim();
        // An unchecked or indeterminate checkbox counts as false.
        config.Patch.Enabled = PatchEnabledBox.IsChecked == true; config.Patch.AutoCheckOnStartup = AutoCheckBox.IsChecked == true; config.Patch.ManifestUrl = ManifestBox.Text.Trim(); config.Patch.PackagesBaseUrl = PackagesBox.Text.Trim();
        config.Links["site"] = SiteBox.Text.Trim(); config.Links["register"] = RegisterBox.Text.Trim(); config.Links["download"] = DownloadBox.Text.Trim();
        config.Links["discord"] = DiscordBox.Text.Trim(); config.Links["whatsapp"] = WhatsappBox.Text.Trim(); config.Links["facebook"] = FacebookBox.Text.Trim();
        // Serialising and re-parsing runs the same checks as loading a file. The result is thrown
        // away, and only an exception matters.
        _ = LauncherConfig.Parse(JsonSerializer.Serialize(config, LauncherConfig.JsonOptions));
        if (validate)
        {
            SafePaths.Resolve(LauncherConfig.BaseDirectory, config.Game.ExecutableRelativePath);
            // The URLs are checked only when patching is on, and the packages URL only when it is
            // filled in.
            if (config.Patch.Enabled) { PatchService.HttpUri(config.Patch.ManifestUrl); if (!string.IsNullOrWhiteSpace(config.Patch.PackagesBaseUrl)) PatchService.HttpUri(config.Patch.PackagesBaseUrl); }
        }
        if (persist)
        {
            Directory.CreateDirectory(LauncherConfig.ProjectDirectory);
            File.WriteAllText(Path.Combine(LauncherConfig.ProjectDirectory, "launcher.json"), JsonSerializer.Serialize(config, LauncherConfig.JsonOptions));
        }
        return config;
    }
    private void OnEdit(object sender, RoutedEventArgs e)
    {
        try
        {
            if (preview is not null) { preview.Activate(); return; }
            // ReadConfig validates and saves before the editor opens. The Closed handler clears
            // preview so the next Edit creates a new window.
            preview = new MainWindow(ReadConfig(), true, true) { Owner = this }; preview.Closed += (_, _) => preview = null; preview.Show();
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }
    /// <summary>
    /// This is an async void handler, so every exception is caught here and shown in Status.
    /// </summary>
    private async void OnCompile(object sender, RoutedEventArgs e)
    {
        try
        {
            var settings = ReadConfig(); var playersDirectory = Path.Combine(LauncherConfig.BaseDirectory, "Jogadores"); Directory.CreateDirectory(playersDirectory);
            // The suggested file name is the selected project's source EXE name, or a default when
            // there is none.
            var suggested = (ProjectBox.SelectedItem as StudioProject)?.SourceExe; var suggestedName = suggested is null ? "Launcher EltaBex.exe" : Path.GetFileName(suggested);
            var dialog = new SaveFileDialog { Title = "Gerar EXE único dos jogadores", FileName = suggestedName, InitialDirectory = playersDirectory, DefaultExt = ".exe", Filter = "Executável Windows|*.exe", OverwritePrompt = true };
            if (dialog.ShowDialog(this) != true) return;
            // The finally block clears building and re-enables these controls even after a
            // failure.
            building = true; CompileButton.IsEnabled = OpenProjectButton.IsEnabled = DuplicateProjectButton.IsEnabled = ProjectBox.IsEnabled = false;
            Status.Text = "Compilando layout, imagens, ícone e configuração…";
            // With an editor open, the build goes through it. Otherwise the running process's own
            // EXE is the base, with the stored layout and theme assets.
            if (preview is not null) await preview.CompileProjectAsync(dialog.FileName, settings);
            else await PlayerBuilder.BuildAsync(Environment.ProcessPath!, dialog.FileName, settings, LayoutStore.Load(), new ThemeAssets(null));
            Status.Text = "Pronto. Envie somente este EXE: " + dialog.FileName;
        }
        catch (Exception ex) { Status.Text = "Não foi possível compilar: " + ex.Message; }
        finally { building = false; CompileButton.IsEnabled = OpenProjectButton.IsEnabled = DuplicateProjectButton.IsEnabled = ProjectBox.IsEnabled = true; }
    }
}
