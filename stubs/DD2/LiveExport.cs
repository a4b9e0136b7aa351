// Stand-in for the game (Dragon's Dogma 2) with the co-op mod's campaign runtime, written for this
// project; it is not the game's code. The live host export: while the host plays its session and
// the launcher has activated an export (live_host_export.json) under an active permit, the game
// claims it, saves slot 4 and the system save into its mount, writes the quest story observed
// around those saves and says the saves are ready to copy; it then leaves its saves alone until the
// launcher's copy receipt (copied.json) is there, and completes the export naming that receipt.
// While the export is active the game reports itself ready (save_status.json) and answers the
// launcher's host story probe with its quest story. The guest's side of the story is in
// CampaignGuestStory.cs.
// Control input for the failures a real game can meet:
//   interrupt-export   the next export is interrupted by a save while it is copied
//   drift-export       the quest story changes while the next export saves
using System.Text.Json.Nodes;

namespace DD2;

public sealed partial class Game
{
    // The export being served and the frames its receipts name; a failure armed for the next one.
    private string? _exportId, _exportFailure, _storyChallenge;
    private long _exportFrame, _storySequence;

    private bool LiveExportAct(string line)
    {
        if (line is not ("interrupt-export" or "drift-export")) return false;
        _exportFailure = line;
        Log(line + ": armed for the next host export");
        return true;
    }

    // Called every loop.
    private void LiveExport()
    {
        GuestStory();
        try
        {
            var marker = Read(Path.Combine(_dataRoot, "live_host_export.json"));
            var routing = _session;
            if (marker is null || routing is null || routing["mode"]?.GetValue<string>() != "owned_campaign" ||
                Text(marker, "ProfileId") != Text(routing, "profile_id") || Text(marker, "Nonce") != Text(routing, "nonce")) return;
            string id = Text(marker, "Id");
            string export = Path.Combine(_dataRoot, "storage", "live_host_exports", id);
            if (!Directory.Exists(export)) export = Path.Combine(_dataRoot, "live_host_exports", id);
            AnswerStoryProbe(routing);
            if (File.Exists(Path.Combine(export, "completion.json")) || File.Exists(Path.Combine(export, "failure.json"))) return;
            byte[] requestBytes = File.ReadAllBytes(Path.Combine(export, "request.json"));
            var request = JsonNode.Parse(requestBytes)!;
            string mount = Mount(routing);
            if (Text(request, "Mount") != Text(routing, "mount")) return;
            JsonObject Receipt() => new() { ["Schema"] = 1, ["Id"] = id, ["RequestSha256"] = Hash(requestBytes) };
            if (!File.Exists(Path.Combine(export, "claim.json")))
            {
                // The export starts only while the launcher's permit is active and the host is in the world.
                var permit = Read(Path.Combine(export, "permit.json"));
                if (permit is null || Text(permit, "State") != "active" ||
                    permit["ExpiresAtUnixUtc"]!.GetValue<long>() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() || _slot == 0) return;
                _exportId = id;
                _exportFrame = _frame;
                byte[] claim = Put(Path.Combine(export, "claim.json"), With(Receipt(), "State", "claimed"));
                SaveOne(mount, 4);
                SaveOne(mount, -1);
                long before = _exportFrame, ready = _exportFrame + 3;
                if (_exportFailure == "drift-export")
                {
                    _exportFailure = null;
                    Put(Path.Combine(export, "failure.json"), With(Receipt(), "State", "failed",
                        "Error", "The quest story changed while the checkpoint was saved.", "StoryDrift", new JsonObject
                        {
                            ["BeforeFrame"] = before, ["AfterFrame"] = ready, ["ChangedSurfaces"] = new JsonArray("quests")
                        }));
                    Log("host export failed: the story changed");
                    return;
                }
                Put(Path.Combine(export, "story.json"), With(Receipt(), "Kind", "dd2gether.quest-story",
                    "GameLoadId", request["GameLoadId"]!.GetValue<long>(), "BeforeFrame", before, "AfterFrame", ready, "Canonical", Story()));
                Put(Path.Combine(export, "copy-ready.json"), With(Receipt(), "State", "copy_ready",
                    "ClaimSha256", Hash(claim), "GameLoadId", request["GameLoadId"]!.GetValue<long>(), "Trace", new JsonObject { ["Frame"] = ready }));
                Log("host export saved; waiting for the launcher's copy");
                return;
            }
            if (_exportId != id) return;
            if (_exportFailure == "interrupt-export")
            {
                _exportFailure = null;
                SaveOne(mount, 4);
                Put(Path.Combine(export, "failure.json"), With(Receipt(), "State", "failed",
                    "Error", "A save interrupted the checkpoint copy.", "CopyInterrupted", true));
                Log("host export failed: a save interrupted the copy");
                return;
            }
            if (!File.Exists(Path.Combine(export, "copied.json"))) return;
            byte[] copiedBytes = File.ReadAllBytes(Path.Combine(export, "copied.json"));
            byte[] storyBytes = File.ReadAllBytes(Path.Combine(export, "story.json"));
            long capture = _exportFrame + 5;
            Put(Path.Combine(export, "completion.json"), With(Receipt(), "State", "captured",
                "GameLoadId", request["GameLoadId"]!.GetValue<long>(), "ClaimSha256", Hash(File.ReadAllBytes(Path.Combine(export, "claim.json"))),
                "CopyReceiptSha256", Hash(copiedBytes), "Files", JsonNode.Parse(copiedBytes)!["Files"]!.DeepClone(),
                "Story", new JsonObject { ["Bytes"] = storyBytes.Length, ["Sha256"] = Hash(storyBytes) },
                "Trace", new JsonObject
                {
                    ["State"] = "captured", ["Id"] = id, ["ProfileId"] = Text(routing, "profile_id"), ["Nonce"] = Text(routing, "nonce"),
                    ["Unit"] = 0, ["Checkpoint"] = 4, ["CaptureFrame"] = capture, ["Frame"] = capture, ["ReadyFrame"] = _exportFrame + 3,
                    ["CopyWorker"] = "launcher", ["Steps"] = SaveSteps(_exportFrame)
                }));
            _frame = Math.Max(_frame, capture + 1);
            _exportId = null;
            Log("host export completed");
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or InvalidDataException or
            InvalidOperationException or UnauthorizedAccessException or NullReferenceException or KeyNotFoundException)
        {
            Log("host export: " + error.Message);
        }
    }

