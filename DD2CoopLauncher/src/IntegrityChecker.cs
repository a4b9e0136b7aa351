using System.Security.Cryptography;
using System.Text.Json;
using DD2CoopLauncher.App.Services;
using Rensania;

namespace DD2CoopLauncher;

// The file check of the Files tab: compares the game folder with the payload next to the launcher
// and with the download manifest. Items: REFramework, the co-op scripts ("coopmod") and the socket
// files. Read only.
public static class IntegrityChecker
{
    // The Lua socket library the co-op scripts load, relative to the game root (Lua looks for
    // modules next to the game executable), not to reframework/autorun.
    public static readonly IReadOnlyList<string> SocketFiles = ["socket.lua", "socket/core.dll"];

    // Upper-case hex, as everywhere in the launcher; compare ignoring case.
    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    // The download manifest at manifestPath, or null (absent or unreadable).
    public static IntegrityManifest? LoadManifest(string manifestPath)
    {
        try
        {
            return File.Exists(manifestPath)
                ? JsonSerializer.Deserialize<IntegrityManifest>(File.ReadAllText(manifestPath),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                : null;
        }
        catch (Exception ex) { Log.Write("[integrity] failed to read manifest: " + ex.Message); return null; }
    }

    // A launcher run from a dev checkout: the game runs the checkout's unstripped scripts, which never
    // match the payload, so nothing is repaired over them.
    public static bool IsDevInstall(InstallPaths? paths) => paths?.SocketFilesDir is not null;

    public static IntegrityReport Run(InstallPaths paths, IntegrityManifest? manifest)
    {
        string payloadDir = Path.Combine(paths.ExeDir, PayloadBuilder.DirName);
        var payload = PayloadBuilder.Load(payloadDir);
        string? root = paths.Dd2Root is { } r && GamePaths.IsGameRoot(r) ? r : null;
        var coopState = CoopToggle.Detect(paths, payload);

        // The co-op scripts and socket files are compared with the payload when there is one (it is
        // also the repair source), else with the manifest; with neither, only presence is checked.
        List<(PayloadEntry Entry, string? Source)>? reference =
            payload is not null ? payload.Files.Select(e => (e, (string?)Path.Combine(payloadDir, e.Path.Replace('/', Path.DirectorySeparatorChar)))).ToList()
            : manifest?.Files.Where(e => e.Path != Platform.ReframeworkFileName).Select(e => (e, (string?)null)).ToList();
        var coopFiles = reference?.Where(f => !SocketFiles.Contains(f.Entry.Path)).ToList()
            ?? PayloadBuilder.TopLevelScripts.Select(name => (new PayloadEntry { Path = "reframework/autorun/" + name }, (string?)null)).ToList();
        var socketFiles = reference?.Where(f => SocketFiles.Contains(f.Entry.Path)).ToList()
            ?? SocketFiles.Select(rel => (new PayloadEntry { Path = rel }, (string?)null)).ToList();
        var reframework = manifest?.Files.FirstOrDefault(e => e.Path == Platform.ReframeworkFileName)
            ?? new PayloadEntry { Path = Platform.ReframeworkFileName };
        bool repairable = payload is not null && root is not null && !IsDevInstall(paths);
        string build = payload?.Version ?? manifest?.Version ?? "";

        var items = new List<IntegrityItem>
        {
            Item("reframework", "REFramework (" + Platform.ReframeworkFileName + ")", root, root,
                [(reframework, null)], false, (status, _) => status switch
                {
                    IntegrityStatus.Ok => "REFramework is installed." + Recommended(manifest),
                    IntegrityStatus.Missing => "REFramework is not in the game folder — install it." + Recommended(manifest)
                        + (Platform.IsLinux ? " On Linux set the Steam launch option " + Platform.ProtonLaunchOption + "." : ""),
                    _ => "This is not the recommended REFramework build." + Recommended(manifest)
                }),
            coopState == CoopModState.Disabled && root is not null
                ? new IntegrityItem
                {
                    Id = "coopmod", Label = "Co-op scripts", Status = IntegrityStatus.Disabled,
                    DeployedPath = Path.Combine(root, "reframework", "autorun", PayloadBuilder.ModFolder),
                    Detail = "Co-op is switched off; the installed co-op files are kept aside until it is switched on."
                }
                : Item("coopmod", "Co-op scripts", root,
                    root is null ? null : Path.Combine(root, "reframework", "autorun", PayloadBuilder.ModFolder),
                    coopFiles, repairable, (status, bad) => Summary(status, "co-op", build, bad)),
            Item("socket", "Socket library", root, root, socketFiles, repairable,
                (status, bad) => Summary(status, "socket", build, bad)),
        };

        return new IntegrityReport
        {
            Items = items, Payload = payload, Paths = paths,
            CoopState = coopState, Dd2RootFound = root is not null, ReframeworkVersion = manifest?.ReframeworkVersion
        };
    }

    // Compares each file at its place under the game root: Missing when absent, Different when the
    // hash differs from the reference, else Ok. The item is Different if any file differs, else
    // Missing if any is missing. It can be repaired only from the payload and only while not Ok.
    private static IntegrityItem Item(string id, string label, string? root, string? deployedPath,
        List<(PayloadEntry Entry, string? Source)> reference, bool repairable, Func<IntegrityStatus, List<string>, string> detail)
    {
        if (root is null)
            return new IntegrityItem { Id = id, Label = label, Status = IntegrityStatus.Unknown, Detail = "Game folder not found." };
        var files = new List<IntegrityFile>();
        foreach (var (entry, source) in reference)
        {
            string target = Path.Combine(root, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            var status = !File.Exists(target) ? IntegrityStatus.Missing
                : entry.Sha256.Length > 0 && !string.Equals(Sha256(target), entry.Sha256, StringComparison.OrdinalIgnoreCase)
                    ? IntegrityStatus.Different : IntegrityStatus.Ok;
            files.Add(new IntegrityFile(entry.Path, target, entry.Sha256, source, status));
        }
        var overall = files.Any(f => f.Status == IntegrityStatus.Different) ? IntegrityStatus.Different
            : files.Any(f => f.Status == IntegrityStatus.Missing) ? IntegrityStatus.Missing : IntegrityStatus.Ok;
        var bad = files.Where(f => f.Status != IntegrityStatus.Ok).Select(f => f.Path).ToList();
        return new IntegrityItem
        {
            Id = id, Label = label, DeployedPath = deployedPath, Status = overall, Files = files,
            CanRepair = repairable && overall != IntegrityStatus.Ok && files.All(f => f.Status == IntegrityStatus.Ok || f.Source is not null),
            Detail = detail(overall, bad)
        };
    }

    // The first five files that are not Ok are named.
    private static string Summary(IntegrityStatus status, string what, string build, List<string> bad) => status switch
    {
        IntegrityStatus.Ok => $"The {what} files match{(build == "" ? " what is expected" : " build " + build)}.",
        IntegrityStatus.Missing => $"Some {what} files are not in the game folder: ",
        _ => $"Some {what} files are missing or differ from{(build == "" ? " the recommended set" : " build " + build)}: "
    } + (bad.Count == 0 ? "" : string.Join(", ", bad.Take(5)) + (bad.Count > 5 ? $" and {bad.Count - 5} more." : "."));

    private static string Recommended(IntegrityManifest? manifest)
        => string.IsNullOrEmpty(manifest?.ReframeworkVersion) ? "" : " Recommended: " + manifest.ReframeworkVersion + ".";
}
