/*
 * Drives SaveManagerViewModel end to end against a real SaveProfiles store in a temporary Steam
 * library, with GameStandIn installed as DD2.exe. The constructor builds the library and one
 * account's save folder, points STEAM_STUB_ID at that account, and backdates the save files so a
 * save made during a test lands at a clearly later time. Commands run asynchronously and end with
 * a reload, so tests wait with Done or Refreshed rather than reading the panel straight away.
 * Until polls every 20 ms and fails the test after 30 seconds. Dispose quits any running game
 * through the control file before deleting the folder.
 */
using System.Diagnostics;
using DD2;
using Rensania;
using Rensania.UI;

namespace DD2CoopLauncher.Tests;

// Tests that start the game stand-in run alone: the game check sees every DD2 process on the machine.
[CollectionDefinition("Game process", DisableParallelization = true)]
public sealed class GameProcessCollection;

// The Character Profiles panel through SaveManagerViewModel over a real SaveProfiles store: a Steam
// library holding the game stand-in (stubs/DD2) as DD2.exe and the account's own saves.
[Collection("Game process")]
public sealed class SaveManagerTests : IDisposable
{
    /// <summary>
    /// The base value plus 4343, the same number that names the userdata folder in the constructor,
    /// so the Steam ID and the save folder belong to one account.
    /// </summary>
    const ulong Account = 76561197960265728UL + 4343;
    readonly string _home = Directory.CreateTempSubdirectory("dd2-savemanager-").FullName;
    readonly string _root, _saves;
    /// <summary>
    /// The value from before the test, which Dispose puts back; if it was null, setting null
    /// removes the variable again.
    /// </summary>
    readonly string? _steamId = Environment.GetEnvironmentVariable("STEAM_STUB_ID");

    public SaveManagerTests()
    {
        _root = Path.Combine(_home, "steamapps", "common", "Dragons Dogma 2");
        _saves = Path.Combine(_home, "userdata", "4343", "2054970", "remote", "win64_save");
        GameStandIn.Install(_root, false);
        Environment.SetEnvironmentVariable("STEAM_STUB_ID", Account.ToString());
        // Slot 1 gets a character with a main pawn, which the import tests depend on.
        SaveWriter.NewGame(_saves, Account, 1, new SaveCharacter("Arisen", "Rook"));
        foreach (var file in Directory.GetFiles(_saves)) File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
    }

    public void Dispose()
    {
        // The game check sees the whole machine, so a game left running by a failed test is told
        // to quit and awaited before its folder is deleted; Wait blocks because Dispose is
        // synchronous.
        if (SaveProfiles.GameRunning()) { Control("quit"); Until(() => !SaveProfiles.GameRunning()).Wait(); }
        Environment.SetEnvironmentVariable("STEAM_STUB_ID", _steamId);
        Directory.Delete(_home, true);
    }

    /// <summary>
    /// Each call gives a fresh view model on the same game root, with its Steam lookups fixed to
    /// the test account and launches sent to singleplayer with an empty callback; a test that
    /// counts callbacks replaces LaunchProfileAsync.
    /// </summary>
    SaveManagerViewModel Panel() => new(() => _root)
    {
        UsedForCoop = true,
        ImportSteamId = () => Account,
        RecoveryAccount = () => Account,
        FindOriginalSaves = () => SteamDiscovery.FindSaveFolder(_root, Account.ToString()),
        LaunchProfileAsync = id => ProfileLauncher.LaunchSingleplayer(_root, id, () => { })
    };

    /// <summary>
    /// Imports through a separate store instance, so the panel sees the profile only after its next
    /// refresh.
    /// </summary>
    SaveProfile Imported(string name, int slot = 1) => new SaveProfiles(_root).Import(_saves, name, slot, Account);

    void Control(string lines)
    {
        // The text is written under a temporary name and then moved over control.txt, so the file
        // appears with its full contents in one step.
        File.WriteAllText(Path.Combine(_root, "control.tmp"), lines);
        File.Move(Path.Combine(_root, "control.tmp"), Path.Combine(_root, "control.txt"), true);
    }

    static async Task Until(Func<bool> done)
    {
        for (var watch = Stopwatch.StartNew(); !done(); await Task.Delay(20))
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
    }

    // A command's work, and the reload it ends with, have finished.
    static async Task Done(SaveManagerViewModel panel)
    {
        // Busy going false is not enough on its own: the reload that ends the command may still be
        // running, so RefreshTask is awaited after it.
        await Until(() => !panel.Busy);
        await panel.RefreshTask;
    }

