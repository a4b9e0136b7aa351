/*
 * Exercises the Files tab services on one game root: CoopToggle installs and switches the co-op
 * scripts, IntegrityChecker and IntegrityRepairer find and restore missing or changed files,
 * ModQuarantine parks other autorun scripts, and BugReport packs diagnostics. The constructor
 * writes a payload of five small Lua files under the launcher folder plus a manifest holding each
 * file's SHA-256 and size; installs and repairs copy from that payload and check it against the
 * manifest. Item runs a full check and picks one entry by id.
 */
using System.IO.Compression;
using System.Text.Json;
using DD2CoopLauncher;
using DD2CoopLauncher.App.Services;

namespace DD2CoopLauncher.Tests;

// The Files tab services as the main view model joins them, on a fake game root (DD2.exe,
// dinput8.dll, reframework/autorun) beside a launcher folder holding a payload.
public sealed class ServicesTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("services-").FullName;
    readonly string _root, _exe;

    public ServicesTests()
    {
        _root = Path.Combine(_dir, "Dragons Dogma 2");
        _exe = Path.Combine(_dir, "launcher");
        Directory.CreateDirectory(Path.Combine(_root, "reframework", "autorun"));
        File.WriteAllText(Path.Combine(_root, "DD2.exe"), "");
        File.WriteAllText(Path.Combine(_root, "dinput8.dll"), "");
        var manifest = new PayloadManifest { Version = "2025-06-01" };
        foreach (string rel in new[] { "reframework/autorun/coop_controller.lua", "reframework/autorun/coop_tick_toggles.lua",
            "reframework/autorun/coop_save_profile.lua", "reframework/autorun/coop/net.lua", "socket.lua" })
        {
            string file = Path.Combine(_exe, PayloadBuilder.DirName, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Each file's text includes its own path, so no two payload files share a hash.
            File.WriteAllText(file, "-- " + rel + "\nreturn 1\n");
            manifest.Files.Add(new PayloadEntry { Path = rel, Sha256 = IntegrityChecker.Sha256(file), Size = new FileInfo(file).Length });
        }
        File.WriteAllText(Path.Combine(_exe, PayloadBuilder.DirName, PayloadBuilder.ManifestName), JsonSerializer.Serialize(manifest));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    InstallPaths Paths => new(_root, _exe, null);
    PayloadManifest Payload => PayloadBuilder.Load(Path.Combine(_exe, PayloadBuilder.DirName))!;
    string Game(string rel) => Path.Combine(_root, rel);
    /// <summary>
    /// Runs a fresh check on every call, so statuses reflect the files as they are now.
    /// </summary>
    IntegrityItem Item(string id) => IntegrityChecker.Run(Paths, null).Items.Single(i => i.Id == id);

    [Fact]
    public void CoopSwitchInstallsThenParksAndBringsBackTheEntryScripts()
    {
        // Without a game root the state is Unknown; with a root but nothing copied yet it is
        // NotInstalled.
        Assert.Equal(CoopModState.Unknown, CoopToggle.Detect(new InstallPaths(null, _exe, null), Payload));
        Assert.Equal(CoopModState.NotInstalled, CoopToggle.Detect(Paths, Payload));
        Assert.True(CoopToggle.SetEnabled(Paths, true, Payload).Ok);
        Assert.Equal(CoopModState.Enabled, IntegrityChecker.Run(Paths, null).CoopState);

        Assert.True(CoopToggle.SetEnabled(Paths, false, Payload).Ok);
        Assert.Equal(CoopModState.Disabled, IntegrityChecker.Run(Paths, null).CoopState);
        // Disabling removes the entry script from autorun but keeps the coop/net.lua support file;
        // enabling again brings the entry script back.
        Assert.False(File.Exists(Game("reframework/autorun/coop_controller.lua")));
        Assert.True(File.Exists(Game("reframework/autorun/coop/net.lua")));

        Assert.True(CoopToggle.SetEnabled(Paths, true, Payload).Ok);
        Assert.Equal(CoopModState.Enabled, CoopToggle.Detect(Paths, Payload));
        Assert.Equal(IntegrityStatus.Ok, Item("coopmod").Status);
    }

    [Fact]
    public void FixOneAndFixAllBringAMissingAndAChangedFileBack()
    {
        CoopToggle.SetEnabled(Paths, true, Payload);
        // A missing support file and a changed entry script both show as a single Different
        // coopmod item, while the missing socket.lua is a separate item.
        File.Delete(Game("reframework/autorun/coop/net.lua"));
        File.WriteAllText(Game("reframework/autorun/coop_controller.lua"), "changed");
        File.Delete(Game("socket.lua"));

        var mod = Item("coopmod");
        Assert.Equal(IntegrityStatus.Different, mod.Status);
        Assert.True(IntegrityRepairer.Repair(mod).Ok);
        Assert.Equal(IntegrityStatus.Ok, Item("coopmod").Status);

        Assert.Equal(IntegrityStatus.Missing, Item("socket").Status);
        // Repairs every item marked repairable, after which the check must report no issues.
        foreach (var item in IntegrityChecker.Run(Paths, null).Items.Where(i => i.CanRepair))
            Assert.True(IntegrityRepairer.Repair(item).Ok);
        Assert.False(IntegrityChecker.Run(Paths, null).HasIssues);
    }

    [Fact]
    public void RepairRefusesADamagedPayloadFileAndLeavesTheGameFileAsItWas()
    {
        CoopToggle.SetEnabled(Paths, true, Payload);
        File.WriteAllText(Game("reframework/autorun/coop_controller.lua"), "changed");
        // The payload copy no longer matches its manifest hash, so the repair must refuse, keep
        // the game file as it was and leave no .tmp file behind.
        File.AppendAllText(Path.Combine(_exe, PayloadBuilder.DirName, "reframework/autorun/coop_controller.lua"), "damaged");

        var result = IntegrityRepairer.Repair(Item("coopmod"));
        Assert.False(result.Ok);
        Assert.Contains("hash mismatch", result.Message);
        Assert.Equal("changed", File.ReadAllText(Game("reframework/autorun/coop_controller.lua")));
        Assert.Empty(Directory.EnumerateFiles(Game("reframework/autorun"), "*.tmp"));
    }

    [Fact]
    public void OtherScriptModsAreFoundDisabledCountedAndRestored()
    {
        CoopToggle.SetEnabled(Paths, true, Payload);
        string other = Game("reframework/autorun/other_mod.lua");
        File.WriteAllText(other, "return 2");
        // Counts are compared relative to this one because QuarantinedCount takes no paths and may
        // include scripts parked elsewhere.
        int parkedBefore = ModQuarantine.QuarantinedCount();

        var foreign = ModQuarantine.ScanForeign(Paths, Payload);
        Assert.Equal([other], foreign);
        // Disable returns how many scripts it moved out of autorun.
        Assert.Equal(1, ModQuarantine.Disable(Paths, foreign));
        Assert.False(File.Exists(other));
        Assert.Empty(ModQuarantine.ScanForeign(Paths, Payload));
        Assert.Equal(parkedBefore + 1, ModQuarantine.QuarantinedCount());

        // Restore brings back every parked script, those counted before included, and puts this
        // one back with its contents.
        Assert.Equal(parkedBefore + 1, ModQuarantine.Restore());
        Assert.Equal("return 2", File.ReadAllText(other));
        // Nothing is parked any more: a second restore brings nothing back.
        Assert.Equal(0, ModQuarantine.Restore());
        Assert.Equal(0, ModQuarantine.QuarantinedCount());
    }

    [Fact]
    public void LaunchWithoutAGameFolderFails() => Assert.False(GameLauncher.Launch(null));

    [Fact]
    public void BugReportHoldsTheLogAndFileCheckButNoSaves()
    {
        CoopToggle.SetEnabled(Paths, true, Payload);
        string data = Game("reframework/data/dd2gether");
        // The data folder gets a status file and a profile save; the report must carry the status
        // JSON under game/ but no .bin save, and leave only the archive in the report folder.
        Directory.CreateDirectory(Path.Combine(data, "profiles", "p1"));
        File.WriteAllText(Path.Combine(data, "save_status.json"), "{\"schema\":1}");
        File.WriteAllText(Path.Combine(data, "profiles", "p1", "data000Slot.bin"), "save");
        string folder = Directory.CreateDirectory(Path.Combine(_dir, "reports")).FullName;

        var result = BugReport.Create(Paths, folder, new BugReportContext { SelfName = "Arisen", LauncherLogText = "[12:00:00] log marker" });
        Assert.True(result.Ok, result.Message);
        using var zip = ZipFile.OpenRead(result.BackupPath!);
        // Reads a named archive entry as text.
        string Read(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Contains("log marker", Read("launcher-log.txt"));
        Assert.Contains("coopmod: Ok", Read("file-check.txt"));
        Assert.NotNull(zip.GetEntry("game/save_status.json"));
        Assert.DoesNotContain(zip.Entries, e => e.Name.EndsWith(".bin"));
        Assert.Single(Directory.GetFiles(folder));
    }
}
