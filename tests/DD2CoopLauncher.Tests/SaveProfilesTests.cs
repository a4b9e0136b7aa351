/*
 * Checks SaveProfiles and SaveAccountCodec against saves that SaveWriter creates in a temporary
 * Steam library. SteamSaveFolder lays out the game folder and one account's save folder holding a
 * new game in slot 1; the tests then find it through SteamDiscovery and import it, or re-sign its
 * first data file for another account.
 */
using DD2;
using Rensania;

namespace DD2CoopLauncher.Tests;

public sealed class SaveProfilesTests : IDisposable
{
    /// <summary>
    /// Adding an account number gives the Steam ID the saves are written for, while the userdata
    /// folder is named by the account number alone.
    /// </summary>
    const ulong Base = 76561197960265728UL;
    readonly string _home = Directory.CreateTempSubdirectory("dd2-profiles-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    // A Steam library with the game and the account's save folder holding a new game.
    string SteamSaveFolder(uint account, out string gameRoot)
    {
        gameRoot = Path.Combine(_home, "steamapps", "common", "Dragons Dogma 2");
        Directory.CreateDirectory(gameRoot);
        File.WriteAllText(Path.Combine(gameRoot, "DD2.exe"), "");
        var save = Path.Combine(_home, "userdata", account.ToString(), "2054970", "remote", "win64_save");
        SaveWriter.NewGame(save, Base + account, 1, new SaveCharacter("Arisen", "Rook"));
        return save;
    }

    [Fact]
    public void ImportedSteamSaveIsListedWithItsName()
    {
        SteamSaveFolder(4242, out var gameRoot);
        var location = SteamDiscovery.FindSaveFolder(gameRoot, (Base + 4242).ToString())!;
        var slot = Assert.Single(location.Slots);
        Assert.Equal("Arisen · Level 1 · Pawn: Rook", slot.Name);

        var store = new SaveProfiles(gameRoot, () => { });
        var imported = store.Import(location.DirectoryPath, "Arisen's journey", slot.Number, Base + 4242);

        Assert.Null(imported.ImportWarning);
        var listed = Assert.Single(store.List());
        // The listed profile keeps the id, the chosen name and the Steam ID it was imported with.
        Assert.Equal((imported.Id, "Arisen's journey", Base + 4242), (listed.Id, listed.Name, listed.SteamId));
        Assert.Equal(slot.Name, listed.CharacterSummary);
    }

    [Fact]
    public void ResignMovesASaveToAnotherAccountAndRejectsACorruptedOne()
    {
        var save = File.ReadAllBytes(Path.Combine(SteamSaveFolder(4242, out _), "data000.bin"));
        var moved = SaveAccountCodec.Resign(save, Base + 4242, Base + 777);

        // Both copies decrypt to the same contents under their own accounts, while the moved copy
        // no longer opens under the old one.
        Assert.Equal(SaveAccountCodec.Decrypt(save, Base + 4242), SaveAccountCodec.Decrypt(moved, Base + 777));
        Assert.Throws<InvalidDataException>(() => SaveAccountCodec.Decrypt(moved, Base + 4242));
        // Flipping one bit corrupts the save, so Resign throws InvalidDataException instead of
        // producing a copy.
        save[40] ^= 1;
        Assert.Throws<InvalidDataException>(() => SaveAccountCodec.Resign(save, Base + 4242, Base + 777));
    }
}
