using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Rensania;
using Steamworks;

namespace DD2CoopLauncher;

// The host's running campaign session serving its guests, and the campaign messages the two
// launchers exchange. Each is one JSON object on the control channel, sent reliably:
//   guest -> host  campaign_request {Id}                the guest asks for the host's current world,
//                  repeating it with the same Id until it is offered
//   host -> guest  campaign_wait {Stage, Reason}        the host can't offer its world yet
//   host -> guest  campaign_offer {Session, Manifest, GameId}   a checkpoint bundle: the guest's
//                  CampaignHostSession, the bundle manifest (base64) whose hash the session names,
//                  and the host's game session the guest's play binds to
//   host -> guest  chunk {Sha256, Name, Offset, Data}   the artifacts in order, Sha256 naming the
//                  offered manifest
//   host -> all    host_state {SessionId, Revision}     about every second while the host's session runs
//   guest -> host  play_request {JoinId, Binding}       the guest's composed play session
//   host -> guest  play_grant {PlayId, RemainingMs}     about every second while the host's game plays
//   host -> guest  play_deny {Reason}
//   host -> guest  story {Sequence, Canonical, Sha256}   the host's quest progress observed with the
//                  offered world, which the guest's game compares with its own once it plays
public sealed partial class LauncherController
{
    const int ChunkBytes = 48 * 1024;
    // Requests go to the host's session, everything else to the guest's run.
    readonly ConcurrentQueue<(ulong From, CampaignMessage Message)> _hostInbox = new(), _guestInbox = new();

    sealed record CampaignMessage(string Type)
    {
        public string? Id { get; init; }
        public CampaignHostSession? Session { get; init; }
        public string? Manifest { get; init; }
        public string? GameId { get; init; }
        public string? Sha256 { get; init; }
        public string? Name { get; init; }
        public long Offset { get; init; }
        public string? Data { get; init; }
        public string? SessionId { get; init; }
        public long Revision { get; init; }
        public string? JoinId { get; init; }
        public CampaignPlaySession? Binding { get; init; }
        public string? PlayId { get; init; }
        public long RemainingMs { get; init; }
        public string? Stage { get; init; }
        public string? Reason { get; init; }
        public long Sequence { get; init; }
        public string? Canonical { get; init; }
    }

