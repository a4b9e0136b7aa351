/*
 * Builds a bug-report zip for the player. Create writes each entry through Add (text) or AddFile
 * (a file on disk): a summary of the window's BugReportContext, the log text from the window, the
 * launcher's own log file, a fresh integrity check, the payload manifest and the game-side .json
 * status files. The zip is written under a .tmp name and renamed only when complete. Any exception
 * deletes the partial file and comes back as a failed OperationResult with the error message, so
 * callers read the outcome from the result rather than catching.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace DD2CoopLauncher.App.Services;

// What the window knows at the moment the player saves a bug report.
public sealed class BugReportContext
{
    public string? PayloadVersion { get; init; }
    public string SelfName { get; init; } = "";
    public int Slot { get; init; }
    public int LobbyMembers { get; init; }
    public bool ModConnected { get; init; }
    public string LauncherLogText { get; init; } = "";
    /// <summary>
    /// Both lists default to empty, so a context that leaves them unset prints no member or peer
    /// lines in the summary.
    /// </summary>
    public IReadOnlyList<PeerNetStats> NetPeers { get; init; } = new List<PeerNetStats>();
    public ulong SelfSteamId { get; init; }
    public ulong LobbyId { get; init; }
    public IReadOnlyList<LobbyMemberInfo> Members { get; init; } = new List<LobbyMemberInfo>();
}

// Saves one zip into the folder the player picked: the context, the launcher log, a fresh file
// check, the payload manifest and the game-side status files (the .json files of the launcher's
// data folder in the game). Saves are never included. Never throws; BackupPath is the report.
public static class BugReport
{
    public static OperationResult Create(InstallPaths paths, string folder, BugReportContext context)
    {
        // The name is local time to the second, so two reports saved in the same second get the
        // same name; the final File.Move then throws because the target exists, and that report
        // fails.
        string file = Path.Combine(folder, $"DD2gether-report-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        string temp = file + ".tmp";
        try
        {
            // The using block must end before the rename, because the archive is only complete and
            // released once it is disposed.
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                Add(zip, "summary.txt", Summary(paths, context));
                Add(zip, "launcher-log.txt", context.LauncherLogText);
                // With no user data folder the launcher's log file is left out, but the log text
                // taken from the window is still included.
                string? userDir = Platform.UserDir(Environment.SpecialFolder.LocalApplicationData, ".local", "share");
                if (userDir is not null) AddFile(zip, Log.FileName, Path.Combine(userDir, Log.FileName));
                Add(zip, "file-check.txt", FileCheck(paths));
                AddFile(zip, PayloadBuilder.ManifestName, Path.Combine(paths.ExeDir, PayloadBuilder.DirName, PayloadBuilder.ManifestName));
                // No REFramework folder, or no dd2gether data folder inside it, simply adds no
                // game/ entries; only .json files directly in that folder are taken, not
                // subfolders.
                string? data = paths.ReframeworkDir is null ? null : Path.Combine(paths.ReframeworkDir, "data", "dd2gether");
                if (data is not null && Directory.Exists(data))
                    foreach (string json in Directory.EnumerateFiles(data, "*.json"))
                        AddFile(zip, "game/" + Path.GetFileName(json), json);
            }
            File.Move(temp, file);
            Log.Write("[report] Bug report saved: " + file);
            return new OperationResult(true, "Bug report saved.", file);
        }
        catch (Exception ex)
        {
            // A failed delete is swallowed so that the message returned and logged is the original
            // error.
            try { File.Delete(temp); } catch { }
            Log.Write("[report] Bug report failed: " + ex.Message);
            return new OperationResult(false, "Could not save the bug report: " + ex.Message);
        }
    }

    private static string Summary(InstallPaths paths, BugReportContext c)
    {
        var text = new StringBuilder();
        text.AppendLine($"Saved: {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        text.AppendLine($"OS: {RuntimeInformation.OSDescription}");
        text.AppendLine($"Game folder: {paths.Dd2Root ?? "(not found)"}");
        text.AppendLine($"Launcher folder: {paths.ExeDir}");
        text.AppendLine($"Payload: {c.PayloadVersion ?? "(none)"}");
        text.AppendLine($"Player: {c.SelfName} ({c.SelfSteamId})");
        text.AppendLine($"Lobby: {c.LobbyId}, slot {c.Slot}, {c.LobbyMembers} member(s)");
        foreach (var m in c.Members)
            text.AppendLine($"  slot {m.Slot}: {m.Name} ({m.SteamId}){(m.IsHost ? " host" : "")}{(m.IsSelf ? " self" : "")}, build {m.Version ?? "?"}, in sync {m.InSync}");
        text.AppendLine($"Mod connected: {c.ModConnected}");
        foreach (var p in c.NetPeers)
            text.AppendLine($"  peer {p.Name} ({p.SteamId}): sent {p.SentPackets} packets / {p.SentBytes} B, received {p.RecvPackets} / {p.RecvBytes} B, rtt {(p.RttMs is { } rtt ? $"{rtt:0} ms" : "-")}{(p.LastError is null ? "" : ", last error: " + p.LastError)}");
        return text.ToString();
    }

    private static string FileCheck(InstallPaths paths)
    {
        var report = IntegrityChecker.Run(paths, IntegrityChecker.LoadManifest(paths.ManifestPath));
        var text = new StringBuilder();
        text.AppendLine($"Co-op: {report.CoopState}; game folder found: {report.Dd2RootFound}; issues: {report.IssueCount}");
        foreach (var item in report.Items)
        {
            text.AppendLine($"{item.Id}: {item.Status} — {item.Detail} ({item.DeployedPath ?? "no game folder"})");
            foreach (var f in item.Files) text.AppendLine($"  {f.Status} {f.Path} {f.Sha256}");
        }
        return text.ToString();
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        // UTF-8 without a byte order mark.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    // The log file is still being written to, so it is opened shared.
    private static void AddFile(ZipArchive zip, string name, string path)
    {
        // A missing file adds no entry instead of failing the whole report.
        if (!File.Exists(path)) return;
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var entry = zip.CreateEntry(name).Open();
        source.CopyTo(entry);
    }
}
