using System.Diagnostics;

namespace DD2CoopLauncher;

// Windows / Linux(Proton) differences.
public static class Platform
{
    public const string ReframeworkFileName = "dinput8.dll";
    /// <summary>
    /// "n,b" makes Wine load the native dinput8.dll (REFramework) before its builtin one.
    /// </summary>
    public const string ProtonLaunchOption = "WINEDLLOVERRIDES=\"dinput8=n,b\" %command%";

    public static bool IsWindows => OperatingSystem.IsWindows();
    public static bool IsLinux => OperatingSystem.IsLinux();
    public static string SteamApiFileName => IsWindows ? "steam_api64.dll" : "libsteam_api.so";

    // The per-user data/log folder. The requested special folder is used when it resolves to a
    // rooted path; otherwise $HOME (or, failing that, the user profile folder) is taken and the
    // unixFallback segments are appended to it. Null when no rooted base can be found.
    public static string? UserDir(Environment.SpecialFolder folder, params string[] unixFallback)
    {
        string? baseDir = SafeFolder(folder);
        // An empty or relative result counts as unusable, not only a thrown query.
        if (string.IsNullOrEmpty(baseDir) || !Path.IsPathRooted(baseDir))
        {
            string? home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home) || !Path.IsPathRooted(home))
                home = SafeFolder(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home) || !Path.IsPathRooted(home)) return null;
            baseDir = home;
            foreach (string child in unixFallback) baseDir = Path.Combine(baseDir, child);
        }
        // "DD2gether" is appended on both paths. For example, HOME=/home/u with fallback
        // ".local","share" gives /home/u/.local/share/DD2gether.
        return Path.Combine(baseDir, "DD2gether");
    }

    private static string? SafeFolder(Environment.SpecialFolder folder)
    {
        // The Create option makes the folder if it does not yet exist.
        try { return Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create); }
        catch { return null; }   // a Proton environment can degrade SpecialFolder queries
    }

    // Open the platform file manager with `path` selected. Windows' explorer does it; on Linux
    // /select does not exist, so the containing folder is opened through xdg-open directly.
    public static void RevealInFileManager(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (IsWindows)
            {
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe",
                    Arguments = $"/select,\"{path}\"", UseShellExecute = true });
                return;
            }
            // A file path opens its parent. GetDirectoryName returns null for a root, which the
            // next check handles.
            string dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path)!;
            if (string.IsNullOrEmpty(dir)) return;
            // ArgumentList passes the path as one argument with no shell, so spaces need no
            // quoting.
            var psi = new ProcessStartInfo { FileName = "xdg-open", UseShellExecute = false };
            psi.ArgumentList.Add(dir);
            Process.Start(psi);
        }
        catch (Exception ex) { Log.Write("[ui] could not open the file manager: " + ex.Message); }
    }
}
