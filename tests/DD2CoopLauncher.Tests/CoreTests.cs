/*
 * Checks the file integrity report, payload and manifest generation, and the lobby version
 * verdict, using files under a per-test temporary directory. Put writes text as Latin-1, so each
 * character becomes one byte and hashes and the non-ASCII content of core.dll stay exact.
 * DevCheckout lays out a game folder with mod scripts and a separate socket source folder, which
 * PayloadBuilder.Build and ManifestGenerator.Generate read to write a payload or a manifest.
 * IntegrityChecker.Run compares a game folder with such a manifest. Lobby builds snapshots whose
 * member builds and sync flags drive VersionCheck.Evaluate.
 */
using System.Text;
using DD2CoopLauncher;
using Rensania;

namespace DD2CoopLauncher.Tests;

// The core jobs: the file check, --gen-payload, --gen-manifest and the lobby version check.
public sealed class CoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("core-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Put(string rel, string text)
    {
        string path = Path.Combine(_dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Latin-1 writes every character below 256 as a single byte, so a file's text round-trips
        // byte for byte.
        File.WriteAllText(path, text, Encoding.Latin1);
        return path;
    }

    [Fact]
    public void FileCheckComparesGameFolderWithPayload()
    {
        Put("game/DD2.exe", "exe");
        Put("game/dinput8.dll", "refw");
        // Each payload file's hash comes from its copy under exe/payload, and every content is one
        // character, so Size 1 matches.
        var payload = new PayloadManifest { Version = "2025-01-02" };
        foreach (var (rel, text) in new[] { ("reframework/autorun/coop_controller.lua", "a"),
                     ("reframework/autorun/coop_tick_toggles.lua", "b"), ("reframework/autorun/coop_save_profile.lua", "c"),
                     ("socket.lua", "s"), ("socket/core.dll", "d") })
        {
            string file = Put("exe/payload/" + rel, text);
            payload.Files.Add(new PayloadEntry { Path = rel, Sha256 = IntegrityChecker.Sha256(file), Size = 1 });
        }
        // The manifest sits beside the payload files under ManifestName, where Run finds it when
        // no manifest is passed.
        File.WriteAllText(Path.Combine(_dir, "exe/payload", PayloadBuilder.ManifestName), System.Text.Json.JsonSerializer.Serialize(payload));
        // The game gets one matching script, one changed script and no coop_save_profile.lua,
        // while the socket files match.
        Put("game/reframework/autorun/coop_controller.lua", "a");
        Put("game/reframework/autorun/coop_tick_toggles.lua", "changed");
        Put("game/socket.lua", "s");
        Put("game/socket/core.dll", "d");

        var report = IntegrityChecker.Run(new InstallPaths(Path.Combine(_dir, "game"), Path.Combine(_dir, "exe"), null), null);

        Assert.True(report.Dd2RootFound);
        Assert.Equal("2025-01-02", report.PayloadVersion);
        var items = report.Items.ToDictionary(i => i.Id);
        Assert.Equal(IntegrityStatus.Ok, items["reframework"].Status);
        Assert.Equal(IntegrityStatus.Ok, items["socket"].Status);
        var coop = items["coopmod"];
        // coopmod is Different because one file differs and one is missing, and it can be repaired
        // from the payload. The count of 2 matches those two scripts.
        Assert.Equal(IntegrityStatus.Different, coop.Status);
        Assert.True(coop.CanRepair);
        Assert.Equal([IntegrityStatus.Ok, IntegrityStatus.Different, IntegrityStatus.Missing], coop.Files.Select(f => f.Status));
        Assert.True(report.HasIssues);
        Assert.Equal(2, report.IssueCount);

        // A game root that does not exist reports no issues and no deployed paths, rather than
        // everything missing.
        var lost = IntegrityChecker.Run(new InstallPaths(Path.Combine(_dir, "nowhere"), Path.Combine(_dir, "exe"), null), null);
        Assert.False(lost.Dd2RootFound);
        Assert.False(lost.HasIssues);
        Assert.All(lost.Items, i => Assert.Null(i.DeployedPath));
    }

    private InstallPaths DevCheckout()
    {
        Put("game/DD2.exe", "exe");
        Put("game/reframework/autorun/coop_controller.lua", "-- entry\nlocal s = \"--kept\"  -- note\n\n    return [[ a  -- b ]]\n");
        Put("game/reframework/autorun/coop_tick_toggles.lua", "local t = 1\n");
        Put("game/reframework/autorun/coop_save_profile.lua", "--[==[ block ]==] local p = 'x'\n");
        Put("game/reframework/autorun/coop/net.lua", "local n = {}  --[[ inline ]]  return n\n");
        // The old version string here is replaced by the build stamp in the payload.
        Put("game/reframework/autorun/coop/version.lua", "return { version = \"old\" }\n");
        // A file inside a .git folder, which must stay out of the payload.
        Put("game/reframework/autorun/coop/.git/hook.lua", "x");
        Put("socket_files/socket.lua", "-- socket\nreturn require('socket.core')\n");
        // socket_files is the InstallPaths socket source, so the socket files come from there and
        // not from the game folder.
        Put("socket_files/socket/core.dll", "\u00e9bin");
        return new InstallPaths(Path.Combine(_dir, "game"), Path.Combine(_dir, "exe"), Path.Combine(_dir, "socket_files"));
    }

    [Fact]
    public void GenPayloadWritesStrippedFilesStampAndMatchingManifest()
    {
        var paths = DevCheckout();

        string outDir = PayloadBuilder.Build(paths, "2025-03-04");

        string Read(string rel) => File.ReadAllText(Path.Combine(outDir, rel), Encoding.Latin1);
        // Stripping traced on these inputs: whole-line comments, trailing comments, blank lines
        // and indentation go, while -- inside a string or long bracket stays. An inline block
        // comment is removed and the whitespace around it collapses to one space.
        Assert.Equal("local s = \"--kept\"\nreturn [[ a  -- b ]]\n", Read("reframework/autorun/coop_controller.lua"));
        Assert.Equal("local n = {} return n\n", Read("reframework/autorun/coop/net.lua"));
        // The version table is rewritten to the build stamp.
        Assert.Equal("return { version = \"2025-03-04\" }\n", Read("reframework/autorun/coop/version.lua"));
        // Non-Lua files such as core.dll are copied byte for byte.
        Assert.Equal("\u00e9bin", Read("socket/core.dll"));
        var manifest = PayloadBuilder.Load(outDir)!;
        Assert.Equal("2025-03-04", manifest.Version);
        Assert.DoesNotContain(manifest.Files, f => f.Path.Contains(".git"));
        // Every runtime file ProfileLauncher reads must ship in the payload under
        // reframework/autorun.
        foreach (var (name, _) in ProfileLauncher.ReadRuntimeFiles())
            Assert.Contains(manifest.Files, f => f.Path == "reframework/autorun/" + name);
        // Manifest hashes are of the written, stripped files, not of the sources.
        Assert.All(manifest.Files, f => Assert.Equal(IntegrityChecker.Sha256(Path.Combine(outDir, f.Path)), f.Sha256));

        // Without an expected entry script, Build throws FileNotFoundException with the message
        // expected entry script missing.
        File.Delete(Path.Combine(_dir, "game/reframework/autorun/coop_tick_toggles.lua"));
        var ex = Assert.Throws<FileNotFoundException>(() => PayloadBuilder.Build(paths, "2025-03-04"));
        Assert.Equal("expected entry script missing", ex.Message);
    }

    [Fact]
    public void GenManifestIsReadBackAndUsedByTheFileCheck()
    {
        var paths = DevCheckout();
        Put("game/dinput8.dll", "refw");
        // Generate runs with no socket source folder and writes the manifest to
        // paths.ManifestPath.
        paths = new InstallPaths(paths.Dd2Root, paths.ExeDir, null);

        string path = ManifestGenerator.Generate(paths, "v7");

        Assert.Equal(paths.ManifestPath, path);
        var manifest = IntegrityChecker.LoadManifest(path)!;
        Assert.Equal("v7", manifest.Version);
        Assert.Contains(manifest.Files, f => f.Path == "reframework/autorun/coop/net.lua");
        // After generation, dinput8.dll is changed and net.lua deleted. That makes reframework
        // Different and coopmod Missing, and here the Missing coopmod cannot be repaired.
        Put("game/dinput8.dll", "other build");
        File.Delete(Path.Combine(_dir, "game/reframework/autorun/coop/net.lua"));
        var report = IntegrityChecker.Run(paths, manifest);
        var items = report.Items.ToDictionary(i => i.Id);
        Assert.Equal(IntegrityStatus.Different, items["reframework"].Status);
        Assert.Equal(IntegrityStatus.Missing, items["coopmod"].Status);
        Assert.False(items["coopmod"].CanRepair);
        // The REFramework version in the report is taken from the manifest and is not empty.
        Assert.Equal(manifest.ReframeworkVersion, report.ReframeworkVersion);
        Assert.False(string.IsNullOrEmpty(report.ReframeworkVersion));
    }

    /// <summary>
    /// Member i gets id i+1, name P followed by i and slot i; member 0 has both flags set, and the
    /// verdict text calls it you.
    /// </summary>
    private static LobbySnapshot Lobby(params (string? Version, bool InSync)[] members)
        => new(true, 9, 0, members.Select((m, i) => new LobbyMemberInfo((ulong)i + 1, "P" + i, i, i == 0, i == 0, m.Version, m.InSync)).ToList(),
            new HostCampaignStatus("unknown", ""));

    [Fact]
    public void VersionCheckComparesLobbyBuilds()
    {
        var same = VersionCheck.Evaluate(Lobby(("2025-01-02", true), ("2025-01-02", true)));
        Assert.Equal(VersionVerdict.Match, same.Verdict);
        Assert.False(same.IsProblem);

        // A differing build gives Mismatch and reports the newest build; here P0, the local
        // player, holds the older one and is told to update.
        var two = VersionCheck.Evaluate(Lobby(("2025-01-02", true), ("2025-02-01", true)));
        Assert.Equal(VersionVerdict.Mismatch, two.Verdict);
        Assert.Equal("2025-02-01", two.NewestVersion);
        Assert.Contains("P0 (you) needs to update", two.Detail);

        // A member with no known build makes the verdict Unverified rather than Mismatch.
        var unknown = VersionCheck.Evaluate(Lobby(("2025-01-02", true), (null, true)));
        Assert.Equal(VersionVerdict.Unverified, unknown.Verdict);
        Assert.Contains("P1 — unknown build", unknown.Lines);

        // Equal builds with InSync false still count as a problem, and the headline names the
        // member.
        var stale = VersionCheck.Evaluate(Lobby(("2025-01-02", true), ("2025-01-02", false)));
        Assert.Equal(VersionVerdict.OutOfSync, stale.Verdict);
        Assert.Equal("Game files not updated yet: P1.", stale.Headline);
        Assert.True(stale.IsProblem);
    }
}
