/*
 * Starts the launcher. It holds a named mutex keyed to the install folder, so a second copy
 * started in the same folder shows a message and exits. It then opens either the builder window or
 * the main window, depending on packaging, studio mode and the arguments. With --verify-player it
 * instead self-tests the packaged player and exits with code 0 on success, or code 1 with the
 * exception written to standard error. The mutex taken in OnStartup is released in OnExit.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EltaBex.Launcher.Services;

namespace EltaBex.Launcher;

public partial class App : Application {
    private Mutex? instance;
    /// <summary>
    /// Set from the result of WaitOne, so OnExit releases the mutex only when this process owns it.
    /// </summary>
    private bool ownsMutex;

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        try {
            // Hashing the upper-cased base directory gives a name-safe key that ignores letter
            // case, so each folder gets its own mutex in the session-local namespace.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(LauncherConfig.BaseDirectory.ToUpperInvariant())));
            instance = new Mutex(false, $"Local\\EltaBexLauncher_{key}");
            try {
                // With a zero timeout the check never blocks. An abandoned mutex still grants
                // ownership, so it counts as acquired.
                ownsMutex = instance.WaitOne(0);
            } catch (AbandonedMutexException) {
                ownsMutex = true;
            }
            if (!ownsMutex) {
                MessageBox.Show("O launcher já está aberto nesta pasta.", "EltaBex");
                Shutdown();
                return;
            }
            if (LauncherConfig.IsStudio && !PlayerPackage.IsPlayer)
                AuthorWorkspace.ImportNewest(LauncherConfig.BaseDirectory);
            var config = LauncherConfig.Load();
            if (e.Args.Contains("--verify-player")) {
                if (!PlayerPackage.IsPlayer)
                    throw new InvalidDataException("Pacote do jogador ausente.");
                var verifyLayout = LayoutStore.Load();
                // The player must be able to load every image copied into the EXE.
                var theme = new ThemeAssets();
                // Each name loses its six-character folder prefix and a four-character extension,
                // e.g. theme/play.png becomes play.
                foreach (var name in PlayerPackage.Current.Files.Keys.Where(n => n.StartsWith("theme/", StringComparison.Ordinal)))
                    if (theme.Get(name[6..^4]) is null)
                        throw new InvalidDataException($"Imagem embutida não carregou: {name}");
                var window = new MainWindow(config, true, true);
                window.Show();
                // Pumps the dispatcher down to idle priority, so pending load and layout work
                // finishes before the elements are inspected.
                window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                foreach (var (textKey, item) in verifyLayout.Where(p => LayoutStore.IsCustomText(p.Key))) {
                    // Single needs exactly one Border tagged with the text's key. Finding none or
                    // several throws.
                    var text = ((TextBlock)((Canvas)window.FindName("Surface"))
                        .Children.OfType<Border>().Single(b => Equals(b.Tag, textKey)).Child).Text;
                    if (text != item.Text)
                        throw new InvalidDataException("Texto livre embutido não carregou.");
                }
                // Sends a synthetic F2 preview key-down. Afterwards the grip must still be
                // collapsed and no owned window may be open.
                window.RaiseEvent(new System.Windows.Input.KeyEventArgs(
                    System.Windows.Input.Keyboard.PrimaryDevice,
                    PresentationSource.FromVisual(window),
                    0,
                    System.Windows.Input.Key.F2) { RoutedEvent = System.Windows.Input.Keyboard.PreviewKeyDownEvent });
                if (((FrameworkElement)window.FindName("WindowGrip")).Visibility is not Visibility.Collapsed
                    || window.OwnedWindows.Count != 0)
                    throw new InvalidDataException("Ferramentas de edição ficaram visíveis no launcher do jogador.");
                if (e.Args.Contains("--verify-animation")) {
                    var play = (Button)window.FindName("PlayButton");
                    play.ApplyTemplate();
                    var artwork = play.Template.FindName("ButtonArtwork", play) as Image
                        ?? throw new InvalidDataException("Imagem animada ausente no EXE final.");
                    var seen = new HashSet<ImageSource>();
                    // A nested dispatcher frame keeps messages flowing for about 650 ms, so the
                    // artwork timer can tick while Source is sampled every 20 ms. At least two
                    // distinct images must be seen.
                    var frame = new DispatcherFrame();
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
                    var started = DateTime.UtcNow;
                    timer.Tick += (_, _) => {
                        if (artwork.Source is { } source) seen.Add(source);
                        if ((DateTime.UtcNow - started).TotalMilliseconds >= 650) {
                            timer.Stop();
                            frame.Continue = false;
                        }
                    };
                    timer.Start();
                    Dispatcher.PushFrame(frame);
                    if (seen.Count < 2) throw new InvalidDataException("O GIF não animou no EXE final.");
                }
                var snapshot = Array.IndexOf(e.Args, "--snapshot");
                // Runs only when a path follows --snapshot. The content is rendered at 96 DPI,
                // with sizes truncated to whole pixels, and saved as PNG.
                if (snapshot >= 0 && snapshot + 1 < e.Args.Length) {
                    ((TextBlock)window.FindName("StatusText")).Text = PlayerText.Ready;
                    window.UpdateLayout();
                    var visual = (FrameworkElement)window.Content!;
                    var image = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96,
                        System.Windows.Media.PixelFormats.Pbgra32);
                    image.Render(visual);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                    using var output = File.Create(e.Args[snapshot + 1]);
                    encoder.Save(output);
                }
                window.Close();
                Shutdown(0);
                return;
            }
            // The edit and preview flags of the main window come from --edit and --preview.
            if (!PlayerPackage.IsPlayer && (LauncherConfig.IsStudio || e.Args.Contains("--builder") ||
                string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "Compilador EltaBex", StringComparison.OrdinalIgnoreCase)))
                new BuilderWindow(config).Show();
            else
                new MainWindow(config, e.Args.Contains("--edit"), e.Args.Contains("--preview")).Show();
        } catch (Exception ex) {
            // In verification mode the error goes to standard error instead of a dialog, so an
            // unattended run is never blocked.
            if (e.Args.Contains("--verify-player")) {
                Console.Error.WriteLine(ex);
                Shutdown(1);
                return;
            }
            MessageBox.Show(ex.Message, "Não foi possível abrir o launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e) {
        // Only the owning thread may release a mutex, so the release is skipped unless startup
        // acquired it. The handle is disposed either way.
        if (ownsMutex) instance?.ReleaseMutex();
        instance?.Dispose();
        base.OnExit(e);
    }
}
