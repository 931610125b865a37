/*
 * Turns a PatchProgress stage into a short English status line and names the current file when one
 * is set, with forward slashes shown as backslashes. The scan and extract stages share the same
 * "Checking" wording, and unknown stages fall back to a generic wait message.
 */
namespace EltaBex.Launcher.Services;

public static class PlayerText
{
    public const string Ready = "You may start the game";

    public static string Status(PatchProgress progress)
    {
        var file = progress.CurrentFile?.Replace('/', '\\');
        return progress.Stage switch
        {
            "manifest" => "Checking for updates...",
            "scan" => file is null ? "Checking files..." : $"Checking {file}",
            "download" => file is null ? "Downloading files..." : $"Downloading {file}",
            "extract" => file is null ? "Checking files..." : $"Checking {file}",
            "apply" => file is null ? "Updating files..." : $"Updating {file}",
            "retry" => "Reconnecting...",
            "done" => Ready,
            _ => "Please wait..."
        };
    }
}
