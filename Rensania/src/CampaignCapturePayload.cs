/*
 * Checks captured save exports against fixed expectations, throwing InvalidDataException on the
 * first mismatch. Validate, ValidateArrival and ValidateColdGame each choose which top-level
 * domains must appear and run the shared private checks on them. They then compare the top-level
 * member count, so an extra domain is rejected. ValidateProviders checks the embedded provider
 * strings against GameProviders or SystemProviders and returns the providers object. The network
 * and system checks reuse that object to confirm their copies match it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Rensania;

internal static class CampaignCapturePayload
{
    /// <summary>
    /// Each entry gives a provider member expected under payload.providers and the HashValue and
    /// VersionValue its embedded JSON must carry. The 25 entries also set the provider count a
    /// gameplay capture must have.
    /// </summary>
    internal static readonly (string Name, uint Hash, int Version)[] GameProviders =
    {
        ("app.BackStageManager.GameSaveData", 3365597814u, 0), ("app.BrothelSaveData", 3980451375u, 2),
        ("app.CameraManager.GameSaveData", 2320685636u, 0), ("app.CampSaveData", 4093272832u, 6),
        ("app.CharacterManager.GameSaveData", 1329230962u, 0), ("app.ContextDBMSSaveData", 3597768000u, 1),
        ("app.DemoMediator.GameSaveData", 2077805266u, 0), ("app.EnemyManager.GameSaveData", 1201561610u, 0),
        ("app.FacilityManager.GameSaveData", 3212073718u, 0), ("app.GameSystem.GameSaveData", 241078864u, 2),
        ("app.GenerateManager.GenerateSaveData2", 3977665848u, 2), ("app.GimmickManager.GameSaveData", 3276703167u, 1),
        ("app.GlobalUserDataManager.SaveData", 1715070850u, 1), ("app.GuiManager.GameSaveData", 3206131423u, 2),
        ("app.ItemManager.GameSaveData", 3930508518u, 3), ("app.NPCManager.GameSaveData_17", 2451043421u, 23),
        ("app.NetworkManager.GameSaveData_04", 2434430134u, 4), ("app.PawnManager.GameSaveData", 280080750u, 0),
        ("app.QuestDeliverManager.GameSaveData", 885923293u, 0), ("app.QuestLogManager.SaveData_0x04", 104017u, 4),
        ("app.QuestManager.GameSaveData_0x03", 1777420983u, 3), ("app.SuddenQuestManager.GameSaveData", 2767333896u, 0),
        ("app.TalkEventManager.GameSaveData", 2347818620u, 0), ("app.TimeManager.TimeSaveData", 3396921703u, 1),
        ("app.WeatherManager.WeatherSaveData", 603614613u, 0)
    };

    /// <summary>
    /// ValidateSystem pairs these six entries by index with its short capsule names, so their order
    /// matters.
    /// </summary>
    internal static readonly (string Name, uint Hash, int Version)[] SystemProviders =
    {
        ("app.BackStageManager.SystemSaveData_01", 3365597814u, 1), ("app.GameSystem.SaveData_02", 241078864u, 3),
        ("app.GlobalUserDataManager.SaveData", 1715070850u, 1), ("app.GuiManager.SystemSaveData", 3206131423u, 1),
        ("app.OptionManager.SystemSaveObject", 102391808u, 2), ("app.UserInputManager.SystemSaveObject", 2335950059u, 2)
    };

    /// <summary>
    /// kind "game" needs providers, character, network and catalog, four members in all. kind
    /// "system" needs providers and system, two members. Any other kind is rejected before the
    /// payload is read.
    /// </summary>
    internal static void Validate(JsonElement payload, string kind, string sourceId)
    {
        var game = kind == "game";
        if (!game && kind != "system") throw new InvalidDataException("Unsupported captured source kind.");
        var providers = ValidateProviders(payload, game);
        if (game)
        {
            ValidateCharacter(CaptureJson.Member(payload, "character", JsonValueKind.Object), sourceId, "load");
            ValidateNetwork(CaptureJson.Member(payload, "network", JsonValueKind.Object), providers);
            // ValidateCharacter has already required character.inventory to be an object, so these
            // GetProperty calls find their members.
            CampaignItemCatalog.Validate(CaptureJson.Member(payload, "catalog", JsonValueKind.Object),
                payload.GetProperty("character").GetProperty("inventory"));
            if (payload.EnumerateObject().Count() != 4) throw new InvalidDataException("Gameplay export contains unexpected domains.");
            return;
        }

        ValidateSystem(CaptureJson.Member(payload, "system", JsonValueKind.Object), providers);
        if (payload.EnumerateObject().Count() != 2) throw new InvalidDataException("System export contains unexpected domains.");
    }

    /// <summary>
    /// slot -1 marks a system arrival and any other slot a gameplay one. The six header members are
    /// checked in both forms, with schema 1 for the full form and 2 for the compact one.
    /// </summary>
    internal static void ValidateArrival(
        JsonElement payload,
        string profileId,
        string nonce,
        string arrivalId,
        int slot,
        bool fullDiagnostics = true)
    {
        CaptureJson.Number(payload, "schema", fullDiagnostics ? 1 : 2);
        CaptureJson.Text(payload, "kind", "rensania.arrival-save");
        CaptureJson.Text(payload, "profile_id", profileId);
        CaptureJson.Text(payload, "nonce", nonce);
        CaptureJson.Text(payload, "arrival_id", arrivalId);
        CaptureJson.Number(payload, "slot", slot);
        var game = slot != -1;
        if (!fullDiagnostics)
        {
            // A compact gameplay receipt has the 6 header members plus network, which gives 7, and
            // only network.identity is required inside it. A compact system receipt has just the
            // 6.
            if (game) _ = CaptureJson.Member(CaptureJson.Member(payload, "network", JsonValueKind.Object), "identity", JsonValueKind.Object);
            var compactCount = game ? 7 : 6;
            if (payload.EnumerateObject().Count() != compactCount)
                throw new InvalidDataException("Compact arrival receipt contains unexpected domains.");
            return;
        }
        var providers = ValidateProviders(payload, game);
        if (game)
        {
            // Here the character is checked in the save phase against profileId, while Validate
            // checks the load phase against sourceId.
            ValidateCharacter(CaptureJson.Member(payload, "character", JsonValueKind.Object), profileId, "save");
            ValidateNetwork(CaptureJson.Member(payload, "network", JsonValueKind.Object), providers);
        }
        else ValidateSystem(CaptureJson.Member(payload, "system", JsonValueKind.Object), providers);
        // A full receipt has 6 header members plus providers, character and network, which gives 9
        // for gameplay, or plus providers and system, which gives 8.
        if (payload.EnumerateObject().Count() != (game ? 9 : 8))
            throw new InvalidDataException("Arrival export contains unexpected domains.");
    }

    internal static void ValidateColdGame(JsonElement payload, string profileId)
    {
        var providers = ValidateProviders(payload, true);
        ValidateCharacter(CaptureJson.Member(payload, "character", JsonValueKind.Object), profileId, "load");
        ValidateNetwork(CaptureJson.Member(payload, "network", JsonValueKind.Object), providers);
        if (payload.EnumerateObject().Count() != 3)
            throw new InvalidDataException("Cold gameplay readback contains unexpected domains.");
    }

    private static JsonElement ValidateProviders(JsonElement payload, bool game)
    {
        var providers = CaptureJson.Member(payload, "providers", JsonValueKind.Object);
        var expected = game ? GameProviders : SystemProviders;
        // The provider count must equal the table length. Then each table name is read, and its
        // string is parsed as its own document, which is disposed after each iteration.
        if (providers.EnumerateObject().Count() != expected.Length) throw new InvalidDataException("Native capture provider set is incomplete or unsupported.");
        foreach (var provider in expected)
        {
            using var document = CaptureJson.Parse(CaptureJson.String(providers, provider.Name));
            CaptureJson.Number(document.RootElement, "HashValue", provider.Hash);
            CaptureJson.Number(document.RootElement, "VersionValue", provider.Version);
        }
        return providers;
    }

    private static void ValidateCharacter(JsonElement character, string sourceId, string phase)
    {
        CaptureJson.Text(character, "kind", "dd2gether.character-bundle"); CaptureJson.Number(character, "schema", 3L);
        CaptureJson.Text(character, "profile_id", sourceId);
        // This check runs before the component loop, so a save whose pawn is missing or null gets
        // this specific guidance.
        if (!character.TryGetProperty("pawn", out var pawn) || pawn.ValueKind == JsonValueKind.Null)
            throw new InvalidDataException("This save has no main pawn and is not supported. Load it in singleplayer, create your main pawn, save the game, then import the updated save.");
        // Each tuple holds a member name, a kind suffix, a provider hash and a provider version.
        // The inventory values equal the ItemManager entry in GameProviders, and the other three
        // equal ContextDBMSSaveData.
        var components = new[]
        {
            ("inventory", "inventory-preview", 3930508518L, 3), ("progression", "progression-preview", 3597768000L, 1),
            ("pawn", "pawn-preview", 3597768000L, 1), ("appearance", "actor-appearance", 3597768000L, 1)
        };
        foreach (var component in components)
        {
            var value = CaptureJson.Member(character, component.Item1, JsonValueKind.Object);
            CaptureJson.Text(value, "kind", "dd2gether." + component.Item2); CaptureJson.Number(value, "schema", 1L);
            CaptureJson.Text(value, "profile_id", sourceId);
            CaptureJson.Text(value, "phase", phase);
            CaptureJson.Number(value, "provider_hash", component.Item3);
            CaptureJson.Number(value, "provider_version", component.Item4);
        }
        // GetProperty is safe here because the loop above already required these members to be
        // objects. The main_pawn cid is the same one required on pawn below.
        foreach (var key in new[] { "appearance", "progression" })
        {
            var actors = CaptureJson.Member(character.GetProperty(key), "actors", JsonValueKind.Object);
            RequireRoles(actors);
            CaptureJson.Number(actors.GetProperty("player"), "cid", 2891076981);
            CaptureJson.Number(actors.GetProperty("main_pawn"), "cid", 2283028347);
        }
        CaptureJson.Number(character.GetProperty("pawn"), "cid", 2283028347);
        RequireRoles(CaptureJson.Member(character, "styles", JsonValueKind.Object));
        RequireRoles(CaptureJson.Member(character, "lantern_contexts", JsonValueKind.Object));
        _ = CaptureJson.Member(character, "player_personal", JsonValueKind.Object);
    }

    private static void RequireRoles(JsonElement roles)
    {
        // Exactly two members named player and main_pawn must be present. A third role fails the
        // count, and two members under other names fail the lookups.
        if (roles.EnumerateObject().Count() != 2 || !roles.TryGetProperty("player", out _) || !roles.TryGetProperty("main_pawn", out _))
            throw new InvalidDataException("This save must contain the player and main pawn. Load it in singleplayer, create your main pawn, save the game, then import the updated save.");
    }

    private static void ValidateNetwork(JsonElement network, JsonElement providers)
    {
        CaptureJson.Text(network, "kind", "dd2gether.network-capsule"); CaptureJson.Number(network, "schema", 1L);
        CaptureJson.Text(network, "provider", "app.NetworkManager.GameSaveData_04");
        CaptureJson.Number(network, "hash", 2434430134); CaptureJson.Number(network, "version", 4L);
        // The payload must match the NetworkManager provider string already checked by
        // ValidateProviders, and the identity fields are cross-checked against that parsed text.
        var providerText = CaptureJson.String(providers, "app.NetworkManager.GameSaveData_04");
        CaptureJson.Text(network, "payload", providerText);
        using var providerDocument = CaptureJson.Parse(providerText);
        var identity = CaptureJson.Member(network, "identity", JsonValueKind.Object);
        // Both sides must parse as hyphenated "D" GUIDs and are compared as Guid values, so letter
        // case does not matter. pawn on the next line is compared as a string.
        foreach (var pair in new[] { ("user", "ServerUserId"), ("slot", "ServerSlotId") })
            if (!Guid.TryParseExact(CaptureJson.String(identity, pair.Item1), "D", out var left) || !Guid.TryParseExact(CaptureJson.String(providerDocument.RootElement, pair.Item2), "D", out var right) || left != right) throw new InvalidDataException("Network identity differs from its native provider.");
        CaptureJson.Text(identity, "pawn", CaptureJson.String(providerDocument.RootElement, "ServerPawnId"));
        _ = CaptureJson.Member(network, "collections", JsonValueKind.Object);
        _ = CaptureJson.Member(network, "rewards", JsonValueKind.Object);
        _ = CaptureJson.Member(network, "native", JsonValueKind.Object);
    }

    private static void ValidateSystem(JsonElement system, JsonElement providers)
    {
        CaptureJson.Text(system, "kind", "dd2gether.system-campaign");
        CaptureJson.Number(system, "schema", 1L);
        CaptureJson.Number(system, "unit", 0L);
        var captured = CaptureJson.Member(system, "providers", JsonValueKind.Object);
        var names = new[] { "backstage", "game", "global", "gui", "options", "input" };
        if (captured.EnumerateObject().Count() != names.Length) throw new InvalidDataException("System capsule provider coverage changed.");
        // names[i] is paired with SystemProviders[i] by position, for example backstage with
        // BackStageManager and game with GameSystem. Reordering either array breaks the match.
        for (var i = 0; i < names.Length; i++)
            CaptureJson.Text(captured, names[i], CaptureJson.String(providers, SystemProviders[i].Name));
        // The captured game entry is parsed again to require UnitNumber 0, which agrees with the
        // unit member checked above.
        using var game = CaptureJson.Parse(CaptureJson.String(captured, "game"));
        CaptureJson.Number(game.RootElement, "UnitNumber", 0L);
        var fields = CaptureJson.Member(system, "fields", JsonValueKind.Array);
        // Only the length of fields is checked, and it must be 19.
        if (fields.GetArrayLength() != 19) throw new InvalidDataException("System capsule field coverage changed.");
    }
}
