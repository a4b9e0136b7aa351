using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using DD2CoopLauncher.Core;
using Rensania;

namespace DD2CoopLauncher;

// Joining the campaign the lobby's host is playing: the host's current world is downloaded, the
// selected character is composed with it in a game started for the capture (the same composition
// as the host's, under the session the host issued), and that game then plays the host's session
// for as long as the host grants it; after it closes, the character's progress is kept.
public sealed partial class LauncherController
{
    // How long the host may stay silent before its session counts as ended.
    static readonly TimeSpan HostSilence = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Runs one guest session, reporting checking_selection, discovering_campaign,
    /// downloading_campaign (with Download), preparing_sources, composing (with Composition),
    /// publishing_arrival, preparing_play, requesting_play, preparing_launch, launching, starting,
    /// playing, at_title, disconnected (the host left or stopped granting play) or failed (with
    /// Native.Error), then closing once the game has closed. A failure before the game runs throws
    /// with its message; a composition failure is reported as Composition failed and thrown.
    /// Cancellation returns at once without waiting for the game; the session's recovery record
    /// stays, so RecoverCampaignSaves keeps its saves later.
    /// </summary>
    public Task<SelectedCampaignGuestResult> RunSelectedCampaignGuestAsync(InstallPaths paths, string characterId, string campaignName,
        PayloadManifest? payload, IProgress<SelectedCampaignGuestStatus> progress, CancellationToken token)
        => Task.Run(() => JoinCampaignAsync(paths, characterId, campaignName, payload, progress, token), token);

