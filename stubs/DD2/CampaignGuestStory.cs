// Stand-in for the game (Dragon's Dogma 2) with the co-op mod's campaign runtime, written for this
// project; it is not the game's code. The guest's side of quest progress: in a guest's campaign
// session the launcher asks the game (story-request.json) to compare the host's quest story with
// the one the campaign was composed from; the game takes over the host's progress and answers
// (story-response.json) with its own story and what the comparison found.
using System.Text.Json.Nodes;

namespace DD2;

public sealed partial class Game
{
    private string? _guestChallenge;

    private void GuestStory()
    {
        try
        {
            var routing = _session;
            if (routing?["mode"]?.GetValue<string>() != "campaign" || _runtimeState != "playing") return;
            string session = Path.GetDirectoryName(Mount(routing))!;
            var request = Read(Path.Combine(session, "story-request.json"));
            if (request is null || Text(request, "Challenge") == _guestChallenge || Text(request, "Nonce") != Text(routing, "nonce")) return;
            _guestChallenge = Text(request, "Challenge");
            bool changed = Text(request, "Host") != Text(request, "Baseline");
            Put(Path.Combine(session, "story-response.json"), new JsonObject
            {
                ["Schema"] = 1, ["State"] = "observed", ["Challenge"] = _guestChallenge, ["SessionId"] = Text(request, "SessionId"),
                ["ProfileId"] = Text(request, "ProfileId"), ["Nonce"] = Text(request, "Nonce"), ["GameLoadId"] = request["GameLoadId"]!.DeepClone(),
                ["GuestCanonical"] = Story(),
                ["Comparison"] = new JsonObject
                {
                    ["counts"] = new JsonObject { ["pending"] = 0, ["applied"] = changed ? 1 : 0, ["conflict"] = 0, ["guest_changed"] = 0 },
                    ["records"] = changed ? new JsonArray(new JsonObject { ["kind"] = "applied" }) : null,
                    ["equal"] = true
                }
            });
            Log("compared the host's quest story" + (changed ? " and took over its progress" : ""));
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or InvalidDataException or NullReferenceException)
        {
            Log("guest story: " + error.Message);
        }
    }
}
