using System.Text.Json;
using Rensania;

namespace DD2CoopLauncher.App.Services;

// Other script mods in the game's autorun folder can break co-op. Disable parks each under a
// ".disabled" name beside it (the game loads only .lua files) and records its full path in
// quarantine.json in the per-user folder, so counting and restoring need no game folder.
public static class ModQuarantine
{
    private const string IndexName = "quarantine.json";
    private static readonly object Gate = new();

    // Top-level .lua files in autorun that are not co-op entry scripts, payload files or Rensania's
    // runtime files.
    public static List<string> ScanForeign(InstallPaths paths, PayloadManifest? payload)
    {
        var foreign = new List<string>();
        if (paths.Dd2Root is null) return foreign;
        string autorun = CoopToggle.AutorunDir(paths.Dd2Root);
        if (!Directory.Exists(autorun)) return foreign;
        var ours = new HashSet<string>(PayloadBuilder.TopLevelScripts, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in payload?.Files ?? new())
            if (entry.Path.StartsWith("reframework/autorun/", StringComparison.OrdinalIgnoreCase))
                ours.Add(entry.Path["reframework/autorun/".Length..]);
        foreach ((string name, _) in ProfileLauncher.ReadRuntimeFiles()) ours.Add(name);
        foreach (string file in Directory.EnumerateFiles(autorun))
        {
            string name = Path.GetFileName(file);
            if (name.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) && !ours.Contains(name)) foreign.Add(file);
        }
        foreign.Sort(StringComparer.OrdinalIgnoreCase);
        return foreign;
    }

    public static int Disable(InstallPaths? paths, List<string> foreign)
    {
        lock (Gate)
        {
            string path = IndexPath() ?? throw new IOException("No per-user folder to record the disabled mods in.");
            var index = ReadIndex(path);
            int disabled = 0;
            foreach (string file in foreign)
            {
                try
                {
                    File.Move(file, file + CoopToggle.ParkedSuffix);
                    if (!index.Contains(file)) index.Add(file);
                    disabled++;
                }
                catch (Exception ex) { Log.Write($"[mods] could not disable {Path.GetFileName(file)}: {ex.Message}"); }
            }
            WriteIndex(path, index);
            return disabled;
        }
    }

    // Puts every parked mod back where it was. One whose place is taken again stays parked.
    public static int Restore()
    {
        lock (Gate)
        {
            string? path = IndexPath();
            if (path is null) return 0;
            var index = ReadIndex(path);
            var left = new List<string>();
            int restored = 0;
            foreach (string file in index)
            {
                // Parked files that are gone (deleted by the player) are dropped from the index.
                if (!File.Exists(file + CoopToggle.ParkedSuffix)) continue;
                try
                {
                    File.Move(file + CoopToggle.ParkedSuffix, file);
                    restored++;
                }
                catch (Exception ex)
                {
                    left.Add(file);
                    Log.Write($"[mods] could not restore {Path.GetFileName(file)}: {ex.Message}");
                }
            }
            WriteIndex(path, left);
            return restored;
        }
    }

    public static int QuarantinedCount()
    {
        string? path = IndexPath();
        lock (Gate) return path is null ? 0 : ReadIndex(path).Count(file => File.Exists(file + CoopToggle.ParkedSuffix));
    }

    private static string? IndexPath()
    {
        string? dir = Platform.UserDir(Environment.SpecialFolder.LocalApplicationData, ".local", "share");
        return dir is null ? null : Path.Combine(dir, IndexName);
    }

    private static List<string> ReadIndex(string path)
    {
        if (!File.Exists(path)) return new List<string>();
        return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? new List<string>();
    }

    private static void WriteIndex(string path, List<string> index)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(index));
        File.Move(path + ".tmp", path, true);
    }
}