    async Task<SelectedCampaignGuestResult> JoinCampaignAsync(InstallPaths paths, string characterId, string campaignName,
        PayloadManifest? payload, IProgress<SelectedCampaignGuestStatus> progress, CancellationToken token)
    {
        void Report(string state, CampaignAdoptionWorkflowStatus? composition = null, CampaignDownloadStatus? download = null,
            ManagedCampaignObservation? native = null) => progress.Report(new SelectedCampaignGuestStatus(state, composition, download, native));

        Report("checking_selection");
        var store = CampaignStore(paths, characterId, out ulong self);
        string guest = self.ToString();
        var lobby = CurrentLobby();
        if (!lobby.InLobby || lobby.MySlot <= 0) throw new InvalidOperationException("Join the host's lobby before joining the campaign.");
        var host = lobby.Members[0];
        string? build = lobby.Members[lobby.MySlot].Version;
        if (host.Version != build)
            throw new InvalidOperationException($"Your co-op build ({build ?? "unknown"}) differs from the host's ({host.Version ?? "unknown"}). Use the same build as the host to join.");
        SaveProfiles.RequireGameClosed();
        if (store.HasPendingCampaignSaveRecovery)
            Log.Write($"[campaign] Recovered an earlier session first: {(store.RecoverCampaignSaves(guest) ? "its saves were kept" : "nothing to keep")}.");
        EnableCoop(store, paths, payload);
        var link = new HostLink(this, host.SteamId, lobby.LobbyId);
        _guestInbox.Clear();

        Report("discovering_campaign");
        // Until the host hosts, its launcher is silent; the host's stage in the lobby says why.
        var offer = await link.Next(message => message.Type == "campaign_offer",
            () => SendCampaign(host.SteamId, new CampaignMessage("campaign_request") { Id = link.Join }), token, quiet: true);
        var session = offer.Session!;
        if (session.GuestSteamId != guest || session.HostSteamId != host.SteamId.ToString() || session.LobbyId != lobby.LobbyId.ToString())
            throw new InvalidOperationException("The host's campaign offer was made for another player or lobby.");
        // The offered session names the manifest's hash: the manifest, and through it every file, is checked against it.
        byte[] manifestBytes = Convert.FromBase64String(offer.Manifest ?? "");
        var manifest = CampaignCheckpointBundle.InspectManifest(manifestBytes, session.SnapshotSha256);
        var files = await DownloadAsync(link, session.SnapshotSha256, manifest, download => Report("downloading_campaign", download: download), token);
        var bundle = store.PublishReceivedCampaignCheckpoint(manifestBytes, session.SnapshotSha256, files);
        Log.Write($"[campaign] Received revision {session.Revision} of the host's campaign ({files.Values.Sum(file => (long)file.Length)} bytes).");

        Report("preparing_sources");
        var candidate = store.StageCampaignCheckpoint(characterId, bundle, campaignName, guest).Id!;
        store.PrepareCampaignSources(candidate, guest);
        store.PrepareCampaignCapture(candidate, store.CharacterSourceCheckpoint(candidate, 4));
        token.ThrowIfCancellationRequested();

        Report("composing", new("launching_game"));
        var started = store.StartCampaignCapture(candidate, session);
        Log.Write($"[campaign] Started DD2 to join the host's campaign (process {started.Process.ProcessIdentity}).");
        using var process = started.Process;
        JsonElement arrival;
        // The capture is permitted only while the host's session runs: its end cancels the composition.
        using (var hostEnded = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            using var watch = new Timer(_ =>
            {
                try
                {
                    link.Drain();
                    if (!link.Alive()) hostEnded.Cancel();
                }
                // A last tick may come after the composition ended.
                catch (ObjectDisposedException) { }
            }, null, CampaignPoll, CampaignPoll);
            try { arrival = await ComposeAsync(store, candidate, process, composition => Report("composing", composition), hostEnded.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                const string ended = "The host's session ended before the campaign was ready.";
                Report("composing", new("failed", ended));
                throw new InvalidOperationException(ended);
            }
        }

        Report("publishing_arrival");
        string campaignId = store.PublishLiveCampaignAdoption(candidate, campaignName, process, arrival).GetProperty("Id").GetString()!;

        Report("preparing_play");
        var play = new CampaignPlaySession(session, Guid.NewGuid().ToString("N"), offer.GameId ?? "");
        store.PrepareLiveManagedCampaignSession(campaignId, play, process);
        var publisher = store.CreateManagedCampaignPlayPermitWriter(play.PlayId);

        Report("requesting_play");
        link.PlayId = play.PlayId;
        await link.Next(_ => link.GrantRemaining() > 0,
            () => SendCampaign(host.SteamId, new CampaignMessage("play_request") { JoinId = session.JoinId, Binding = play }), token);

        Report("preparing_launch");
        // Play is authorized for what is left of the host's last grant.
        CampaignPlayAuthorization Authorize() => CampaignPlayAuthorization.Observe(play, link.GrantRemaining);
        var runtime = store.ActivateLiveManagedCampaign(play.PlayId, publisher, Authorize, process, started.Routing).Runtime;
        var permit = new CampaignHeartbeat(() => publisher.Write(Authorize()), publisher.Revoke);
        Log.Write($"[campaign] Joined the host's session {session.SessionId} as play {play.PlayId}.");

        string claim = Path.Combine(store.CampaignSessionsDirectory, play.PlayId, "claim.json");
        // Once the host's session ended or the game failed, the play permit has lapsed.
        bool lapsed = false, compared = false;
        string? error = null;
        ManagedCampaignObservation? reported = null;
        try
        {
            while (!process.HasExited)
            {
                token.ThrowIfCancellationRequested();
                link.Drain();
                if (!lapsed && (permit.Failure != null || !link.Alive()))
                {
                    // The host left or stopped granting play: the play permit lapses.
                    lapsed = true;
                    permit.Dispose();
                    Log.Write("[campaign] The host's session ended; save and close the game.");
                    Report("disconnected");
                }
                if (!lapsed)
                {
                    if (ObserveSession(runtime, process) is not { } native) break;
                    if (native.State == "failed")
                    {
                        lapsed = true;
                        error = native.Error ?? "The game reported a failure.";
                        permit.Dispose();
                        Report("failed", native: Failed(error));
                    }
                    else if (reported is null || !SameNative(reported, native))
                    {
                        reported = native;
                        if (native is { State: "playing", GameLoading: false } && link.Story is { } story && !compared)
                        {
                            compared = true;
                            await CompareStoryAsync(store, candidate, session, runtime, link, story, () => !lapsed, token);
                        }
                        Report(native.State != "starting" ? native.State : File.Exists(claim) ? "starting" : "launching", native: native);
                    }
                }
                await Task.Delay(CampaignPoll, token);
            }
        }
        catch (OperationCanceledException)
        {
            permit.Dispose();
            Log.Write($"[campaign] Guest session {play.PlayId} cancelled; its saves are kept once DD2 closes.");
            throw;
        }
        permit.Dispose();

        Report("closing");
        bool published = await CloseSessionAsync(store, play.PlayId, runtime, process, error, () => store.PublishManagedCharacterCheckpoint(play.PlayId));
        Log.Write($"[campaign] Guest session {play.PlayId} closed; {(published ? "the character's progress was saved" : "no new character checkpoint")}.");
        return new SelectedCampaignGuestResult(published);
    }

    // Quest progress comes from the host: once the guest's game plays, it compares the host's story
    // with the one the campaign was composed from and takes over the host's progress. The host's
    // grants are kept up meanwhile; a comparison that does not come to an end is only logged.
    async Task CompareStoryAsync(SaveProfiles store, string candidate, CampaignHostSession session, ManagedCampaignRuntime runtime,
        HostLink link, string host, Func<bool> active, CancellationToken token)
    {
        try
        {
            string baseline = store.GetCampaignAdoptionStory(candidate, session.SnapshotSha256).GetProperty("Canonical").GetString()!;
            using var lease = runtime.AcquireStoryLease();
            using var probe = runtime.BeginStoryComparison(baseline, host, active);
            ManagedCampaignStoryObservation? seen = null;
            while (seen is null && probe.RemainingMilliseconds > 0)
            {
                await Task.Delay(CampaignPoll, token);
                link.Drain();
                seen = probe.Read();
            }
            Log.Write(seen is null ? "[campaign] The game did not compare the host's quest progress."
                : $"[campaign] Quest progress from the host: {seen.Comparison.GetProperty("counts")}.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or JsonException)
        {
            Log.Write("[campaign] The host's quest progress could not be compared: " + ex.Message);
        }
    }

    // Receives the offered artifacts, each checked against the manifest as it completes, reporting
    // the bytes received; the host leaving or going silent ends the download.
    async Task<Dictionary<string, byte[]>> DownloadAsync(HostLink link, string manifestSha256, JsonElement manifest,
        Action<CampaignDownloadStatus> report, CancellationToken token)
    {
        var sizes = CampaignCheckpointBundle.ArtifactNames(manifest)
            .ToDictionary(name => name, name => CampaignCheckpointBundle.ArtifactFingerprint(manifest, name).GetProperty("Bytes").GetInt64());
        var files = sizes.Keys.ToDictionary(name => name, _ => new MemoryStream());
        long total = sizes.Values.Sum(), received = 0;
        report(new(0, total));
        while (received < total)
        {
            var chunk = await link.Next(message => message.Type == "chunk" && message.Sha256 == manifestSha256, null, token);
            var data = Convert.FromBase64String(chunk.Data ?? "");
            if (chunk.Name is null || !files.TryGetValue(chunk.Name, out var file) || chunk.Offset != file.Length ||
                file.Length + data.Length > sizes[chunk.Name])
                throw new InvalidDataException("The host sent a campaign file out of order.");
            file.Write(data);
            received += data.Length;
            report(new(received, total));
        }
        return files.ToDictionary(file => file.Key, file => file.Value.ToArray());
    }

    /// <summary>
    /// The guest's view of the host: the host's messages as they arrive, when its session last said
    /// it runs, and the last play grant for this guest's play.
    /// </summary>
    sealed class HostLink(LauncherController controller, ulong host, ulong lobby)
    {
        readonly object _gate = new();
        long _heard = Stopwatch.GetTimestamp(), _granted;
        long _grantMs;
        public string? PlayId;
        // The host's quest progress, as observed with the offered world.
        public volatile string? Story;
        // This join attempt, which names its campaign request.
        public readonly string Join = Guid.NewGuid().ToString("N");

        // The host's messages taken but not yet waited for, in order.
        readonly ConcurrentQueue<CampaignMessage> _rest = new();

        // Takes the waiting messages, keeping the session's heartbeat and the grants; the rest wait for Next.
        public void Drain()
        {
            while (controller._guestInbox.TryDequeue(out var item))
            {
                if (item.From != host) continue;
                lock (_gate)
                {
                    _heard = Stopwatch.GetTimestamp();
                    if (item.Message.Type == "play_grant" && item.Message.PlayId == PlayId && PlayId != null)
                        (_granted, _grantMs) = (_heard, Math.Min(3000, item.Message.RemainingMs));
                }
                if (item.Message.Type == "story") Story = item.Message.Canonical;
                else if (item.Message.Type is not ("host_state" or "play_grant")) _rest.Enqueue(item.Message);
            }
        }

        /// <summary>What is left of the last grant, in milliseconds; 0 when none is current.</summary>
        public long GrantRemaining()
        {
            lock (_gate)
                return _granted == 0 ? 0 : Math.Max(0, _grantMs - (long)Stopwatch.GetElapsedTime(_granted).TotalMilliseconds);
        }

        /// <summary>
        /// The host is still the lobby's host and, unless quiet, its launcher has spoken recently.
        /// </summary>
        public bool Alive(bool quiet = false)
        {
            var current = controller.CurrentLobby();
            lock (_gate)
                return current.LobbyId == lobby && current.Members.Count > 0 && current.Members[0].SteamId == host &&
                    (quiet || Stopwatch.GetElapsedTime(_heard) < HostSilence);
        }

        /// <summary>
        /// Waits for the host's next message that matches, asking again every three seconds when
        /// ask is given. After each look match also sees an empty message, so a condition on the
        /// link (a current grant) can end the wait. A refusal, or the host leaving (or, unless
        /// quiet, going silent), ends the wait with an error.
        /// </summary>
        public async Task<CampaignMessage> Next(Func<CampaignMessage, bool> match, Action? ask, CancellationToken token, bool quiet = false)
        {
            long asked = 0;
            var none = new CampaignMessage("");
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (ask != null && (asked == 0 || Stopwatch.GetElapsedTime(asked).TotalSeconds >= 3))
                {
                    ask();
                    asked = Stopwatch.GetTimestamp();
                }
                Drain();
                while (_rest.TryDequeue(out var message))
                {
                    if (message.Type == "play_deny") throw new InvalidOperationException("The host refused the join: " + message.Reason);
                    if (match(message)) return message;
                }
                if (match(none)) return none;
                if (!Alive(quiet)) throw new InvalidOperationException("The host left or stopped answering.");
                await Task.Delay(CampaignPoll, token);
            }
        }
    }
}
