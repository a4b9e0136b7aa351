// Stand-in for the game (Dragon's Dogma 2) with the co-op mod's campaign runtime, written for this
// project; it is not the game's code. What the game's save providers give the campaign runtime when
// it exports a save or saves an arrival: each provider's state as a JSON string carrying its hash
// and version, the character bundle, the network capsule, the item catalog and the system capsule.
// The stand-in keeps only what identifies a save: its character (from the save's description) and
// the account it belongs to.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DD2;

public static class CampaignPayloads
{
    public const uint PlayerCid = 2891076981, PawnCid = 2283028347;
    const string NetworkProvider = "app.NetworkManager.GameSaveData_04";

    static readonly (string Name, uint Hash, int Version)[] GameProviders =
    [
        ("app.BackStageManager.GameSaveData", 3365597814u, 0), ("app.BrothelSaveData", 3980451375u, 2),
        ("app.CameraManager.GameSaveData", 2320685636u, 0), ("app.CampSaveData", 4093272832u, 6),
        ("app.CharacterManager.GameSaveData", 1329230962u, 0), ("app.ContextDBMSSaveData", 3597768000u, 1),
        ("app.DemoMediator.GameSaveData", 2077805266u, 0), ("app.EnemyManager.GameSaveData", 1201561610u, 0),
        ("app.FacilityManager.GameSaveData", 3212073718u, 0), ("app.GameSystem.GameSaveData", 241078864u, 2),
        ("app.GenerateManager.GenerateSaveData2", 3977665848u, 2), ("app.GimmickManager.GameSaveData", 3276703167u, 1),
        ("app.GlobalUserDataManager.SaveData", 1715070850u, 1), ("app.GuiManager.GameSaveData", 3206131423u, 2),
        ("app.ItemManager.GameSaveData", 3930508518u, 3), ("app.NPCManager.GameSaveData_17", 2451043421u, 23),
        (NetworkProvider, 2434430134u, 4), ("app.PawnManager.GameSaveData", 280080750u, 0),
        ("app.QuestDeliverManager.GameSaveData", 885923293u, 0), ("app.QuestLogManager.SaveData_0x04", 104017u, 4),
        ("app.QuestManager.GameSaveData_0x03", 1777420983u, 3), ("app.SuddenQuestManager.GameSaveData", 2767333896u, 0),
        ("app.TalkEventManager.GameSaveData", 2347818620u, 0), ("app.TimeManager.TimeSaveData", 3396921703u, 1),
        ("app.WeatherManager.WeatherSaveData", 603614613u, 0)
    ];

    // In the order of the system capsule's providers: backstage, game, global, gui, options, input.
    static readonly (string Name, uint Hash, int Version)[] SystemProviders =
    [
        ("app.BackStageManager.SystemSaveData_01", 3365597814u, 1), ("app.GameSystem.SaveData_02", 241078864u, 3),
        ("app.GlobalUserDataManager.SaveData", 1715070850u, 1), ("app.GuiManager.SystemSaveData", 3206131423u, 1),
        ("app.OptionManager.SystemSaveObject", 102391808u, 2), ("app.UserInputManager.SystemSaveObject", 2335950059u, 2)
    ];

    /// <summary>The network identity of an account's game: its server user, slot and pawn.</summary>
    public static JsonObject Identity(string steamId) => new()
    {
        ["user"] = Guid(steamId, "user").ToString("D"),
        ["slot"] = Guid(steamId, "slot").ToString("D"),
        ["pawn"] = "pawn-" + steamId
    };

