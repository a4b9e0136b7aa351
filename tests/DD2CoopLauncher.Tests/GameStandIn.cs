using DD2CoopLauncher.Core;

namespace DD2CoopLauncher.Tests;

// The game stand-in (stubs/DD2) in a game folder, as the tests that start it lay it out and play it.
static class GameStandIn
{
    // The stand-in as DD2.exe in root (its apphost runs DD2.dll beside it whatever its own name is),
    // with the co-op mod's entry scripts on when coop.
    public static void Install(string root, bool coop)
    {
        Directory.CreateDirectory(root);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "DD2.*").Append(Path.Combine(AppContext.BaseDirectory, "MandarinJuiceCore.dll")))
            File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
        File.Copy(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "DD2.exe" : "DD2"), Path.Combine(root, "DD2.exe"), true);
        if (!coop) return;
        Directory.CreateDirectory(Path.Combine(root, "reframework", "autorun"));
        foreach (var script in PayloadBuilder.TopLevelScripts) File.WriteAllText(Path.Combine(root, "reframework", "autorun", script), "-- co-op");
    }

    // A player's action in the game, once the last one was read.
    public static async Task Control(string root, string line)
    {
        string control = Path.Combine(root, "control.txt");
        for (int i = 0; i < 100 && File.Exists(control); i++) await Task.Delay(50);
        File.WriteAllText(control + ".tmp", line + "\n");
        File.Move(control + ".tmp", control);
    }
}
