using Xunit;

// Tests share static state (LauncherConfig.EditingProjectDirectory), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EltaBex.Launcher.Tests;

/// <summary>A fresh folder under the system temp path, deleted with its contents on dispose.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "eltabex-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string File(string relative, string? text = null)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        if (text is not null) System.IO.File.WriteAllText(full, text);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
