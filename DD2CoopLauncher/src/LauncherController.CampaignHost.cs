using System.Text.Json;
using DD2CoopLauncher.App.Services;
using DD2CoopLauncher.Core;
using Rensania;

namespace DD2CoopLauncher;

// Hosting the player's own campaign in the lobby this player owns: the selected character is
// composed with the campaign's world in a game started for the capture, which the player enters
// with Continue DD2gether at the title; the same game then plays the campaign session, and after
// it closes the session's saves become the campaign's next checkpoint.
public sealed partial class LauncherController
{
    static readonly TimeSpan CampaignPoll = TimeSpan.FromMilliseconds(200);
    // Permits and the owner's play authorization are refreshed this often; each lives a few seconds.
    internal static readonly TimeSpan PermitInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Runs one hosting session, reporting checking_selection, preparing_sources, composing (with
    /// Composition), preparing_play, reserving_lobby, starting_game, hosting (with Hosting),
    /// closing_game and closed. A failure before the game runs throws with its message; a
    /// composition failure is reported as Composition failed and thrown; a failure of the running
    /// session is reported as closing_game with Hosting.Native.Error until the game closes.
    /// Cancellation returns at once without waiting for the game: the permits are revoked and the
    /// session's recovery record stays, so RecoverCampaignSaves publishes its saves later.
    /// </summary>
    public Task<SelectedCampaignHostResult> RunSelectedCampaignHostAsync(InstallPaths paths, string characterId, string campaignId,
        string campaignName, PayloadManifest? payload, IProgress<SelectedCampaignHostStatus> progress, CancellationToken token)
        => Task.Run(() => HostCampaignAsync(paths, characterId, campaignId, campaignName, payload, progress, token), token);

    async Task<SelectedCampaignHostResult> HostCampaignAsync(InstallPaths paths, string characterId, string campaignId,
        string campaignName, PayloadManifest? payload, IProgress<SelectedCampaignHostStatus> progress, CancellationToken token)
    {
        void Report(string state, CampaignAdoptionWorkflowStatus? composition = null, CampaignHostingStatus? hosting = null)
            => progress.Report(new SelectedCampaignHostStatus(state, composition, hosting));

        Report("checking_selection");
        var store = CampaignStore(paths, characterId, out ulong self);
        string owner = self.ToString();
        if (!store.OwnedCampaigns(owner).Any(campaign => campaign.GetProperty("Id").GetString() == campaignId))
            throw new InvalidOperationException("The selected campaign is not one of this Steam account's campaigns.");
        if (HostedLobby() is null) throw new InvalidOperationException("Host a lobby before starting the campaign.");
        SaveProfiles.RequireGameClosed();
        // Saves an interrupted session left behind are published before another session starts.
        if (store.HasPendingCampaignSaveRecovery || store.HasPendingOwnedPublication)
            Log.Write($"[campaign] Recovered an earlier session first: {(store.RecoverCampaignSaves(owner) ? "its saves were published" : "nothing to publish")}.");
        EnableCoop(store, paths, payload);
        token.ThrowIfCancellationRequested();

        Report("preparing_sources");
        var candidate = store.StageOwnedCampaignCharacter(characterId, campaignId, owner, campaignName).Id;
        store.PrepareCampaignSources(candidate, owner);
        store.PrepareCampaignCapture(candidate, store.CharacterSourceCheckpoint(candidate, 4));
        var binding = store.PrepareOwnedCampaignCaptureBinding(candidate, owner);
        token.ThrowIfCancellationRequested();

        Report("composing", new("launching_game"));
        var started = store.StartCampaignCapture(candidate, null, binding);
        Log.Write($"[campaign] Started DD2 for the composition of {campaignName} (process {started.Process.ProcessIdentity}).");
        // Until the session owns it, the game goes down with this run: disposing the worker closes it.
        using var process = started.Process;
        var arrival = await ComposeAsync(store, candidate, process, composition => Report("composing", composition), token);

        // From here the session runs in the game the composition left in the world.
        string sessionId = Guid.NewGuid().ToString("N");
        ManagedCampaignRuntime runtime;
        OwnedCampaignPlayPermitWriter publisher;
        ulong lobby;
        CampaignHeartbeat permit;
        try
        {
            Report("preparing_play");
            store.PrepareLiveOwnedCampaignSession(candidate, binding, sessionId, process, arrival);
            publisher = store.CreateOwnedCampaignPlayPermitWriter(sessionId, owner);

            Report("reserving_lobby");
            // The session belongs to the lobby this player owns now; losing it ends the owner's authority.
            lobby = HostedLobby() ?? throw new InvalidOperationException("This player no longer hosts the lobby.");
            var play = new OwnedCampaignPlaySession(sessionId, process.Nonce, owner);
            bool IsCurrentOwner() => !token.IsCancellationRequested && SelfSteamId == self && HostedLobby() == lobby;
            OwnedCampaignPlayAuthorization Authorize() => OwnedCampaignPlayAuthorization.Observe(play, IsCurrentOwner);

            Report("starting_game");
            runtime = store.ActivateLiveOwnedCampaign(sessionId, publisher, Authorize, process, started.Routing).Runtime;
            permit = new CampaignHeartbeat(() => publisher.Write(Authorize()), publisher.Revoke);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Report("closing_game", hosting: new(Failed(ex.Message)));
            throw;
        }
        Log.Write($"[campaign] Hosting session {sessionId} of {campaignName} in lobby {lobby}.");

        var hosted = new HostedCampaign(store, owner, characterId, campaignId, lobby, sessionId, process.Nonce,
            binding.Revision, runtime, process);
        // Whatever ends the session, guests lose it and the owner's permit is revoked, once.
        void StopHosting()
        {
            permit.Dispose();
            StopServingHostedGuests(hosted);
        }
        string? error;
        try
        {
            error = await HostSessionAsync(hosted, permit, hosting => Report(hosting.Native?.State is "starting" ? "starting_game" : "hosting", hosting: hosting), token);
            StopHosting();
            if (!process.HasExited)
            {
                // The session is over while the game is still open: the player saves and closes it.
                Report("closing_game", hosting: new(error is null ? null : Failed(error)));
                while (!process.HasExited) await Task.Delay(CampaignPoll, token);
            }
        }
        catch (OperationCanceledException)
        {
            Log.Write($"[campaign] Hosting session {sessionId} cancelled; its saves are recovered once DD2 closes.");
            throw;
        }
        finally { StopHosting(); }

        Report("closed");
        bool published = await CloseSessionAsync(store, sessionId, runtime, process, error, () => store.PublishOwnedCampaignCheckpoint(sessionId, owner));
        Log.Write($"[campaign] Hosting session {sessionId} closed; {(published ? "a new campaign checkpoint was published" : "no new checkpoint")}.");
        return new SelectedCampaignHostResult(published);
    }

    // The composition in the running game: capture under a live permit, plan, hand off at the title
    // (the player selects Continue DD2gether), save the arrival and verify it.
    async Task<JsonElement> ComposeAsync(SaveProfiles store, string candidate, CampaignWorkerProcess process,
        Action<CampaignAdoptionWorkflowStatus> report, CancellationToken token)
    {
        string directory = store.GetProfileDirectory(candidate);
        var capturePermit = store.CreateCampaignCapturePermitWriter(candidate);
        // The capture is over either way when the composition ends; its permit is revoked for good.
        using var heartbeat = new CampaignHeartbeat(() => capturePermit.Write(true, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 5), () =>
        {
            try { capturePermit.Write(false, 0); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException) { Log.Write("[campaign] Capture permit revocation failed: " + ex.Message); }
        });
        // Waits for the game's next receipt; a failure the game records, a lost permit or a closed
        // game ends the composition.
        async Task<T> Await<T>(Func<T> read)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (heartbeat.Failure is { } lost) throw new InvalidOperationException("The composition lost its permit: " + lost.Message, lost);
                if (CompositionFailure(directory) is { } failure) throw new InvalidOperationException(failure);
                if (process.HasExited) throw new InvalidOperationException("DD2 closed before the campaign was ready.");
                try { return read(); }
                catch (FileNotFoundException) { }
                await Task.Delay(CampaignPoll, token);
            }
        }
        string Receipt(string path) => File.Exists(Path.Combine(directory, path)) ? path : throw new FileNotFoundException(path);
        try
        {
            report(new("capturing"));
            var captured = await Await(() => store.GetCapturedCampaignSources(candidate));
            report(new("planning"));
            store.PrepareCampaignRequest(candidate, new Dictionary<string, string>(), captured.CompletionSha256, captured);
            var request = await Await(() => store.GetPreparedCampaignRequest(candidate, captured));
            report(new("preparing_handoff"));
            store.PrepareCampaignHandoff(candidate, captured, request);
            store.ActivateCampaignHandoff(candidate, true, captured, request);
            report(new("waiting_for_continue"));
            await Await(() => Receipt(Path.Combine("handoff", "claim.json")));
            report(new("loading_world"));
            await Await(() => Receipt(Path.Combine("handoff", "observation.json")));
            store.PrepareCampaignArrival(candidate, captured, request);
            report(new("saving_arrival"));
            await Await(() => Receipt(Path.Combine("handoff", "arrival-completion.json")));
            report(new("verifying_arrival"));
            var arrival = store.GetSavedCampaignArrival(candidate, captured, request);
            report(new("awaiting_live_handoff"));
            return arrival;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            report(new("failed", ex.Message));
            throw;
        }
    }

    /// <summary>
    /// The hosting state: observes the session about five times a second and reports each change
    /// (Native from the session's observation, at_title included; Export as the guest side sets
    /// it), and serves guests on every tick. Returns when the session is over: null once the game
    /// closed or the owner's authority lapsed, else the error that ended it.
    /// </summary>
    async Task<string?> HostSessionAsync(HostedCampaign hosted, CampaignHeartbeat permit, Action<CampaignHostingStatus> report,
        CancellationToken token)
    {
        CampaignHostingStatus? reported = null;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (hosted.Process.HasExited) return null;
            if (permit.Failure is { } lapsed)
            {
                Log.Write("[campaign] The host's play authority ended: " + lapsed.Message);
                return null;
            }
            if (ObserveSession(hosted.Runtime, hosted.Process) is not { } native) return null;
            hosted.Observation = native;
            if (hosted.Observation.State == "failed") return hosted.Observation.Error ?? "The game reported a failure.";
            ServeHostedGuests(hosted);
            var status = new CampaignHostingStatus(hosted.Observation, hosted.Export);
            if (reported is null || !SameHosting(reported, status)) report(reported = status);
            await Task.Delay(CampaignPoll, token);
        }
    }

    // Serves guests from the running session on each hosting tick (campaign downloads, shown
    // through hosted.Export; play grants; relayed game traffic): the guest side implements it.
    partial void ServeHostedGuests(HostedCampaign hosted);

    // The hosted session has ended or was cancelled: guests are told and stop receiving grants.
    partial void StopServingHostedGuests(HostedCampaign hosted);

    static bool SameHosting(CampaignHostingStatus left, CampaignHostingStatus right) =>
        left.Export == right.Export && (left.Native, right.Native) is ({ } a, { } b) && SameNative(a, b);

    // The same reading of the session, as far as a report shows it.
    static bool SameNative(ManagedCampaignObservation a, ManagedCampaignObservation b) =>
        (a.State, a.Error, a.GameLoadId, a.GameLoading, a.Reason) == (b.State, b.Error, b.GameLoadId, b.GameLoading, b.Reason);

    static ManagedCampaignObservation Failed(string error) => new("failed", error, null, 0, true, null);

    // The session's observation now: a reading that fails counts as the session failing, unless the
    // game has closed meanwhile (null).
    static ManagedCampaignObservation? ObserveSession(ManagedCampaignRuntime runtime, CampaignWorkerProcess process)
    {
        try { return runtime.Observe(); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or JsonException)
        {
            return process.HasExited ? null : Failed(ex.Message);
        }
    }

    // Steam is running, the game folder is known and the character may play co-op: the save store,
    // and the signed-in account.
    SaveProfiles CampaignStore(InstallPaths paths, string characterId, out ulong self)
    {
        self = SelfSteamId;
        if (self == 0) throw new InvalidOperationException("Steam is not running. Start Steam, then try again.");
        if (paths.Dd2Root is null) throw new InvalidOperationException("Game folder not found — set it on the Files tab first.");
        var store = new SaveProfiles(paths.Dd2Root);
        if (store.Get(characterId).CoopRequirement is { } requirement) throw new InvalidOperationException(requirement);
        return store;
    }

    // Before the capture starts: the migration's routing is finished and the co-op mod enabled.
    static void EnableCoop(SaveProfiles store, InstallPaths paths, PayloadManifest? payload)
    {
        store.FinishMigrationRouting();
        using (store.AcquireLaunchLease())
        {
            var coop = CoopToggle.SetEnabled(paths, true, payload);
            if (!coop.Ok) throw new InvalidOperationException(coop.Message);
        }
    }

    // The session's game has closed: the closure is recorded, the save routing restored, the saved
    // checkpoint (if any) published and the recovery record completed. True when one was published.
    static async Task<bool> CloseSessionAsync(SaveProfiles store, string id, ManagedCampaignRuntime runtime,
        CampaignWorkerProcess process, string? error, Action publish)
    {
        await runtime.RecordClosedAsync(process, error);
        runtime.RestoreRouting();
        bool published = runtime.HasSavedCheckpoint;
        if (published) publish();
        store.CompleteCampaignSaveRecovery(id);
        return published;
    }

    // The lobby this player owns now, or null.
    ulong? HostedLobby()
    {
        lock (_gate) return IsOwner() ? _lobby.m_SteamID : null;
    }

    // The message of a failure the game recorded during the composition, or null.
    static string? CompositionFailure(string candidateDirectory)
    {
        foreach (var path in new[] { "capture/failure.json", "capture/request-failure.json", "handoff/failure.json", "handoff/arrival-failure.json" })
        {
            var file = Path.Combine(candidateDirectory, path);
            if (!File.Exists(file)) continue;
            try
            {
                using var failure = JsonDocument.Parse(File.ReadAllBytes(file));
                if (failure.RootElement.TryGetProperty("Error", out var error) && error.ValueKind == JsonValueKind.String)
                    return error.GetString();
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            return "The game could not prepare the campaign.";
        }
        return null;
    }
}

