// Stand-in for the game (Dragon's Dogma 2) with the co-op mod's campaign runtime, written for this
// project; it is not the game's code. The play session a capture hands off to, for the launcher's
// "owned_campaign" routing (the host's own campaign) and "campaign" routing (a guest's): the running
// game switches its save folder to the session's, claims the session once its play permit is
// active, reports its phase in runtime.json (starting, then playing), saves into the session, and
// on return to the title saves its checkpoint and writes its departure. It also answers the
// launcher's host presence probes.
using System.Globalization;
using System.Text.Json.Nodes;

namespace DD2;

public sealed partial class Game
{
    // The session the game plays in, its phase as last written and the checkpoint last saved; the
    // gameplay load counter numbers each load into the session's world.
    private string? _sessionId, _runtimeState;
    private int _checkpoint = 4;
    private long _gameLoadId;
    private readonly Dictionary<string, string> _answered = new();

    private void SessionTick(JsonObject routing, bool owned)
    {
        string session = Path.GetDirectoryName(Mount(routing))!;
        if (_sessionId != Text(routing, "session_id"))
        {
            // The running game switches into the session: the session's folder holds its saves now.
            (_sessionId, _runtimeState, _checkpoint) = (Text(routing, "session_id"), null, 4);
            if (_slot != 0) _folder = Mount(routing);
            Log("switched into campaign session " + _sessionId);
        }
        if (!File.Exists(Path.Combine(session, "launch.json")) || File.Exists(Path.Combine(session, "failure.json"))) return;
        if (!File.Exists(Path.Combine(session, "claim.json")))
        {
            // The session is taken only while the launcher keeps its play permit active.
            var permit = Read(Path.Combine(session, "play-permit.json"));
            if (permit is null || Text(permit, "State") != "active" || Text(permit, "Nonce") != Text(routing, "nonce") ||
                (permit["ExpiresAtUnixUtc"]?.GetValue<long>() ?? 0) <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return;
            if (owned)
                Put(Path.Combine(session, "host_play_claim.json"), new JsonObject
                {
                    ["Schema"] = 1, ["State"] = "claimed", ["ProfileId"] = Text(routing, "profile_id"), ["Nonce"] = Text(routing, "nonce")
                });
            Put(Path.Combine(session, "claim.json"), With(SessionIdentity(routing, session), "State", "claimed"));
            Runtime(routing, session, "starting");
            Log("claimed campaign session " + _sessionId);
            return;
        }
        // In the world, the session's gameplay starts.
        if (_runtimeState == "starting" && _slot != 0)
        {
            _gameLoadId++;
            Runtime(routing, session, "playing");
        }
    }

    private bool SessionAct(JsonObject routing, bool owned, string[] words)
    {
        string session = Path.GetDirectoryName(Mount(routing))!;
        if (_runtimeState is null) return false;
        switch (words[0])
        {
            case "title":
                if (_slot == 0) return false;
                Depart(routing, session, owned);
                return true;
            case "continue":
                // Continue DD2gether from the title goes back into the session's world.
                if (_slot != 0) throw new InvalidDataException("Return to the title screen first.");
                File.Delete(Path.Combine(session, "departure.json"));
                Play(Mount(routing), 1, _character ?? SaveWriter.ReadCharacter(Mount(routing), steamId, 4)!);
                _gameLoadId++;
                Runtime(routing, session, "playing");
                return true;
            case "save":
                if (_slot == 0) throw new InvalidDataException("Nothing to save at the title screen.");
                int checkpoint = words.Length > 1 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 4;
                if (checkpoint is not (0 or 1 or 4)) throw new ArgumentException("The checkpoint must be 0, 1 or 4.");
                SaveWriter.Save(Mount(routing), steamId, 1, checkpoint, _character!);
                _checkpoint = checkpoint;
                Runtime(routing, session, _runtimeState!);
                Log($"saved checkpoint {checkpoint} in the campaign session");
                return true;
            case "new":
                throw new InvalidDataException("Quit the campaign session first.");
            default:
                return false;
        }
    }

    // Back at the title: slot 4 and the system save are saved, the unit is copied as the session's
    // checkpoint, and the departure names that checkpoint.
    private void Depart(JsonObject routing, string session, bool owned)
    {
        string save = Mount(routing);
        string copy = Path.Combine(session, owned ? "checkpoint" : "personal", "save");
        SaveWriter.Save(save, steamId, 1, 4, _character!);
        Directory.CreateDirectory(copy);
        foreach (string name in UnitZero) File.Copy(Path.Combine(save, name), Path.Combine(copy, name), true);
        var identity = SessionIdentity(routing, session);
        long frame = _frame;
        var files = new JsonArray();
        foreach (string name in UnitZero) files.Add(new JsonObject { ["File"] = name, ["Bytes"] = new FileInfo(Path.Combine(copy, name)).Length });
        var native = new JsonObject
        {
            ["Schema"] = 1, ["State"] = "captured", ["Id"] = Text(routing, "session_id"), ["Nonce"] = Text(routing, "nonce"),
            ["ProfileId"] = Text(routing, "profile_id"), ["Unit"] = 0, ["Checkpoint"] = 4, ["CaptureFrame"] = frame + 4,
            ["Frame"] = frame + 4, ["CopySeconds"] = 0.01, ["Steps"] = SaveSteps(frame), ["Files"] = files
        };
        _frame += 4;
        Put(Path.Combine(session, owned ? "checkpoint" : "personal", "checkpoint.json"),
            With(SessionIdentity(routing, session), "State", "captured", "Native", native, "Files", Files(copy)));
        Put(Path.Combine(session, "departure.json"), With(identity, "State", "at_title", "EnteredGameplay", true, "CaptureEligible", true,
            owned ? "WorldAndCharacterCaptured" : "PersonalCaptured", true, "Departure", new JsonObject { ["phase"] = "title" },
            "ExitSystemRequests", 1, "ExitLoads", 1, "ExitSystemConsumers", 1, "Checkpoint", native.DeepClone()));
        _checkpoint = 4;
        Runtime(routing, session, "at_title");
        (_folder, _slot) = (null, 0);
        Log("at the title screen; the session's checkpoint is saved");
    }

    // The native saves of slot 4 and then the system save, returning in the frames after frame.
    private static JsonArray SaveSteps(long frame)
    {
        var steps = new JsonArray();
        foreach (var (slot, returned) in new[] { (4, frame + 1), (-1, frame + 2) })
            steps.Add(new JsonObject
            {
                ["Slot"] = slot, ["Requests"] = 1, ["Entries"] = 1, ["Returns"] = 1, ["Serialized"] = 1, ["Result"] = 2, ["ReturnFrame"] = returned
            });
        return steps;
    }

    private void Runtime(JsonObject routing, string session, string state)
    {
        _runtimeState = state;
        Put(Path.Combine(session, "runtime.json"), With(SessionIdentity(routing, session), "State", state, "GameLoadId", _gameLoadId,
            "GameLoading", state == "starting", "EnteredGameplay", _gameLoadId > 0, "Checkpoint", _checkpoint));
    }

    // Every session receipt names the session, its launch nonce, and the exact session and launch
    // records it answers.
    private static JsonObject SessionIdentity(JsonObject routing, string session) => new()
    {
        ["Schema"] = 1, ["Id"] = Text(routing, "session_id"), ["Nonce"] = Text(routing, "nonce"),
        ["SessionSha256"] = Hash(File.ReadAllBytes(Path.Combine(session, "session.json"))),
        ["LaunchSha256"] = Hash(File.ReadAllBytes(Path.Combine(session, "launch.json")))
    };

    // Host presence: each new challenge for this game's profile and launch is answered once, with
    // whether the host's gameplay is running.
    private void AnswerProbes(JsonObject? routing)
    {
        if (routing is null) return;
        foreach (var (request, response) in new[] { ("campaign_host_probe.json", "campaign_host_presence.json"),
            ("campaign_play_host_probe.json", "campaign_play_host_presence.json") })
        {
            var probe = Read(Path.Combine(_dataRoot, request));
            if (probe is null || _answered.GetValueOrDefault(request) == Text(probe, "Challenge")) continue;
            _answered[request] = Text(probe, "Challenge");
            if (Text(probe, "ProfileId") != routing["profile_id"]?.GetValue<string>() || Text(probe, "Nonce") != routing["nonce"]?.GetValue<string>())
                continue;
            string? mode = routing["mode"]?.GetValue<string>();
            bool playing = _slot != 0 && (mode == "coop" || mode == "owned_campaign" && _runtimeState == "playing");
            Put(Path.Combine(_dataRoot, response), new JsonObject
            {
                ["Schema"] = probe["Schema"]!.DeepClone(), ["Challenge"] = Text(probe, "Challenge"),
                ["ProfileId"] = Text(probe, "ProfileId"), ["Nonce"] = Text(probe, "Nonce"), ["Playing"] = playing
            });
        }
    }
}
