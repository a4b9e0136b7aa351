// Stand-in for the game (Dragon's Dogma 2) with the co-op mod's campaign runtime, written for this
// project; it is not the game's code. The campaign part of the game loop, for the launcher's
// "capture" routing: it claims the armed capture while its permit is active and exports the four
// captured saves, answers the planning command, offers Continue DD2gether at the title once the
// handoff is activated, loads the prepared world on Continue (handoff claim and observation), and
// saves the four arrival saves with their receipts when commanded. The play session the capture
// hands off to is in CampaignSession.cs. Control input (control.txt) in these modes:
//   continue          Continue DD2gether at the title (or back into the session from the title)
//   title             return to the title screen
//   fail <message>    the campaign runtime fails with this message
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DD2;

public sealed partial class Game
{
    static readonly string[] UnitZero = ["data00-1.bin", "data000.bin", "data001Slot.bin", "data004Slot.bin"];
    // The frame counter orders the runtime's receipts; a world loading completes at _loadedAt.
    private long _frame;
    private DateTime _loadedAt;

    // Called every loop: the campaign runtime's work for the current routing.
    private void Campaign()
    {
        _frame++;
        var routing = _session;
        try
        {
            switch (routing?["mode"]?.GetValue<string>())
            {
                case "capture": CaptureTick(routing!); break;
                case "owned_campaign": SessionTick(routing!, true); break;
                case "campaign": SessionTick(routing!, false); break;
            }
            AnswerProbes(routing);
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException
            or InvalidDataException or FormatException)
        {
            Log("campaign runtime: " + error.Message);
        }
    }

