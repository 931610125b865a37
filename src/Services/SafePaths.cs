/*
 * Turns a relative path from patch data into a full path under a root folder, or throws
 * InvalidDataException. It rejects input that is blank, rooted or contains a colon. It also
 * rejects any segment that is empty, ".", "..", ends in a space or dot, or holds an invalid file
 * name character.
 */
using System.IO;

namespace EltaBex.Launcher.Services;

public static class SafePaths
{
    public static string Resolve(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':'))
        {
            throw new InvalidDataException($"Caminho inválido: {relative}");
        }

        var parts = relative.Replace('\\', '/').Split('/');
        if (parts.Any(p => p is "" or "." or ".." || p.EndsWith(' ') || p.EndsWith('.') ||
                           p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            throw new InvalidDataException($"Caminho inválido: {relative}");
        }

        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(fullRoot, Path.Combine(parts)));
        // Appending the separator keeps a sibling folder such as "C:\Game2" from matching the root
        // "C:\Game". The comparison ignores case.
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Caminho fora da pasta do jogo: {relative}");
        }

        // Walks from the target up through every existing ancestor, including those above the
        // root, and refuses any that carries the ReparsePoint attribute.
        for (var check = full; check is not null; check = Path.GetDirectoryName(check))
        {
            if ((File.Exists(check) || Directory.Exists(check)) &&
                (File.GetAttributes(check) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException($"Link de pasta/arquivo não permitido no patch: {relative}");
            }
        }

        return full;
    }
}
