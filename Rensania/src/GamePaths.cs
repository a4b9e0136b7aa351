namespace Rensania;

/// <summary>Recognises the game folder and resolves folders through their links.</summary>
public static class GamePaths
{
    /// <summary>A game root is a folder that holds the game executable DD2.exe.</summary>
    public static bool IsGameRoot(string path)
        => !string.IsNullOrWhiteSpace(path) && File.Exists(Path.Combine(path, "DD2.exe"));

    /// <summary>
    /// Returns the real path of an existing folder: every symbolic link or junction on the way is
    /// replaced by its target, so RejectLinks accepts the result. More than maximumLinks links (a
    /// loop, for example) fail.
    /// </summary>
    public static string ResolveDirectory(string path, int maximumLinks = 40)
    {
        string full = Path.GetFullPath(path);
        string current = Path.GetPathRoot(full)!;
        var remaining = new List<string>(full[current.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries));
        int links = 0;
        while (remaining.Count > 0)
        {
            string next = Path.Combine(current, remaining[0]);
            remaining.RemoveAt(0);
            string? target = new FileInfo(next).LinkTarget;
            if (target is null)
            {
                current = next;
                continue;
            }
            if (++links > maximumLinks)
                throw new IOException("Too many links while resolving the folder: " + path);
            // A relative target is relative to the folder holding the link. The target's own
            // components are walked again, since they may hold links too.
            string resolved = Path.GetFullPath(target, current);
            current = Path.GetPathRoot(resolved)!;
            remaining.InsertRange(0, resolved[current.Length..].Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries));
        }
        if (!Directory.Exists(current)) throw new DirectoryNotFoundException("Folder not found: " + path);
        return current;
    }
}
