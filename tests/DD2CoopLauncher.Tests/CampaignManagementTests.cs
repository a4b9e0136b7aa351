/*
 * Exercises owned-campaign management through SaveProfiles on a temporary home whose game folder
 * holds only an empty DD2.exe. Import writes a new game into the account's save folder and imports
 * it as a character profile. Each test creates campaigns from that profile, then renames, deletes,
 * lists, recovers or restores them. Stores are often rebuilt with Store(), so results are read
 * back from disk by a new instance. Interrupted records a pending save recovery for a chosen
 * account, which later renames and recoveries must respect.
 */
using System.Text.Json;
using DD2;
using Rensania;

namespace DD2CoopLauncher.Tests;

// Campaign management jobs of the Campaigns sub-tab, through SaveProfiles as the view model calls it.
public sealed class CampaignManagementTests : IDisposable
{
    /// <summary>
    /// Accounts are Base plus an offset: 4242 matches the userdata folder used by Import, and Base
    /// + 777 serves as a second account.
    /// </summary>
    const ulong Base = 76561197960265728UL;
    readonly string _home = Directory.CreateTempSubdirectory("dd2-campaigns-").FullName;
    readonly string _gameRoot;
    string Owner => (Base + 4242).ToString();

    public CampaignManagementTests()
    {
        _gameRoot = Path.Combine(_home, "steamapps", "common", "Dragons Dogma 2");
        Directory.CreateDirectory(_gameRoot);
        // An empty DD2.exe is the only file the game folder gets.
        File.WriteAllText(Path.Combine(_gameRoot, "DD2.exe"), "");
    }

    public void Dispose() => Directory.Delete(_home, true);

    // A new game in the account's Steam save folder, imported as a Character Profile.
    SaveProfile Import(string? pawn = "Rook")
    {
        var save = Path.Combine(_home, "userdata", "4242", "2054970", "remote", "win64_save");
        SaveWriter.NewGame(save, Base + 4242, 1, new SaveCharacter("Arisen", pawn));
        // requireMainPawn is on only when a pawn was written, so a character without one still
        // imports for the pawn test.
        return Store().Import(save, "Arisen's journey", 1, Base + 4242, requireMainPawn: pawn is not null);
    }

    // Other tests' stand-in games may run meanwhile; this store's own game is closed.
    SaveProfiles Store() => new(_gameRoot, () => { });

    /// <summary>
    /// Reads a string property of a campaign record, which these calls return as JSON elements.
    /// </summary>
    static string Text(JsonElement record, string name) => record.GetProperty(name).GetString()!;

    [Fact]
    public void CreatedCampaignIsListedWithItsLastSavedTime()
    {
        var profile = Import();
        // The name is given with surrounding spaces and is listed trimmed.
        var created = Store().CreateOwnedCampaign(profile.Id, Owner, 4, "  Vernworth run ");

        var store = Store();
        var listed = Assert.Single(store.OwnedCampaigns(Owner));
        Assert.Equal((Text(created, "Id"), "Vernworth run"), (Text(listed, "Id"), Text(listed, "Name")));
        Assert.NotNull(store.CampaignLastSavedUtc(listed));
        // CatalogWarnings stays empty while every campaign record reads back.
        Assert.Empty(store.CatalogWarnings);
    }

    [Fact]
    public void CreationNeedsAMainPawn()
    {
        var profile = Import(pawn: null);
        // Creation fails with an InvalidDataException that mentions the pawn, and no campaign is
        // left behind.
        var error = Assert.Throws<InvalidDataException>(() => Store().CreateOwnedCampaign(profile.Id, Owner, 4, "No pawn"));
        Assert.Contains("pawn", error.Message);
        Assert.Empty(Store().OwnedCampaigns(Owner));
    }

    [Fact]
    public void RenameChangesOnlyTheNameAndRefusesEmptyOrLongNames()
    {
        var store = Store();
        var id = Text(store.CreateOwnedCampaign(Import().Id, Owner, 4, "Vernworth run"), "Id");

        store.RenameOwnedCampaign(id, Owner, " Bakbattahl ");
        Assert.Equal("Bakbattahl", Text(Assert.Single(Store().OwnedCampaigns(Owner)), "Name"));
        // Names are trimmed. A blank name or one over 64 characters throws ArgumentException,
        // while exactly 64 is accepted.
        Assert.Throws<ArgumentException>(() => store.RenameOwnedCampaign(id, Owner, "   "));
        Assert.Throws<ArgumentException>(() => store.RenameOwnedCampaign(id, Owner, new string('x', 65)));
        store.RenameOwnedCampaign(id, Owner, new string('x', 64));
        // No rename while an interrupted session's saves wait for recovery.
        Interrupted(store, Owner);
        Assert.Throws<InvalidOperationException>(() => store.RenameOwnedCampaign(id, Owner, "Later"));
    }