    // An activated export of this game's session: the game holds still for it.
    private bool ExportReady()
    {
        var marker = Read(Path.Combine(_dataRoot, "live_host_export.json"));
        return marker?["Nonce"]?.GetValue<string>() is { } nonce && nonce == _routing.Nonce;
    }

    // Each new story challenge for this game's profile and launch is answered once, with the quest
    // story of the load it names.
    private void AnswerStoryProbe(JsonObject routing)
    {
        var probe = Read(Path.Combine(_dataRoot, "campaign_story_probe.json"));
        if (probe is null || Text(probe, "Challenge") == _storyChallenge || Text(probe, "ProfileId") != Text(routing, "profile_id") ||
            Text(probe, "Nonce") != Text(routing, "nonce")) return;
        _storyChallenge = Text(probe, "Challenge");
        Put(Path.Combine(_dataRoot, "campaign_story_presence.json"), new JsonObject
        {
            ["Schema"] = 1, ["Challenge"] = _storyChallenge, ["ProfileId"] = Text(probe, "ProfileId"), ["Nonce"] = Text(probe, "Nonce"),
            ["GameLoadId"] = probe["GameLoadId"]!.DeepClone(), ["Sequence"] = ++_storySequence, ["Canonical"] = Story()
        });
    }

    // The quest story as the game's canonical text: the character's progress in this world.
    private string Story() => $"{{\"quests\":{{\"character\":\"{_character?.Name}\",\"loads\":{_gameLoadId}}}}}";
}