/// <summary>
/// A hosted campaign session while it runs: its store and owner, the lobby it is pinned to, the
/// session and its game, the campaign revision it started from, the last observation, and the
/// campaign download being prepared for a guest (Export, null while none is).
/// </summary>
sealed class HostedCampaign(SaveProfiles store, string ownerSteamId, string characterId, string campaignId,
    ulong lobbyId, string sessionId, string nonce, long revision, ManagedCampaignRuntime runtime, CampaignWorkerProcess process)
{
    public SaveProfiles Store { get; } = store;
    public string OwnerSteamId { get; } = ownerSteamId;
    public string CharacterId { get; } = characterId;
    public string CampaignId { get; } = campaignId;
    public ulong LobbyId { get; } = lobbyId;
    public string SessionId { get; } = sessionId;
    public string Nonce { get; } = nonce;
    public long Revision { get; } = revision;
    public ManagedCampaignRuntime Runtime { get; } = runtime;
    public CampaignWorkerProcess Process { get; } = process;
    public ManagedCampaignObservation Observation { get; set; } = new("starting", null, null, 0, true, null);
    public CampaignExportStatus? Export { get; set; }
}

/// <summary>Writes a permit about every second until disposed, which revokes it, once; the first
/// failure ends the writes and is kept.</summary>
sealed class CampaignHeartbeat : IDisposable
{
    readonly CancellationTokenSource _stop = new();
    readonly Action _revoke;
    volatile Exception? _failure;

    public CampaignHeartbeat(Action write, Action revoke)
    {
        _revoke = revoke;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    write();
                    await Task.Delay(LauncherController.PermitInterval, _stop.Token);
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            catch (Exception ex) { _failure = ex; }
        });
    }

    public Exception? Failure => _failure;

    public void Dispose()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _revoke();
    }
}