    static readonly JsonSerializerOptions CampaignWire = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault };

    // Called for control messages that are JSON objects.
    void OnCampaignMessage(CSteamID from, string text)
    {
        CampaignMessage? message;
        try { message = JsonSerializer.Deserialize<CampaignMessage>(text, CampaignWire); }
        catch (JsonException ex) { Log.Write($"[campaign] Unreadable message from {from}: {ex.Message}"); return; }
        if (message is null) return;
        (message.Type is "campaign_request" or "play_request" ? _hostInbox : _guestInbox).Enqueue((from.m_SteamID, message));
    }

    bool SendCampaign(ulong to, CampaignMessage message)
    {
        lock (_gate)
            return _steam != null && Send(new CSteamID(to), ControlChannel, JsonSerializer.Serialize(message, CampaignWire), true);
    }

    /// <summary>
    /// What a hosted session serves its guests: one live export of the current world at a time,
    /// shared by every guest waiting when it is published, the sessions issued to them, and their
    /// play grants.
    /// </summary>
    sealed class GuestService(HostedCampaign hosted)
    {
        public HostedCampaign Hosted => hosted;
        // The host's game session, which each guest binds its play to.
        public readonly string GameId = Guid.NewGuid().ToString("N");
        // The guests waiting for the world, by their request, and the request each guest was last
        // offered a world for, so its repeats are not answered twice.
        public readonly Dictionary<ulong, string?> Waiting = new(), Answered = new();
        public readonly Dictionary<ulong, (CampaignHostSession Session, string? PlayId)> Admitted = new();
        public readonly CancellationTokenSource Stop = new();
        public Task<(CampaignCheckpointBundle Bundle, CampaignHostStoryObservation? Story)>? Export;
        public volatile CampaignExportStatus? ExportStatus;
        public CampaignHostProbe? PlayProbe;
        public long LastBeat;
    }

    GuestService? _serving;

    /// <summary>
    /// One turn of serving guests from the hosted session: answers campaign and play requests,
    /// offers a published export to the guests waiting for it, and about every second tells the
    /// guests the session still runs and grants play to the admitted ones while the host's game
    /// plays. hosted.Export is the export in progress, null when none is pending.
    /// </summary>
    partial void ServeHostedGuests(HostedCampaign hosted)
    {
        if (_serving?.Hosted != hosted)
        {
            _hostInbox.Clear();
            _serving = new GuestService(hosted);
        }
        var guests = _serving;
        var native = hosted.Observation;
        bool playing = native.State == "playing";
        var members = CurrentLobby().Members.Where(member => !member.IsSelf).Select(member => member.SteamId).ToHashSet();
        while (_hostInbox.TryDequeue(out var request))
        {
            if (!members.Contains(request.From)) continue;
            var message = request.Message;
            if (message.Type == "campaign_request")
            {
                if (guests.Answered.TryGetValue(request.From, out var answered) && answered == message.Id) continue;
                guests.Waiting[request.From] = message.Id;
                if (!playing)
                    SendCampaign(request.From, new CampaignMessage("campaign_wait")
                    { Stage = native.State, Reason = "The host's game is not in the world yet." });
            }
            else if (guests.Admitted.TryGetValue(request.From, out var admitted) && message.JoinId == admitted.Session.JoinId &&
                message.Binding is { } play && play.Host == admitted.Session && play.GameId == guests.GameId && play.PlayId is { Length: 32 })
                guests.Admitted[request.From] = admitted with { PlayId = play.PlayId };
            else SendCampaign(request.From, new CampaignMessage("play_deny") { Reason = "The host did not offer this session to you." });
        }
        foreach (ulong gone in guests.Waiting.Keys.Where(id => !members.Contains(id)).ToList()) guests.Waiting.Remove(gone);
        foreach (ulong gone in guests.Admitted.Keys.Where(id => !members.Contains(id)).ToList()) guests.Admitted.Remove(gone);
        if (guests.Export is { IsCompleted: true } export)
        {
            guests.Export = null;
            if (export.IsCompletedSuccessfully)
            {
                foreach (var (guest, requested) in guests.Waiting)
                    if (Offer(guests, guest, export.Result.Bundle, export.Result.Story)) guests.Answered[guest] = requested;
                guests.Waiting.Clear();
            }
        }
        if (guests.Export is null && guests.Waiting.Count > 0)
        {
            guests.ExportStatus = new CampaignExportStatus("preparing");
            guests.Export = Task.Run(() => ExportLiveCheckpoint(guests, guests.Stop.Token));
        }
        if (Stopwatch.GetElapsedTime(guests.LastBeat).TotalSeconds >= 1)
        {
            guests.LastBeat = Stopwatch.GetTimestamp();
            foreach (ulong member in members)
                SendCampaign(member, new CampaignMessage("host_state") { SessionId = hosted.SessionId, Revision = hosted.Revision });
            Grant(guests, playing);
        }
        hosted.Export = guests.Export is null ? null : guests.ExportStatus;
    }

    // The hosted session ended: the export in progress stops and no grant is sent any more, so the
    // guests' play permits lapse.
    partial void StopServingHostedGuests(HostedCampaign hosted)
    {
        if (_serving?.Hosted != hosted) return;
        _serving.Stop.Cancel();
        _serving = null;
    }

    // Grants play to the admitted guests while a fresh presence probe finds the host's game playing:
    // each second's probe, answered within its window, grants the longest play time, three seconds.
    void Grant(GuestService guests, bool playing)
    {
        if (!playing || !guests.Admitted.Values.Any(admitted => admitted.PlayId != null)) { guests.PlayProbe = null; return; }
        var probe = guests.PlayProbe;
        if (probe != null && probe.IsPlaying())
        {
            foreach (var (guest, admitted) in guests.Admitted)
                if (admitted.PlayId != null)
                    SendCampaign(guest, new CampaignMessage("play_grant") { PlayId = admitted.PlayId, RemainingMs = 3000 });
        }
        try { guests.PlayProbe = guests.Hosted.Store.BeginCampaignPlayHostProbe(guests.Hosted.CharacterId, guests.Hosted.Nonce); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or JsonException)
        {
            guests.PlayProbe = null;
            Log.Write("[campaign] Host presence probe failed: " + ex.Message);
        }
    }

    // Issues the guest its session for the published bundle and sends the bundle: the offer, then
    // each artifact in chunks, then the host's story observed with it. False when the guest could
    // not be reached.
    bool Offer(GuestService guests, ulong guest, CampaignCheckpointBundle bundle, CampaignHostStoryObservation? story)
    {
        var hosted = guests.Hosted;
        var session = new CampaignHostSession(hosted.LobbyId.ToString(), hosted.OwnerSteamId, guest.ToString(),
            hosted.SessionId, Guid.NewGuid().ToString("N"), hosted.CampaignId,
            bundle.Manifest.GetProperty("Revision").GetInt64(), bundle.ManifestSha256);
        var names = CampaignCheckpointBundle.ArtifactNames(bundle.Manifest);
        var artifacts = names.Select(name => (Name: name, Bytes: bundle.ReadArtifact(name))).ToList();
        Log.Write($"[campaign] Offering revision {session.Revision} to {guest}.");
        if (!SendCampaign(guest, new CampaignMessage("campaign_offer")
            {
                Session = session, Manifest = Convert.ToBase64String(bundle.ReadManifest()), GameId = guests.GameId
            })) return false;
        guests.Admitted[guest] = (session, null);
        foreach (var (name, bytes) in artifacts)
            for (int offset = 0; offset < bytes.Length; offset += ChunkBytes)
                if (!SendCampaign(guest, new CampaignMessage("chunk")
                    {
                        Sha256 = session.SnapshotSha256, Name = name, Offset = offset,
                        Data = Convert.ToBase64String(bytes, offset, Math.Min(ChunkBytes, bytes.Length - offset))
                    })) return false;
        return story is null ||
            SendCampaign(guest, new CampaignMessage("story") { Sequence = story.Sequence, Canonical = story.Canonical, Sha256 = story.CanonicalSha256 });
    }

    // A live checkpoint of the host's current world: while the host's game plays, an export is
    // prepared and activated under its permit, the saves are copied when the game says they are
    // ready, and the captured checkpoint is published, bound to the host's quest story as the game
    // observes it then. A try that fails is retried with a new export, its error shown meanwhile.
    async Task<(CampaignCheckpointBundle, CampaignHostStoryObservation?)> ExportLiveCheckpoint(GuestService guests, CancellationToken token)
    {
        var hosted = guests.Hosted;
        var store = hosted.Store;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var lease = store.AcquireLiveHostExportLease();
                var presence = store.BeginCampaignExportHostProbe(hosted.CharacterId, hosted.Nonce);
                while (!presence.IsPlaying() && presence.RemainingMilliseconds > 0) await Task.Delay(100, token);
                if (!presence.IsPlaying())
                {
                    guests.ExportStatus = new CampaignExportStatus("waiting_for_host");
                    await Task.Delay(1000, token);
                    continue;
                }
                guests.ExportStatus = new CampaignExportStatus("preparing");
                long revision = store.NextLiveHostCheckpointRevision(hosted.CampaignId, hosted.Revision);
                var request = store.PrepareLiveHostCheckpoint(presence, new HostCheckpointAuthority(hosted.LobbyId.ToString(),
                    hosted.OwnerSteamId, hosted.SessionId, hosted.CampaignId, revision), Log.Write);
                string id = request.GetProperty("Id").GetString()!;
                var permit = store.CreateLiveHostCheckpointPermitWriter(id);
                try
                {
                    permit.Write(true, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 5);
                    store.ActivateLiveHostCheckpoint(id);
                    guests.ExportStatus = new CampaignExportStatus("copying");
                    string directory = Path.Combine(store.LiveHostExportsDirectory, id);
                    var started = Stopwatch.GetTimestamp();
                    long refreshed = started;
                    while (!File.Exists(Path.Combine(directory, "completion.json")))
                    {
                        if (File.Exists(Path.Combine(directory, "failure.json"))) throw store.ReadLiveHostCheckpointFailure(id);
                        if (Stopwatch.GetElapsedTime(started).TotalSeconds > 30)
                            throw new TimeoutException("The host's game did not finish saving the campaign checkpoint.");
                        if (Stopwatch.GetElapsedTime(refreshed).TotalSeconds >= 1)
                        {
                            permit.Write(true, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 5);
                            refreshed = Stopwatch.GetTimestamp();
                        }
                        store.CopyLiveHostCheckpoint(id);
                        await Task.Delay(100, token);
                    }
                    guests.ExportStatus = new CampaignExportStatus("publishing");
                    store.GetCapturedLiveHostCheckpoint(id);
                    var bundle = store.PublishLiveHostCheckpoint(id);
                    Log.Write($"[campaign] Published revision {revision} of the live campaign for guests.");
                    var binding = store.BindLiveHostCheckpoint(id, bundle);
                    using var storyLease = store.AcquireCampaignHostStoryLease();
                    var probe = store.BeginCampaignHostStoryProbe(binding, () => presence);
                    CampaignHostStoryObservation? story = null;
                    while (story is null && probe.RemainingMilliseconds > 0)
                    {
                        await Task.Delay(100, token);
                        story = probe.Read();
                    }
                    return (bundle, story);
                }
                finally
                {
                    store.DeactivateLiveHostCheckpoint(id);
                    permit.Write(false, 0);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or JsonException or TimeoutException)
            {
                Log.Write("[campaign] The campaign download could not be prepared yet: " + ex.Message);
                guests.ExportStatus = new CampaignExportStatus("preparing", ex.Message);
                await Task.Delay(1000, token);
            }
        }
    }

    LobbySnapshot CurrentLobby()
    {
        lock (_gate) return ReadLobby();
    }
}
