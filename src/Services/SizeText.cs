/*
 * Formats byte counts as text using the invariant culture. Format and Transfer step by 1,000 per
 * unit, while Speed divides by 1024 twice.
 */
using System.Globalization;

namespace EltaBex.Launcher.Services;

public static class SizeText
{
    public static string Format(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB", "EB"];
        double value = Math.Max(0, bytes);
        int unit = 0;
        // Sizes use powers of 1,000.
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        // One more step is taken when one-decimal rounding would show 1000.0. For example, 999,960
        // bytes is 999.96 KB, which rounds to 1000.0, so it becomes 1.0 MB.
        if (unit > 0 && Math.Round(value, 1, MidpointRounding.AwayFromZero) >= 1000 && unit < units.Length - 1)
        {
            value /= 1000;
            unit++;
        }

        return value.ToString(unit == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>
    /// Returns an empty string when total is zero or negative. The percentage is clamped to 0–100
    /// and shown with no decimals.
    /// </summary>
    public static string Transfer(long downloaded, long total) =>
        total <= 0
            ? ""
            : $"{Format(downloaded)} / {Format(total)} ({Math.Clamp(100.0 * downloaded / total, 0, 100).ToString("0", CultureInfo.InvariantCulture)}%)";

    public static string Speed(double bytesPerSecond) =>
        (Math.Max(0, bytesPerSecond) / 1024.0 / 1024.0).ToString("0.00", CultureInfo.InvariantCulture) + " MB/s";
}