    // Control input of the campaign modes; false leaves the line to the ordinary game.
    private bool CampaignAct(string line)
    {
        var routing = _session;
        string? mode = routing?["mode"]?.GetValue<string>();
        if (mode is not ("capture" or "owned_campaign" or "campaign")) return false;
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words[0] == "fail")
        {
            Fail(routing!, mode, line.Length > 4 ? line[5..].Trim() : "The campaign runtime failed.");
            return true;
        }
        if (mode != "capture") return SessionAct(routing!, mode == "owned_campaign", words);
        switch (words[0])
        {
            case "continue":
                ContinueIntoCampaign(routing!);
                return true;
            case "new" or "save":
                throw new InvalidDataException("The campaign is still being prepared.");
            default:
                return false;
        }
    }

    private void CaptureTick(JsonObject routing)
    {
        string capture = Path.GetDirectoryName(Mount(routing))!;
        string handoff = Path.Combine(Path.GetDirectoryName(capture)!, "handoff");
        var launch = Read(Path.Combine(capture, "launch.json"));
        if (launch is null || Text(launch, "Nonce") != Text(routing, "nonce") || File.Exists(Path.Combine(capture, "failure.json"))) return;
        if (!File.Exists(Path.Combine(capture, "claim.json")))
        {
            // The capture starts only while the launcher keeps its permit active.
            var permit = Read(Path.Combine(capture, "session-permit.json"));
            if (permit is null || Text(permit, "State") != "active" || Text(permit, "LaunchNonce") != Text(routing, "nonce") ||
                (permit["ExpiresUtcMs"]?.GetValue<long>() ?? 0) <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return;
            Put(Path.Combine(capture, "claim.json"), With(CaptureIdentity(routing), "State", "claimed"));
            try { Export(routing, launch, capture); }
            catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException)
            {
                Put(Path.Combine(capture, "failure.json"), With(CaptureIdentity(routing), "State", "failed", "Error", error.Message));
                Log("capture failed: " + error.Message);
            }
            return;
        }
        if (File.Exists(Path.Combine(capture, "request-command.json")) && !File.Exists(Path.Combine(capture, "request-completion.json")))
            Plan(routing, capture);
        if (File.Exists(Path.Combine(handoff, "failure.json"))) return;
        if (File.Exists(Path.Combine(handoff, "claim.json")) && !File.Exists(Path.Combine(handoff, "observation.json")) && DateTime.UtcNow >= _loadedAt)
            ObserveArrival(routing, capture, handoff);
        if (File.Exists(Path.Combine(handoff, "arrival-command.json")) && !File.Exists(Path.Combine(handoff, "arrival-claim.json")))
            SaveArrival(routing, handoff);
    }

    // The four captured saves, each exported with its source, then the completion.
    private void Export(JsonObject routing, JsonObject launch, string capture)
    {
        var plan = launch["Plan"]!;
        var rows = new JsonArray();
        foreach (var file in plan["Files"]!.AsArray())
        {
            string role = Text(file!, "Role"), kind = Text(file!, "Kind"), captureFile = Text(file!, "CaptureFile");
            string sourceId = Text(plan, role == "host" ? "HostCampaignId" : "GuestProfileId");
            var payload = kind == "system" ? CampaignPayloads.System()
                : CampaignPayloads.Game(sourceId, "load", CaptureCharacter(capture, captureFile),
                    Text(plan, role == "host" ? "HostSteamId" : "GuestSteamId"), true);
            var export = With(CaptureIdentity(routing), "SourceId", sourceId, "Source", file!.DeepClone(), "Payload", payload);
            string name = role + "-" + kind + ".json";
            byte[] bytes = Put(Path.Combine(capture, name), export);
            rows.Add(new JsonObject { ["File"] = name, ["SourceId"] = sourceId, ["Source"] = file.DeepClone(), ["Bytes"] = bytes.Length, ["Sha256"] = Hash(bytes) });
        }
        Put(Path.Combine(capture, "completion.json"), With(CaptureIdentity(routing), "State", "captured", "Files", rows));
        Log("captured the four campaign sources");
    }

    // The planning answer: the adoption request and its review, bound to the command.
    private void Plan(JsonObject routing, string capture)
    {
        byte[] commandBytes = File.ReadAllBytes(Path.Combine(capture, "request-command.json"));
        var command = JsonNode.Parse(commandBytes)!;
        var sources = command["Sources"]!.AsArray().Select(source => Read(Path.Combine(capture, Text(source!, "File")))!["Payload"]!).ToArray();
        var request = new JsonObject
        {
            ["profile_id"] = Text(routing, "profile_id"), ["nonce"] = Text(routing, "nonce"), ["checkpoint"] = 4,
            ["character"] = new JsonObject
            {
                ["profile_id"] = Text(routing, "profile_id"), ["nonce"] = Text(routing, "nonce"), ["key_ownership"] = command["KeyOwnership"]!.DeepClone()
            },
            ["network_expected"] = sources[0]["network"]!.DeepClone(), ["network_guest"] = sources[1]["network"]!.DeepClone(),
            ["system_expected"] = sources[2]["system"]!.DeepClone(), ["system_host"] = sources[3]["system"]!.DeepClone()
        };
        var review = new JsonObject
        {
            ["kind"] = "dd2gether.campaign-request-review", ["schema"] = 1, ["candidate_id"] = Text(routing, "profile_id"),
            ["capture_id"] = Text(routing, "capture_id"), ["job_id"] = Text(routing, "job_id"), ["nonce"] = Text(routing, "nonce"),
            ["completion_sha256"] = Text(command, "CompletionSha256"), ["ready_for_campaign_adoption"] = false,
            ["inventory"] = new JsonObject { ["key_ownership"] = command["KeyOwnership"]!.DeepClone() }
        };
        var artifacts = new JsonArray();
        foreach (var (name, document) in new[] { ("adoption-request.json", request), ("adoption-review.json", review) })
        {
            byte[] bytes = Put(Path.Combine(capture, name), document);
            artifacts.Add(new JsonObject { ["File"] = name, ["Sha256"] = Hash(bytes), ["Bytes"] = bytes.Length });
        }
        Put(Path.Combine(capture, "request-completion.json"), With(CaptureIdentity(routing), "CompletionSha256", Text(command, "CompletionSha256"),
            "State", "planned", "CommandId", Text(command, "Id"), "CommandSha256", Hash(commandBytes), "Artifacts", artifacts));
        Log("planned the campaign request");
    }

    // Continue DD2gether at the title: the prepared world loads from the handoff's save folder.
    private void ContinueIntoCampaign(JsonObject routing)
    {
        string capture = Path.GetDirectoryName(Mount(routing))!;
        string handoff = Path.Combine(Path.GetDirectoryName(capture)!, "handoff");
        var activation = Read(Path.Combine(capture, "handoff-activation.json"));
        if (_slot != 0) throw new InvalidDataException("Return to the title screen first.");
        if (activation is null || File.Exists(Path.Combine(handoff, "claim.json")))
            throw new InvalidDataException("Continue DD2gether is not offered yet.");
        var preparation = activation["Preparation"]!;
        Put(Path.Combine(handoff, "claim.json"), HandoffIdentity(routing, activation, "claimed"));
        _loadedAt = DateTime.UtcNow.AddSeconds(1);
        // The player's character (the guest's game) enters the campaign world.
        Play(Text(preparation, "Mount"), 1, CaptureCharacter(capture, "data000.bin"));
        Log("Continue DD2gether: loading the campaign world");
    }

    private void ObserveArrival(JsonObject routing, string capture, string handoff)
    {
        var activation = Read(Path.Combine(capture, "handoff-activation.json"))!;
        var request = Read(Path.Combine(capture, "adoption-request.json"))!;
        var trace = new JsonObject
        {
            ["state"] = "observed", ["profile_id"] = Text(routing, "profile_id"), ["nonce"] = Text(routing, "nonce"),
            ["system_source"] = "capture", ["system_retentions"] = 1, ["game_requests"] = 1, ["game_reads"] = 1,
            ["game_loads"] = 1, ["network_loads"] = 1, ["system_requests"] = 0, ["system_loads"] = 0, ["network_observed"] = true,
            ["released"] = false,
            ["system_consumers"] = new JsonObject { ["app.GameSystem"] = 1, ["app.BackStageManager"] = 1, ["app.GuiManager"] = 1 },
            ["network_runtime"] = request["network_guest"]!["identity"]!.DeepClone()
        };
        Put(Path.Combine(handoff, "observation.json"), With(HandoffIdentity(routing, activation, "observed"), "Trace", trace));
        Log("the campaign world is loaded");
    }

    // The arrival: slots 1, 0, 4 and -1 saved in turn, each step changing only its own file.
    private void SaveArrival(JsonObject routing, string handoff)
    {
        string capture = Path.Combine(Path.GetDirectoryName(handoff)!, "capture");
        var activation = Read(Path.Combine(capture, "handoff-activation.json"))!;
        byte[] commandBytes = File.ReadAllBytes(Path.Combine(handoff, "arrival-command.json"));
        var command = JsonNode.Parse(commandBytes)!;
        bool full = command["FullDiagnostics"]?.GetValue<bool>() ?? true;
        string arrivalId = Text(command, "Id");
        string save = Text(activation["Preparation"]!, "Mount");
        JsonObject Receipt(string state) => With(HandoffIdentity(routing, activation, state), "CommandId", arrivalId,
            "CommandSha256", Hash(commandBytes), "ObservationSha256", Hash(File.ReadAllBytes(Path.Combine(handoff, "observation.json"))));
        Put(Path.Combine(handoff, "arrival-claim.json"), Receipt("claimed"));
        // The arrival is the guest's game: its network identity is the guest account's.
        string guestSteamId = Text(Read(Path.Combine(capture, "launch.json"))!["Plan"]!, "GuestSteamId");
        var steps = new JsonArray();
        int index = 0;
        foreach (int slot in command["Slots"]!.AsArray().Select(value => value!.GetValue<int>()))
        {
            index++;
            string file = slot == -1 ? "data00-1.bin" : SaveWriter.FileName(slot);
            SaveOne(save, slot);
            var payload = new JsonObject
            {
                ["schema"] = full ? 1 : 2, ["kind"] = "rensania.arrival-save", ["profile_id"] = Text(routing, "profile_id"),
                ["nonce"] = Text(routing, "nonce"), ["arrival_id"] = arrivalId, ["slot"] = slot
            };
            if (full)
                foreach (var (key, value) in (slot == -1 ? CampaignPayloads.System()
                    : CampaignPayloads.Game(Text(routing, "profile_id"), "save", _character!, guestSteamId, false)).ToArray())
                    payload[key] = value!.DeepClone();
            else if (slot != -1) payload["network"] = new JsonObject { ["identity"] = CampaignPayloads.Identity(guestSteamId) };
            byte[] payloadBytes = Put(Path.Combine(handoff, $"arrival-save-{index}.json"), payload);
            var step = With(Receipt("saved"), "Index", index, "Slot", slot, "File", file,
                "Native", new JsonObject
                {
                    ["slot"] = slot, ["file"] = file, ["requests"] = 1, ["serialized"] = 1, ["returns"] = 1, ["native_entries"] = 1,
                    ["native"] = new JsonObject { ["state"] = 1, ["result"] = 2, ["last"] = slot == -1 ? 4 : slot, ["playing"] = true }
                },
                "Files", Files(save),
                "Payload", new JsonObject { ["File"] = $"arrival-save-{index}.json", ["Sha256"] = Hash(payloadBytes), ["Bytes"] = payloadBytes.Length });
            byte[] stepBytes = Put(Path.Combine(handoff, $"arrival-step-{index}.json"), step);
            steps.Add(new JsonObject { ["File"] = $"arrival-step-{index}.json", ["Sha256"] = Hash(stepBytes), ["Bytes"] = stepBytes.Length });
        }
        Put(Path.Combine(handoff, "arrival-completion.json"), With(Receipt("saved_pending_cold_verification"), "Steps", steps, "Files", Files(save)));
        Log("saved the arrival");
    }

    // Saves one slot of the unit (-1: the system save) and leaves the other three files as they were.
    private void SaveOne(string directory, int slot)
    {
        string own = slot == -1 ? "data00-1.bin" : SaveWriter.FileName(slot);
        var others = UnitZero.Where(name => name != own)
            .Select(name => (Path: Path.Combine(directory, name), Bytes: File.ReadAllBytes(Path.Combine(directory, name)),
                Time: File.GetLastWriteTimeUtc(Path.Combine(directory, name)))).ToArray();
        SaveWriter.Save(directory, steamId, 1, slot == -1 ? 4 : slot, _character!);
        foreach (var other in others)
        {
            File.WriteAllBytes(other.Path, other.Bytes);
            File.SetLastWriteTimeUtc(other.Path, other.Time);
        }
    }

    private void Fail(JsonObject routing, string mode, string message)
    {
        string folder = Path.GetDirectoryName(Mount(routing))!;
        if (mode == "capture")
        {
            // Before the world loads the capture fails; afterwards its handoff does.
            string handoff = Path.Combine(Path.GetDirectoryName(folder)!, "handoff");
            bool loaded = File.Exists(Path.Combine(handoff, "claim.json"));
            Put(Path.Combine(loaded ? handoff : folder, "failure.json"), With(CaptureIdentity(routing), "State", "failed", "Error", message));
        }
        else Put(Path.Combine(folder, "failure.json"), With(SessionIdentity(routing, folder), "State", "failed", "Error", message));
        Log("failed: " + message);
    }

    private SaveCharacter CaptureCharacter(string capture, string captureFile) =>
        SaveWriter.ReadCharacter(Path.Combine(capture, "save"), steamId, int.Parse(captureFile[4..7], CultureInfo.InvariantCulture))
        ?? throw new InvalidDataException("The captured save has no character: " + captureFile);

    private static JsonObject CaptureIdentity(JsonObject routing) => new()
    {
        ["Schema"] = 1, ["Nonce"] = Text(routing, "nonce"), ["JobId"] = Text(routing, "job_id"),
        ["CandidateId"] = Text(routing, "profile_id"), ["CaptureId"] = Text(routing, "capture_id")
    };

    private static JsonObject HandoffIdentity(JsonObject routing, JsonNode activation, string state) => new()
    {
        ["Schema"] = 1, ["State"] = state, ["CandidateId"] = Text(routing, "profile_id"), ["CaptureId"] = Text(routing, "capture_id"),
        ["JobId"] = Text(routing, "job_id"), ["Nonce"] = Text(routing, "nonce"),
        ["HandoffId"] = Text(activation["Preparation"]!, "Id"), ["ActivationId"] = Text(activation, "Id")
    };

    // The four files of a unit with their hashes and lengths.
    private static JsonObject Files(string directory)
    {
        var files = new JsonObject();
        foreach (string name in UnitZero)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(directory, name));
            files[name] = new JsonObject { ["Sha256"] = Hash(bytes), ["Bytes"] = bytes.Length };
        }
        return files;
    }

    // The routing's save folder; mounts name host folders with forward slashes.
    private static string Mount(JsonObject routing) => Path.GetFullPath(Text(routing, "mount"));

    private static string Text(JsonNode node, string name) =>
        node[name]?.GetValue<string>() ?? throw new InvalidDataException("Missing field: " + name);

    private static JsonObject With(JsonObject target, params object[] members)
    {
        for (int i = 0; i < members.Length; i += 2)
            target[(string)members[i]] = members[i + 1] is JsonNode node ? node : JsonValue.Create(members[i + 1]);
        return target;
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private static JsonObject? Read(string path)
    {
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllBytes(path)) as JsonObject : null; }
        catch (Exception error) when (error is IOException or JsonException) { return null; }
    }

    private static byte[] Put(string path, JsonNode document)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(document);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        SaveWriter.WriteFile(path, bytes);
        return bytes;
    }
}
