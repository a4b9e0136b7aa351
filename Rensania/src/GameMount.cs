namespace Rensania;

/// <summary>Names a host folder the way the game side receives it in routing and receipts.</summary>
public static class GameMount
{
    /// <summary>
    /// The full path with forward slashes and no trailing separator, so mounts compare
    /// byte-exact and a child is always the mount plus "/" and its name.
    /// </summary>
    public static string ForGame(string directory)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)).Replace('\\', '/');
}