    /// <summary>
    /// Starts a reload and hands the panel back once it has finished, so it can wrap Panel()
    /// directly.
    /// </summary>
    static async Task<SaveManagerViewModel> Refreshed(SaveManagerViewModel panel)
    {
        panel.Refresh(true);
        await panel.RefreshTask;
        return panel;
    }

    [Fact]
    public async Task ListsProfilesAndKeepsTheChosenOne()
    {
        // A second slot lets two profiles be imported and checked in order.
        SaveWriter.NewGame(_saves, Account, 2, new SaveCharacter("Brant", "Glyndwr"));
        Imported("Arisen");
        var second = Imported("Brant", 2);
        var panel = await Refreshed(Panel());
        Assert.Equal(["Arisen", "Brant"], panel.Profiles.Select(p => p.Name));
        Assert.Equal("Brant · Level 1 · Pawn: Glyndwr", panel.Profiles[1].CharacterSummary);
        Assert.NotNull(panel.Profiles[1].LastSavedUtc);
        Assert.Equal("2 Character Profile(s).", panel.Status);

        panel.SelectedProfile = panel.Profiles[1];
        // The choice is stored asynchronously, so a fresh store is polled until it reports the new
        // id, and then a brand-new panel must pick the same profile.
        await Until(() => new SaveProfiles(_root).SelectedId() == second.Id);
        Assert.Equal(second.Id, (await Refreshed(Panel())).SelectedProfile?.Id);
    }

    [Fact]
    public async Task ImportsFromOwnSavesAndRefusesACharacterWithoutMainPawn()
    {
        var panel = Panel();
        // Only slot 1 exists at this point, so finding saves yields one slot and its character
        // name fills ImportName.
        panel.FindSavesCommand.Execute(null);
        await Done(panel);
        Assert.Single(panel.ImportSlots);
        Assert.Equal("Arisen", panel.ImportName);
        panel.ImportCommand.Execute(null);
        await Done(panel);
        Assert.Equal("Imported Arisen.", panel.Status);
        Assert.Equal("Arisen · Level 1 · Pawn: Rook", Assert.Single(panel.Profiles).CharacterSummary);
        Assert.Same(panel.Profiles[0], panel.SelectedProfile);

        // Slot 2 holds a character with no main pawn; importing it must be refused with
        // MainPawnRequiredMessage and add no profile.
        SaveWriter.NewGame(_saves, Account, 2, new SaveCharacter("Loner", null));
        panel.FindSavesCommand.Execute(null);
        await Done(panel);
        panel.SelectedImportSlot = panel.ImportSlots.Single(slot => slot.Number == 2);
        panel.ImportCommand.Execute(null);
        await Done(panel);
        Assert.Equal(SaveProfiles.MainPawnRequiredMessage, panel.Status);
        Assert.Single(panel.Profiles);
    }

    [Fact]
    public async Task RenamesWithinTheNameRulesAndDeletesOnlyAfterConfirmation()
    {
        Imported("Arisen");
        var panel = await Refreshed(Panel());
        // A blank name and a 65-character name both fall outside 1 to 64 and get the same refusal.
        foreach (var name in new[] { " ", new string('x', 65) })
        {
            panel.RenameText = name;
            panel.RenameCommand.Execute(null);
            await Done(panel);
            Assert.Equal("Enter a name between 1 and 64 characters.", panel.Status);
        }
        // The surrounding spaces are trimmed, so the profile is saved as Hero.
        panel.RenameText = " Hero ";
        panel.RenameCommand.Execute(null);
        await Done(panel);
        Assert.Equal("Hero", Assert.Single(panel.Profiles).Name);

        bool answer = false;
        // The callback reads answer on every call, so the first delete is declined and keeps the
        // profile, and the second, after answer turns true, removes it.
        panel.ConfirmDeleteAsync = (_, _) => Task.FromResult(answer);
        panel.DeleteCommand.Execute(null);
        await Done(panel);
        Assert.Single(panel.Profiles);
        answer = true;
        panel.DeleteCommand.Execute(null);
        await Done(panel);
        Assert.False(panel.HasProfiles);
        Assert.Equal("Deleted Hero.", panel.Status);
    }

    [Fact]
    public async Task BacksUpAndRestoresTheBackupAsANewProfile()
    {
        Imported("Arisen");
        var panel = await Refreshed(Panel());
        panel.BackupCommand.Execute(null);
        await Done(panel);
        Assert.StartsWith("Backup saved: Arisen — ", panel.Status);
        Assert.Single(panel.Backups);

        // Restoring the single backup adds a new profile with a (restored) suffix and selects it,
        // while the original stays.
        panel.RestoreBackupCommand.Execute(null);
        await Done(panel);
        Assert.Equal(["Arisen", "Arisen (restored)"], panel.Profiles.Select(p => p.Name));
        Assert.Equal("Arisen (restored)", panel.SelectedProfile?.Name);
    }

