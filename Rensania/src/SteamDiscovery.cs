/*
 * Finds the game's Steam install folder and its save folder by searching known Steam roots, the
 * library lists in those roots and the per-account userdata folders. It also converts between
 * account numbers and 64-bit Steam IDs. SteamRoots builds the ordered list of roots.
 * FindGameFolder reads library paths and install directory names from Steam's text files through
 * VdfValues. FindSaveFolder takes the account from an explicit ID or from the registry, then scans
 * each root's userdata. Errors while probing a root, library or account are caught, so the search
 * moves on to the next candidate.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
namespace Rensania;

public static class SteamDiscovery
{
    /// <summary>
    /// Returns the ID for the nearest ancestor named 2054970 whose parent parses as a nonzero uint.
    /// For example, a parent named 22 gives 76561197960265728 + 22 = 76561197960265750. Returns
    /// null for blank input or when no ancestor matches.
    /// </summary>
    public static ulong? SaveFolderSteamId(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return null;
        // Walk up from the directory to the first 2054970 folder whose parent is a numeric account.
        var fullPath = Path.GetFullPath(directory);
        for (var folder = new DirectoryInfo(fullPath); folder != null; folder = folder.Parent)
            if (folder.Name == "2054970" && uint.TryParse(folder.Parent?.Name, out var account) && account != 0)
                return 76561197960265728UL + account;
        return null;
    }
    /// <summary>
    /// Collects existing Steam root folders as full paths: platform defaults first, then ancestors
    /// of gameRoot (or of the program's folder) that contain steamapps. Duplicates are dropped,
    /// ignoring case on Windows, and first-seen order is kept.
    /// </summary>
    public static IReadOnlyList<string> SteamRoots(string? gameRoot = null)
    {
        var roots = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            Add(ReadRegistry(@"Software\Valve\Steam", "SteamPath") as string);
            Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        }
        else
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Add(Path.Combine(home, ".local", "share", "Steam"));
            Add(Path.Combine(home, ".steam", "steam"));
            Add(Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", "data", "Steam"));
        }

        // Any ancestor of the game root (or of this program) that holds a steamapps folder.
        try
        {
            // An exception here ends the ancestor walk but keeps the roots already added.
            for (var folder = new DirectoryInfo(gameRoot ?? AppContext.BaseDirectory); folder != null; folder = folder.Parent)
                if (Directory.Exists(Path.Combine(folder.FullName, "steamapps"))) Add(folder.FullName);
        }
        catch { }
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        return roots.Distinct(comparer).ToArray();

        // Keeps only folders that exist; invalid paths are ignored instead of throwing.
        void Add(string? path)
        {
            try { if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) roots.Add(Path.GetFullPath(path)); }
            catch { }
        }
    }
    [SupportedOSPlatform("windows")]
    private static object? ReadRegistry(string key, string value)
    {
        // Gives null when the key or value is missing or the read fails.
        try { using var steamKey = Registry.CurrentUser.OpenSubKey(key); return steamKey?.GetValue(value); }
        catch { return null; }
    }
    /// <summary>
    /// Returns every quoted value that follows the quoted key anywhere in the file, ignoring
    /// nesting, with \\ and \" escapes undone. A missing file, a file over 1 MiB, a regex timeout
    /// after one second or a read error yields an empty list.
    /// </summary>
    private static IEnumerable<string> VdfValues(string file, string key)
    {
        try
        {
            if (!File.Exists(file) || new FileInfo(file).Length > 1_048_576) return [];
            var pattern = "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*\"((?:\\\\.|[^\"\\\\])*)\"";
            return [.. System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), pattern,
                System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))
                .Select(match => match.Groups[1].Value.Replace(@"\\", @"\").Replace("\\\"", "\""))];
        }
        catch { return []; }
    }
    /// <summary>
    /// Checks each root itself plus the library paths listed in its libraryfolders.vdf. Within each
    /// library it tries the manifest's installdir names, then a fixed default name. Returns the
    /// first candidate that GamePaths.IsGameRoot accepts.
    /// </summary>
    public static string? FindGameFolder(IEnumerable<string>? steamRoots = null)
    {
        foreach (var root in steamRoots ?? SteamRoots())
        {
            var libraries = new[] { root }.Concat(VdfValues(Path.Combine(root, "steamapps", "libraryfolders.vdf"), "path")).Distinct();
            foreach (var library in libraries)
            {
                try
                {
                    var common = Path.Combine(library, "steamapps", "common");
                    var names = VdfValues(Path.Combine(library, "steamapps", "appmanifest_2054970.acf"), "installdir")
                        .Append("Dragons Dogma 2");
                    foreach (var name in names)
                    {
                        // Rejects names with separators, drive colons or dot segments, so the
                        // candidate cannot point outside steamapps/common.
                        if (string.IsNullOrWhiteSpace(name) || name.Contains('/') || name.Contains('\\') || name.Contains(':') || name is "." or "..") continue;
                        var candidate = Path.Combine(common, name);
                        if (GamePaths.IsGameRoot(candidate)) return Path.GetFullPath(candidate);
                    }
                }
                catch { }
            }
        }
        return null;
    }
    /// <summary>
    /// Accepts a steamId only if it is strictly above the base and within uint range; base + 5
    /// gives account 5, and the base itself (account 0) is rejected. Unparsable or out-of-range IDs
    /// fall back to the registry's active user. With neither, every numeric account folder is
    /// scanned.
    /// </summary>
    public static SteamSaveLocation? FindSaveFolder(string gameRoot, string? steamId = null)
    {
        uint? account = null;
        if (ulong.TryParse(steamId, out var id) && id > 76_561_197_960_265_728UL &&
            id <= 76_561_197_960_265_728UL + uint.MaxValue) account = (uint)(id - 76_561_197_960_265_728UL);
        // Without an explicit Steam ID, use Steam's active user from the registry.
        if (account is null && OperatingSystem.IsWindows() &&
            ReadRegistry(@"Software\Valve\Steam\ActiveProcess", "ActiveUser") is int activeUser and not 0)
            account = (uint)activeUser;
        return FindSaveFolder(SteamRoots(gameRoot), account);
    }

    /// <summary>
    /// Maps resolved save paths to their usable slots, so the same folder reached through two roots
    /// counts once.
    /// </summary>
    internal static SteamSaveLocation? FindSaveFolder(IEnumerable<string> roots, uint? account)
    {
        // Only a single usable save folder across all roots is accepted.
        var found = new Dictionary<string, SteamSaveLocation>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var root in roots)
        {
            try
            {
                var userdata = Path.Combine(root, "userdata");
                var accounts = account is null
                    ? Directory.EnumerateDirectories(userdata).Where(path => uint.TryParse(Path.GetFileName(path), out _))
                    : [Path.Combine(userdata, account.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))];
                foreach (var accountPath in accounts)
                {
                    var remote = Path.Combine(accountPath, "2054970", "remote");
                    // Both the win64_save and win64/_save layouts are tried for each account.
                    foreach (var save in new[] { Path.Combine(remote, "win64_save"), Path.Combine(remote, "win64", "_save") })
                    {
                        try
                        {
                            var resolved = GamePaths.ResolveDirectory(save);
                            var usable = SaveProfiles.InspectNativeSlots(resolved);
                            // Folders for which InspectNativeSlots reports nothing usable are
                            // skipped.
                            if (usable.Count > 0) found[resolved] = new(resolved, usable);
                        }
                        catch { /* another account/format may be valid */ }
                    }
                }
            }
            catch { /* missing or inaccessible Steam root */ }
        }
        // Both zero matches and several distinct folders return null.
        return found.Count == 1 ? found.Values.Single() : null;
    }
}