    /// <summary>A gameplay save's export: providers, character, network, and the catalog when loaded.</summary>
    public static JsonObject Game(string profileId, string phase, SaveCharacter character, string steamId, bool catalog)
    {
        var identity = Identity(steamId);
        var providers = Providers(GameProviders, name => name == NetworkProvider ? new JsonObject
        {
            ["ServerUserId"] = identity["user"]!.GetValue<string>(),
            ["ServerSlotId"] = identity["slot"]!.GetValue<string>(),
            ["ServerPawnId"] = identity["pawn"]!.GetValue<string>()
        } : null);
        var payload = new JsonObject
        {
            ["providers"] = providers,
            ["character"] = Character(profileId, phase, character),
            ["network"] = new JsonObject
            {
                ["kind"] = "dd2gether.network-capsule", ["schema"] = 1, ["provider"] = NetworkProvider,
                ["hash"] = 2434430134u, ["version"] = 4, ["payload"] = providers[NetworkProvider]!.GetValue<string>(),
                ["identity"] = identity, ["collections"] = new JsonObject(), ["rewards"] = new JsonObject(), ["native"] = new JsonObject()
            }
        };
        // The inventory preview lists no rows, so the catalog defines no items.
        if (catalog) payload["catalog"] = new JsonObject { ["schema"] = 1, ["kind"] = "dd2gether.item-catalog", ["entries"] = new JsonArray() };
        return payload;
    }

    /// <summary>The system save's export: its six providers and the system capsule of unit 0.</summary>
    public static JsonObject System()
    {
        var providers = Providers(SystemProviders, name => name == "app.GameSystem.SaveData_02" ? new JsonObject { ["UnitNumber"] = 0 } : null);
        var captured = new JsonObject();
        foreach (var (key, provider) in new[] { "backstage", "game", "global", "gui", "options", "input" }.Zip(SystemProviders))
            captured[key] = providers[provider.Name]!.GetValue<string>();
        var fields = new JsonArray();
        for (int field = 0; field < 19; field++) fields.Add(new JsonObject { ["field"] = field });
        return new JsonObject
        {
            ["providers"] = providers,
            ["system"] = new JsonObject
            {
                ["kind"] = "dd2gether.system-campaign", ["schema"] = 1, ["unit"] = 0, ["providers"] = captured, ["fields"] = fields
            }
        };
    }

    static JsonObject Providers((string Name, uint Hash, int Version)[] table, Func<string, JsonObject?> extra)
    {
        var providers = new JsonObject();
        foreach (var (name, hash, version) in table)
        {
            var state = new JsonObject { ["HashValue"] = hash, ["VersionValue"] = version };
            if (extra(name) is { } more)
                foreach (var (key, value) in more.ToArray()) { more.Remove(key); state[key] = value; }
            providers[name] = state.ToJsonString();
        }
        return providers;
    }

    // The character bundle: no main pawn in the save gives a null pawn, as the game's does.
    static JsonObject Character(string profileId, string phase, SaveCharacter character)
    {
        JsonObject Part(string kind, long hash, int version) => new()
        {
            ["kind"] = "dd2gether." + kind, ["schema"] = 1, ["profile_id"] = profileId, ["phase"] = phase,
            ["provider_hash"] = hash, ["provider_version"] = version
        };
        JsonObject Actors() => new()
        {
            ["player"] = new JsonObject { ["cid"] = PlayerCid, ["name"] = character.Name, ["level"] = character.Level },
            ["main_pawn"] = new JsonObject { ["cid"] = PawnCid, ["name"] = character.PawnName }
        };
        var inventory = Part("inventory-preview", 3930508518, 3);
        inventory["rows"] = null;
        var progression = Part("progression-preview", 3597768000, 1);
        progression["actors"] = Actors();
        var appearance = Part("actor-appearance", 3597768000, 1);
        appearance["actors"] = Actors();
        JsonObject? pawn = null;
        if (character.PawnName != null)
        {
            pawn = Part("pawn-preview", 3597768000, 1);
            pawn["cid"] = PawnCid;
        }
        return new JsonObject
        {
            ["kind"] = "dd2gether.character-bundle", ["schema"] = 3, ["profile_id"] = profileId,
            ["inventory"] = inventory, ["progression"] = progression, ["pawn"] = pawn, ["appearance"] = appearance,
            ["styles"] = new JsonObject { ["player"] = new JsonObject(), ["main_pawn"] = new JsonObject() },
            ["lantern_contexts"] = new JsonObject { ["player"] = new JsonObject(), ["main_pawn"] = new JsonObject() },
            ["player_personal"] = new JsonObject()
        };
    }

    static Guid Guid(string steamId, string what) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes(what + ":" + steamId)).AsSpan(0, 16));
}