    [Fact]
    public async Task StorageUpdateWaitsForTheGameToCloseAndCatalogWarningsShow()
    {
        Imported("Arisen");
        var store = new SaveProfiles(_root);
        // Together these folders make the store need its storage update and give the catalog a
        // folder it reports it could not read.
        Directory.CreateDirectory(Path.Combine(store.Root, "character_checkpoints"));
        Directory.CreateDirectory(Path.Combine(store.ProfilesDirectory, "0123456789abcdef0123456789abcdef"));
        var panel = Panel();
        int completed = 0;
        panel.StorageMigrationCompleted += () => completed++;
        // Set before the refresh, so the update is held back, management is disabled and the
        // status asks for the game to be closed.
        panel.GameRunning = true;
        await Refreshed(panel);
        Assert.True(panel.MigrationRequired);
        Assert.False(panel.CanManage);
        Assert.Contains("Close Dragon's Dogma 2 to finish updating", panel.Status);

        // Closing the game runs the update.
        panel.GameRunning = false;
        // Setting GameRunning to false starts the reload that runs the update;
        // StorageMigrationCompleted must fire exactly once.
        await panel.RefreshTask;
        Assert.False(panel.MigrationRequired);
        Assert.True(panel.CanManage);
        Assert.Equal(1, completed);
        Assert.False(store.NeedsInternalStorageMigration());
        Assert.Contains("Updated launcher storage", panel.Status);
        Assert.Contains("Could not read", panel.Status);
    }

    [Fact]
    public async Task RefreshLeavesABusyFlagItDidNotSet()
    {
        var panel = Panel();
        // Busy is set by hand, so a Refresh(false) that did not set it must leave it set.
        panel.Busy = true;
        panel.Refresh(false);
        await panel.RefreshTask;
        Assert.True(panel.Busy);
    }

    [Fact]
    public async Task PlaysAProfileInSingleplayerAndKeepsItsSaves()
    {
        var profile = Imported("Arisen");
        // Byte copies of every file in the account's own save folder, compared at the end to show
        // singleplayer play left them as they were.
        var ownSaves = Directory.GetFiles(_saves).ToDictionary(file => file, File.ReadAllBytes);
        int coopFilesChanged = 0;
        var panel = await Refreshed(Panel());
        panel.LaunchProfileAsync = id => ProfileLauncher.LaunchSingleplayer(_root, id, () => coopFilesChanged++);
        var saved = panel.SelectedProfile!.LastSavedUtc;

        panel.LaunchCommand.Execute(null);
        var status = new SaveProfiles(_root).StatusFile;
        // Commands are held back until the status file names the profile, so they reach a game
        // that has picked it up.
        await Until(() => File.Exists(status) && File.ReadAllText(status).Contains(profile.Id!));
        // Save should move LastSavedUtc forward, and quit ends the launch so Done can return.
        Control("continue\nsave\nquit\n");
        await Done(panel);

        Assert.StartsWith("Game closed.", panel.Status);
        Assert.True(panel.SelectedProfile!.LastSavedUtc > saved);
        // The callback passed to LaunchSingleplayer must have run exactly once.
        Assert.Equal(1, coopFilesChanged);
        Assert.All(ownSaves, pair => Assert.Equal(pair.Value, File.ReadAllBytes(pair.Key)));
        Assert.Contains("\"solo\"", File.ReadAllText(new SaveProfiles(_root).SessionFile));
    }

    [Fact]
    public async Task PlayingWhileTheGameRunsIsRefused()
    {
        Imported("Arisen");
        // The game is started directly rather than through the panel; the class's Dispose later
        // quits it through the control file.
        using var game = Process.Start(new ProcessStartInfo(Path.Combine(_root, "DD2.exe")) { WorkingDirectory = _root })!;
        await Until(SaveProfiles.GameRunning);
        var panel = await Refreshed(Panel());
        panel.LaunchCommand.Execute(null);
        await Done(panel);
        Assert.Equal("Close Dragon's Dogma 2 before changing Character Profiles or launch mode.", panel.Status);
        // The refusal comes before any session file is written.
        Assert.False(File.Exists(new SaveProfiles(_root).SessionFile));
    }
}
