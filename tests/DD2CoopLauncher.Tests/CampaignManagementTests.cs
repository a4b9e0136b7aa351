using System.Text.Json;
using DD2;
using Rensania;

namespace DD2CoopLauncher.Tests;

// Campaign management jobs of the Campaigns sub-tab, through SaveProfiles as the view model calls it.
public sealed class CampaignManagementTests : IDisposable
{
    const ulong Base = 76561197960265728UL;
    readonly string _home = Directory.CreateTempSubdirectory("dd2-campaigns-").FullName;
    readonly string _gameRoot;
    string Owner => (Base + 4242).ToString();

    public CampaignManagementTests()
    {
        _gameRoot = Path.Combine(_home, "steamapps", "common", "Dragons Dogma 2");
        Directory.CreateDirectory(_gameRoot);
        File.WriteAllText(Path.Combine(_gameRoot, "DD2.exe"), "");
    }

    public void Dispose() => Directory.Delete(_home, true);

    // A new game in the account's Steam save folder, imported as a Character Profile.
    SaveProfile Import(uint account = 4242, string? pawn = "Rook")
    {
        var save = Path.Combine(_home, "userdata", account.ToString(), "2054970", "remote", "win64_save");
        SaveWriter.NewGame(save, Base + account, 1, new SaveCharacter("Arisen", pawn));
        return new SaveProfiles(_gameRoot).Import(save, "Arisen's journey", 1, Base + account, requireMainPawn: pawn is not null);
    }

    static string Text(JsonElement record, string name) => record.GetProperty(name).GetString()!;

    [Fact]
    public void CreatedCampaignIsListedWithItsLastSavedTime()
    {
        var profile = Import();
        var created = new SaveProfiles(_gameRoot).CreateOwnedCampaign(profile.Id, Owner, 4, "  Vernworth run ");

        var store = new SaveProfiles(_gameRoot);
        var listed = Assert.Single(store.OwnedCampaigns(Owner));
        Assert.Equal((Text(created, "Id"), "Vernworth run"), (Text(listed, "Id"), Text(listed, "Name")));
        Assert.NotNull(store.CampaignLastSavedUtc(listed));
        Assert.Empty(store.CatalogWarnings);
    }

    [Fact]
    public void CreationNeedsAMainPawn()
    {
        var profile = Import(pawn: null);
        var error = Assert.ThrowsAny<Exception>(() => new SaveProfiles(_gameRoot).CreateOwnedCampaign(profile.Id, Owner, 4, "No pawn"));
        Assert.Contains("pawn", error.Message);
        Assert.Empty(new SaveProfiles(_gameRoot).OwnedCampaigns(Owner));
    }

    [Fact]
    public void RenameChangesOnlyTheNameAndRefusesEmptyOrLongNames()
    {
        var store = new SaveProfiles(_gameRoot);
        var id = Text(store.CreateOwnedCampaign(Import().Id, Owner, 4, "Vernworth run"), "Id");

        store.RenameOwnedCampaign(id, Owner, " Bakbattahl ");
        Assert.Equal("Bakbattahl", Text(Assert.Single(new SaveProfiles(_gameRoot).OwnedCampaigns(Owner)), "Name"));
        Assert.Throws<ArgumentException>(() => store.RenameOwnedCampaign(id, Owner, "   "));
        Assert.Throws<ArgumentException>(() => store.RenameOwnedCampaign(id, Owner, new string('x', 65)));
        store.RenameOwnedCampaign(id, Owner, new string('x', 64));
    }

    [Fact]
    public void DeleteRemovesTheCampaignButNotAnotherAccounts()
    {
        var store = new SaveProfiles(_gameRoot);
        var id = Text(store.CreateOwnedCampaign(Import().Id, Owner, 4, "Vernworth run"), "Id");

        Assert.ThrowsAny<Exception>(() => store.DeleteOwnedCampaign(id, (Base + 777).ToString()));
        Assert.Single(store.OwnedCampaigns(Owner));
        store.DeleteOwnedCampaign(id, Owner);
        Assert.Empty(store.OwnedCampaigns(Owner));
    }

    [Fact]
    public void RefreshWithNothingPendingRecoversNothingAndListsTheAccountsCampaigns()
    {
        var store = new SaveProfiles(_gameRoot);
        store.CreateOwnedCampaign(Import().Id, Owner, 4, "Vernworth run");

        Assert.False(store.RecoverCampaignSaves(Owner));
        Assert.Single(store.OwnedCampaigns(Owner));
        Assert.Empty(store.OwnedCampaigns((Base + 777).ToString()));
        Assert.Empty(store.GetCampaignBackups(Text(store.OwnedCampaigns(Owner)[0], "Id")));
    }
}
