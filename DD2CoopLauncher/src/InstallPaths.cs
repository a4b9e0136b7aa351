using System.Text.Json.Nodes;
using Rensania;

namespace DD2CoopLauncher;

// Where things are on this machine: the game root, the launcher's own folder (which holds the
// payload and the download manifest) and, on a dev checkout, the socket files folder. Also the
// per-user launcher settings (settings.json in the per-user folder).
public sealed class InstallPaths
{
    public const string ManifestName = "manifest.json";
    // The folder of the dev checkout that holds the socket files, laid out as in the game root.
    public const string SocketFilesDirName = "socket_files";
    private const string SettingsName = "settings.json";
    private const string Dd2RootKey = "dd2_root";

    private static readonly object SettingsGate = new();

    internal InstallPaths(string? dd2Root, string exeDir, string? socketFilesDir)
    {
        Dd2Root = dd2Root;
        ExeDir = exeDir;
        SocketFilesDir = socketFilesDir;
    }

    // Null when no game root was found.
    public string? Dd2Root { get; }
    public string ExeDir { get; }
    public string? SocketFilesDir { get; }
    public string? ReframeworkDir => Dd2Root is null ? null : Path.Combine(Dd2Root, "reframework");
    public string ManifestPath => Path.Combine(ExeDir, ManifestName);

    // The game root from the saved override while it still holds DD2.exe, else from Steam's
    // libraries, else none.
    public static InstallPaths Detect()
    {
        string exeDir = AppContext.BaseDirectory;
        string? root = null;
        if (ReadSettings()[Dd2RootKey] is JsonValue saved && saved.TryGetValue(out string? picked))
            root = TryResolveDd2Root(picked);
        root ??= SteamDiscovery.FindGameFolder();
        return new InstallPaths(root, exeDir, FindSocketFilesDir(exeDir));
    }

    // The game root for a picked folder: the folder itself, resolved, when it holds DD2.exe;
    // otherwise null (a folder inside the game root or above it is not accepted).
    public static string? TryResolveDd2Root(string picked)
    {
        try { return GamePaths.IsGameRoot(picked) ? GamePaths.ResolveDirectory(picked) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public void SaveDd2RootOverride(string root) => SaveSetting(Dd2RootKey, JsonValue.Create(root));

    public static bool ReadLocalFlag(string key, bool defaultValue)
        => ReadSettings()[key] is JsonValue value && value.TryGetValue(out bool flag) ? flag : defaultValue;

    public static void SaveLocalValue(string key, bool value) => SaveSetting(key, JsonValue.Create(value));

    // Walks up from the launcher's folder; an installed launcher has no socket files folder above it.
    private static string? FindSocketFilesDir(string exeDir)
    {
        for (var dir = new DirectoryInfo(exeDir); dir is not null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, SocketFilesDirName);
            if (Directory.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static string? SettingsPath()
    {
        string? dir = Platform.UserDir(Environment.SpecialFolder.LocalApplicationData, ".local", "share");
        return dir is null ? null : Path.Combine(dir, SettingsName);
    }

    // A missing or unreadable settings file reads as no settings.
    private static JsonObject ReadSettings()
    {
        lock (SettingsGate)
        {
            try
            {
                string? path = SettingsPath();
                return path is not null && File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
                    ? obj : new JsonObject();
            }
            catch (Exception ex)
            {
                Log.Write("[settings] could not read the settings: " + ex.Message);
                return new JsonObject();
            }
        }
    }

    private static void SaveSetting(string key, JsonNode value)
    {
        lock (SettingsGate)
        {
            try
            {
                string? path = SettingsPath();
                if (path is null) { Log.Write("[settings] no per-user folder; " + key + " not saved."); return; }
                var settings = ReadSettings();
                settings[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string temp = path + ".tmp";
                File.WriteAllText(temp, settings.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, path, true);
            }
            catch (Exception ex) { Log.Write("[settings] could not save " + key + ": " + ex.Message); }
        }
    }
}
