using System.Diagnostics;

namespace DD2CoopLauncher.App.Services;

// Starts the game from its root folder (DD2.exe, with the game root as working folder). The game
// inherits the launcher's environment, so it finds the launcher's mod socket. False, with the
// reason logged, when there is no game folder or the start fails.
public static class GameLauncher
{
    public const string ExeName = "DD2.exe";

    public static bool Launch(string? dd2Root)
    {
        if (string.IsNullOrEmpty(dd2Root))
        {
            Log.Write("[launch] Game folder not found — the game can't be started.");
            return false;
        }
        string exe = Path.Combine(dd2Root, ExeName);
        try
        {
            using var process = Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = dd2Root, UseShellExecute = false });
            Log.Write($"[launch] Started {exe} (pid {process?.Id}).");
            return process is not null;
        }
        catch (Exception ex)
        {
            Log.Write($"[launch] Could not start {exe}: {ex.Message}");
            // Under Proton the game only loads REFramework with this Steam launch option set.
            if (Platform.IsLinux) Log.Write("[launch] On Linux, start Dragon's Dogma 2 from Steam with the launch option " + Platform.ProtonLaunchOption);
            return false;
        }
    }
}