    [Fact]
    public void DeleteRemovesTheCampaignButNotAnotherAccounts()
    {
        var store = Store();
        var id = Text(store.CreateOwnedCampaign(Import().Id, Owner, 4, "Vernworth run"), "Id");

        // Deleting with another account's id throws, and the campaign stays listed.
        Assert.Throws<InvalidDataException>(() => store.DeleteOwnedCampaign(id, (Base + 777).ToString()));
        Assert.Single(store.OwnedCampaigns(Owner));
        store.DeleteOwnedCampaign(id, Owner);
        Assert.Empty(store.OwnedCampaigns(Owner));
    }

    [Fact]
    public void RefreshWithNothingPendingRecoversNothingAndListsTheAccountsCampaigns()
    {
        var store = Store();
        store.CreateOwnedCampaign(Import().Id, Owner, 4, "Vernworth run");

        // With nothing pending, recovery returns false. Another account sees no campaigns, and a
        // new campaign has no backups.
        Assert.False(store.RecoverCampaignSaves(Owner));
        Assert.Single(store.OwnedCampaigns(Owner));
        Assert.Empty(store.OwnedCampaigns((Base + 777).ToString()));
        Assert.Empty(store.GetCampaignBackups(Text(store.OwnedCampaigns(Owner)[0], "Id")));

        // An unreadable campaign is left out with a warning; the others stay listed.
        var broken = Text(store.CreateOwnedCampaign(store.List()[0].Id, Owner, 4, "Broken"), "Id");
        // A lone brace makes campaign.json invalid JSON.
        File.WriteAllText(Path.Combine(store.OwnedCampaignsDirectory, broken, "campaign.json"), "{");
        Assert.Equal("Vernworth run", Text(Assert.Single(store.OwnedCampaigns(Owner)), "Name"));
        Assert.Single(store.CatalogWarnings);
        // An interrupted session is recovered only by the account that played it.
        Interrupted(store, (Base + 777).ToString());
        // A recovery pending for account 777 makes recovery by Owner throw, with a message asking
        // to sign into that account.
        Assert.Contains("Sign into the account", Assert.Throws<InvalidOperationException>(() => store.RecoverCampaignSaves(Owner)).Message);
    }

    /// <summary>
    /// A recovery record with fresh ids, the given account and all other values empty.
    /// BeginCampaignSaveRecovery marks it pending, which blocks renames and recovery by other
    /// accounts.
    /// </summary>
    static void Interrupted(SaveProfiles store, string account) => store.BeginCampaignSaveRecovery(new CampaignSaveRecovery(
        Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), true, account, "1:1", "", "", "", [], []));

    [Fact]
    public void PreviousSaveIsListedAsABackupAndRestoresAsANewCampaignAndCharacter()
    {
        var store = Store();
        var character = Import();
        var campaign = Text(store.CreateOwnedCampaign(character.Id, Owner, 4, "Vernworth run"), "Id");
        // The backup step of an owned publication, with the publication plan's previous world
        // (the campaign record before the session) and no previous character checkpoint.
        var world = File.ReadAllBytes(Path.Combine(store.OwnedCampaignsDirectory, campaign, "campaign.json"));
        // The previous world is the raw campaign.json bytes in Base64. It is passed as a JSON
        // element serialized from an anonymous object whose property names the publication plan
        // reads.
        store.BackupOwnedCampaignBeforePublication(Guid.NewGuid().ToString("N"), JsonSerializer.SerializeToElement(new
        {
            CampaignId = campaign, CharacterId = character.Id, OwnerSteamId = Owner,
            PreviousWorld = Convert.ToBase64String(world), PreviousCharacter = (string?)null
        }));

        var backup = Assert.Single(Store().GetCampaignBackups(campaign));
        // Restoring creates a new campaign named with a (restored) suffix and a new character,
        // while the original character stays listed.
        var restored = store.RestoreCampaignBackup(campaign, backup.Id, Owner);
        store.Select(restored.Character.Id);

        Assert.Equal(restored.Character.Id, store.SelectedId());
        Assert.Equal(["Vernworth run", "Vernworth run (restored)"], store.OwnedCampaigns(Owner).Select(c => Text(c, "Name")));
        Assert.Contains(store.List(), p => p.Id == character.Id);
        Assert.NotNull(store.CampaignLastSavedUtc(restored.Campaign));
    }
}
