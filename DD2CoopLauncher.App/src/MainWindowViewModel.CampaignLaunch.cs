/*
 * Starts and tracks a campaign session in which this player hosts or joins, or launches
 * singleplayer when co-op is switched off. The host and join paths capture their inputs on the UI
 * thread, then hand a delegate to BeginCampaignOperation. That method marks the campaign busy,
 * creates a cancellation source and runs the delegate through RunCampaignOperationAsync. The
 * runner turns cancellation and failures into status text. Its finally block clears the busy
 * state, updates a hosted lobby and re-runs the integrity check. LeaveCampaign cancels the running
 * operation, and FinishCampaignBeforeCloseAsync waits for it before it allows the window to close.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rensania;
using DD2CoopLauncher.App.Services;
using Rensania.UI;

namespace DD2CoopLauncher.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    private bool _campaignBusy;
    private bool _campaignPlaying;
    /// <summary>
    /// Set while the window is closing. It blocks new operations and campaign choice, and it makes
    /// progress handlers ignore late reports.
    /// </summary>
    private bool _closingCampaign;
    /// <summary>
    /// Bumped by campaign operations, renames and deletes so that an in-flight
    /// RefreshCampaignsAsync discards its list.
    /// </summary>
    private int _campaignListGeneration;
    private bool _campaignRecoveryBlocked;
    private bool _recoveringCampaignSaves;
    /// <summary>
    /// The last deferral reason that was logged. The same reason is logged once instead of on every
    /// refresh attempt.
    /// </summary>
    private string? _campaignRefreshDeferred;
    /// <summary>
    /// The cancellation source of the running operation, or null when none runs. Progress handlers
    /// compare its token with their own to ignore reports from an operation that has already ended.
    /// </summary>
    private CancellationTokenSource? _campaignStop;
    /// <summary>
    /// Stored so that FinishCampaignBeforeCloseAsync can await the running operation.
    /// </summary>
    private Task? _campaignTask;

    private void StartSelectedCampaign()
    {
        if (!CanLaunchCampaign) return;
        // With co-op switched off, the save manager's launch command starts the selected profile
        // in singleplayer instead of a session.
        if (CoopOff)
        {
            SaveManager.LaunchCommand.Execute(null);
            return;
        }
        // Slot 0 means this player hosts the lobby; any other slot joins.
        if (_mySlot == 0) StartCampaignHosting(); else StartCampaignJoining();
    }

    private void StartCampaignJoining()
    {
        if (!CanLaunchCampaign || _mySlot == 0) return;
        var paths = _paths ??= InstallPaths.Detect();
        var characterId = SelectedProfile!.Id;
        var characterName = SelectedProfile.Name;
        Log.Write($"[campaign] Joining with Character Profile {JsonSerializer.Serialize(characterName)} " +
                  $"({characterId}), source slot {SelectedProfile.SourceSlot}.");
        // The payload, mod item and sync flag are copied into locals before the async work. An
        // integrity check that replaces those fields meanwhile then does not change this run.
        var payload = _payload; var mod = _coopModItem; var sync = AutoSyncOnLaunch;
        BeginCampaignOperation(async token =>
        {
            ProfileStatus = "Checking co-op files…";
            await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                // The launch lease is held only while the files are checked and repaired. It is
                // released when the lambda ends, before the session starts.
                using var _ = new SaveProfiles(paths.Dd2Root).AcquireLaunchLease();
                if (sync && mod is not null && mod.CanRepair)
                {
                    var repair = IntegrityRepairer.Repair(mod);
                    // A failed repair aborts the launch. The IOException reaches
                    // RunCampaignOperationAsync, which shows its message.
                    if (!repair.Ok) throw new IOException(repair.Message);
                }
            }, token);
            // Created after the await resumed on the UI thread, so Progress posts each report back
            // to that thread.
            var progress = new Progress<SelectedCampaignGuestStatus>(status =>
            {
                // Ignores reports that arrive after the operation ended or was cancelled, while
                // the window is closing, or after a newer operation replaced the cancellation
                // source.
                if (!CampaignBusy || _closingCampaign || token.IsCancellationRequested || _campaignStop?.Token != token) return;
                // The co-op state is re-read from disk only on the transition into "playing", not
                // on every report.
                if (status.State == "playing" && !_campaignPlaying) ApplyCoopState(CoopToggle.Detect(paths, payload));
                // Raises CampaignPreparing, because that property is derived from
                // _campaignPlaying.
                SetField(ref _campaignPlaying, status.State == "playing", nameof(CampaignPreparing));
                UpdateGuestCampaignProgress(status, characterName);
            });
            var result = await _ctrl.RunSelectedCampaignGuestAsync(
                paths, characterId, "Shared campaign", payload, progress, token);
            // The closing message depends on whether the guest run reports that a personal capture
            // is available.
            ProfileStatus = result.PersonalCaptureAvailable
                ? "Character progress saved. The shared campaign session is closed."
                : "The session closed without a new checkpoint. Your previous saved progress is retained.";
            SetCampaignProgress(new CampaignProgressView("closed", "Session closed", ProfileStatus, "", "", false));
        });
    }

    private void StartCampaignHosting()
    {
        if (!CanLaunchCampaign || _mySlot != 0) return;
        var paths = _paths ??= InstallPaths.Detect();
        var characterId = SelectedProfile!.Id;
        var characterName = SelectedProfile.Name;
        var campaign = SelectedCampaign!;
        Log.Write($"[campaign] Hosting: character={JsonSerializer.Serialize(characterName)} ({characterId}), " +
                  $"source slot={SelectedProfile.SourceSlot}; campaign={JsonSerializer.Serialize(campaign.Name)} ({campaign.Id}).");
        // Announces the campaign name to the lobby before the work starts. The finally block in
        // RunCampaignOperationAsync later reports the stage as "error" or "waiting".
        _ctrl.UpdateHostedLobby(campaign.Name, true, null);
        var payload = _payload; var mod = _coopModItem; var sync = AutoSyncOnLaunch;
        BeginCampaignOperation(async token =>
        {
            ProfileStatus = "Checking co-op files…";
            await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                using var _ = new SaveProfiles(paths.Dd2Root).AcquireLaunchLease();
                if (sync && mod is not null && mod.CanRepair)
                {
                    var repair = IntegrityRepairer.Repair(mod);
                    if (!repair.Ok) throw new IOException(repair.Message);
                }
            }, token);
            var progress = new Progress<SelectedCampaignHostStatus>(status =>
            {
                if (!CampaignBusy || _closingCampaign || token.IsCancellationRequested || _campaignStop?.Token != token) return;
                // The same pattern as the guest path, with "hosting" as the running state.
                if (status.State == "hosting" && !_campaignPlaying) ApplyCoopState(CoopToggle.Detect(paths, payload));
                SetField(ref _campaignPlaying, status.State == "hosting", nameof(CampaignPreparing));
                UpdateLocalHostProgress(status, campaign.Name, characterName);
            });
            var result = await _ctrl.RunSelectedCampaignHostAsync(
                paths, characterId, campaign.Id, campaign.Name, payload, progress, token);
            ProfileStatus = result.CheckpointAvailable
                ? "Campaign and character progress saved. The session is closed."
                : "The session closed without a new checkpoint. Your previous saved progress is retained.";
            SetCampaignProgress(new CampaignProgressView("closed", "Session closed", ProfileStatus, "", "", false));
        });
    }

    private void BeginCampaignOperation(Func<CancellationToken, Task> work)
    {
        // Returns silently while another operation runs, while profiles can't be managed, or while
        // closing. Callers get no signal that nothing started.
        if (CampaignBusy || !CanManageProfiles || _closingCampaign) return;
        // Makes any RefreshCampaignsAsync that is still loading discard its result instead of
        // rebuilding the campaign list during the operation.
        _campaignListGeneration++;
        _campaignStop = new CancellationTokenSource();
        _campaignPlaying = false;
        // The backing fields are written directly. NotifyCampaignAvailability below raises the
        // dependent notifications once.
        _campaignBusy = true;
        // Clearing the published stage lets the first host report of this session reach the lobby
        // even if its stage equals the last one sent before.
        _publishedHostStage = null;
        _campaignStageTime.Restart();
        SetCampaignProgress(new CampaignProgressView("files", "Preparing to start",
            "Checking the installed co-op files before starting DD2.", "", "", true));
        ProfileBusy = true; NotifyCampaignAvailability();
        _campaignTask = RunCampaignOperationAsync(work, _campaignStop);
    }

    private async Task RunCampaignOperationAsync(Func<CancellationToken, Task> work, CancellationTokenSource stop)
    {
        // Yields first, so that BeginCampaignOperation returns and stores _campaignTask before any
        // part of the work runs.
        await Task.Yield();
        try { await work(stop.Token); }
        catch (OperationCanceledException)
        {
            ProfileStatus = "Campaign preparation cancelled. Previous saved progress is retained.";
            SetCampaignProgress(new CampaignProgressView("cancelled", "Preparation cancelled", ProfileStatus, "", "", false));
        }
        catch (Exception ex)
        {
            // The suffix depends on whether the game process is running at the moment the failure
            // is handled.
            ProfileStatus = ex.Message + (SaveProfiles.GameRunning()
                ? " DD2 has been left open. The failed attempt remains isolated from your saved progress."
                : " Your previous saved progress is retained.");
            Log.Write("[campaign] " + ex);
            SetCampaignProgress(CampaignProgressView.Failed(ex.Message));
        }
        finally
        {
            // Only the host updates its lobby. The stage becomes "error" when the current progress
            // view has stage "failed", and "waiting" otherwise.
            if (_mySlot == 0) _ctrl.UpdateHostedLobby(SelectedCampaign?.Name, false, _campaignProgress?.Stage == "failed" ? "error" : "waiting");
            _campaignBusy = false; ProfileBusy = false;
            // Cleared before the source is disposed, so progress handlers comparing tokens see
            // null and drop late reports.
            _campaignStop = null;
            stop.Dispose();
            _campaignStageTimer.Stop();
            NotifyCampaignAvailability(); RunIntegrityCheck();
        }
    }

    private void LeaveCampaign()
    {
        // Leaves the lobby through the controller, then cancels any running operation. A session
        // that is still running shows the disconnect message while its task winds down.
        _ctrl.Leave();
        _campaignStop?.Cancel();
        SetField(ref _campaignPlaying, false, nameof(CampaignPreparing));
        if (CampaignBusy)
            ProfileStatus = "Disconnected. Save normally and close DD2 when finished…";
    }

    public async Task<bool> FinishCampaignBeforeCloseAsync()
    {
        // Set first so that campaign actions are disabled and progress reports are ignored while
        // the session ends.
        _closingCampaign = true;
        NotifyCampaignAvailability();
        LeaveCampaign();
        var task = _campaignTask;
        // Waits for the running operation, including its finally block, before the game check.
        if (task is not null) await task;
        // Closing is allowed only once the game has exited. Otherwise _closingCampaign stays set,
        // so campaign actions remain blocked until a later call succeeds.
        if (!SaveProfiles.GameRunning())
        {
            _closingCampaign = false;
            NotifyCampaignAvailability();
            return true;
        }
        ProfileStatus = "DD2 is still running. Close the game before closing DD2gether.";
        NotifyCampaignAvailability();
        return false;
    }
}
