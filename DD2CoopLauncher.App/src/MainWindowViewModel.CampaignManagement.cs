/*
 * Exposes the enable flags, hint texts and commands for creating, renaming, deleting and
 * refreshing owned campaigns. The hints are conditional chains that check
 * CampaignManagementBlocker first, so the same blocker text appears across the campaign views.
 * RefreshCampaignsAsync recovers interrupted saves and reloads the owned campaigns on a worker
 * thread. It is guarded by _campaignListGeneration, so a campaign operation, rename or delete
 * invalidates a load that is still running. NotifyCampaignAvailability is the shared fan-out
 * point. It re-raises the derived properties and the commands' can-execute state after a change.
 */
using System;

using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using Rensania;
using DD2CoopLauncher.App.Services;
using Rensania.UI;

namespace DD2CoopLauncher.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The contents of the rename text box. It is reset to the selected campaign's name whenever
    /// the selection changes.
    /// </summary>
    private string? _renameCampaignName = "";
    /// <summary>
    /// The campaign the rename text was last reset from. OwnedCampaignChoice is a record, so it is
    /// compared by value. A rename replaces the selection with a new record, which counts as a
    /// change and resets the text to the new name.
    /// </summary>
    private OwnedCampaignChoice? _renameCampaignSource;
    public RelayCommand CreateCampaignCommand { get; private set; } = null!;
    public RelayCommand RefreshCampaignsCommand { get; private set; } = null!;
    public RelayCommand DeleteCampaignCommand { get; private set; } = null!;
    public RelayCommand RenameCampaignCommand { get; private set; } = null!;
    public bool CanEditCampaignName => CanChooseCampaign && SelectedCampaign is not null;
    /// <summary>
    /// The trimmed name must be non-blank, at most 64 characters, and different from the current
    /// name. For example, "  Alpha " for a campaign named "Alpha" trims to "Alpha" and is rejected
    /// as unchanged. SelectedCampaign is non-null here because CanEditCampaignName is checked
    /// first.
    /// </summary>
    public bool CanRenameCampaign => CanEditCampaignName && !string.IsNullOrWhiteSpace(RenameCampaignName) &&
        RenameCampaignName.Trim().Length <= 64 && RenameCampaignName.Trim() != SelectedCampaign!.Name;
    /// <summary>
    /// The checks run in the same order as CanRenameCampaign, so the hint names the first condition
    /// that fails.
    /// </summary>
    public string RenameCampaignHint => CampaignManagementBlocker.Length > 0 ? CampaignManagementBlocker :
        SelectedCampaign is null ? "Select a campaign to rename." :
        string.IsNullOrWhiteSpace(RenameCampaignName) ? "Enter a campaign name." :
        RenameCampaignName.Trim().Length > 64 ? "Use 64 characters or fewer." :
        RenameCampaignName.Trim() == SelectedCampaign.Name ? "Enter a different name to save a change." :
        "Only the name changes. Your progress and backups stay with this campaign.";
    public string RenameCampaignName { get => _renameCampaignName!; set { if (SetField(ref _renameCampaignName, value)) NotifyCampaignRename(); } }
    public Func<string, string, Task<bool>>? ConfirmDeleteCampaignAsync { get; set; }
    public bool CanDeleteCampaign => CanChooseCampaign && !InLobby && SelectedCampaign is not null;
    public bool CampaignBusy => _campaignBusy;
    public bool CampaignCloseRequired => CampaignBusy || _closingCampaign;
    public bool CampaignPreparing => CampaignBusy && !_campaignPlaying;
    /// <summary>
    /// Campaign choice needs a manageable profile store and no close, failed recovery or running
    /// recovery.
    /// </summary>
    public bool CanChooseCampaign => CanManageProfiles && !_closingCampaign && !_campaignRecoveryBlocked && !_recoveringCampaignSaves;
    public bool CanOpenLobby => SteamReady && CanChooseCampaign && !InLobby && !_publicJoining;
    /// <summary>
    /// The source profile must report no campaign-source requirement. A non-null requirement is
    /// shown as text by CreateCampaignHint instead.
    /// </summary>
    public bool CanCreateCampaign =>
        SteamReady && CanChooseCampaign && CampaignSourceProfile is { CampaignSourceRequirement: null } && !string.IsNullOrWhiteSpace(NewCampaignName);
    public bool CanRefreshCampaigns => SteamReady && CanManageProfiles && !CampaignBusy && !_closingCampaign && !_recoveringCampaignSaves;
    /// <summary>
    /// Ordered from most to least basic. An empty string means nothing blocks, and the hints test
    /// for this through its Length.
    /// </summary>
    public string CampaignManagementBlocker =>
        SaveManager.GameRunning ? "Close Dragon's Dogma 2 to change campaigns or manage backups." :
        _closingCampaign ? "Wait for the current session's saves to finish." :
        _recoveringCampaignSaves ? "Wait while saved campaign progress is recovered." :
        ProfileBusy ? "Wait for the current save operation to finish." :
        _campaignRecoveryBlocked ? "Campaign saves could not be read. See the error below, then use Refresh campaigns to retry." :
        "";
    public string CampaignManagementNotice => CampaignManagementBlocker.Length > 0 ? CampaignManagementBlocker :
        SteamReady ? "" : "Steam is not ready. Campaign creation and refresh will be available after Steam connects.";
    public bool ShowCampaignManagementNotice => CampaignManagementNotice.Length > 0;
    public string DeleteCampaignHint => CampaignManagementBlocker.Length > 0 ? CampaignManagementBlocker :
        InLobby ? "Leave your lobby in the Play tab before deleting a campaign." :
        SelectedCampaign is null ? "Select a campaign to delete." : "";
    public string CreateCampaignHint => CampaignManagementBlocker.Length > 0 ? CampaignManagementBlocker :
        !SteamReady ? "Wait for Steam to connect before creating a campaign." :
        CampaignSourceProfile is null ? "Add or select a source Character Profile first." :
        CampaignSourceProfile.CampaignSourceRequirement is { } requirement ? requirement :
        string.IsNullOrWhiteSpace(NewCampaignName) ? "Enter a name for the new campaign." :
        "Your new campaign starts with the selected Character Profile's world and quest progress.";
    /// <summary>
    /// With co-op off, launching only needs a manageable store and a selected profile. With co-op
    /// on, the player must be in a lobby and the profile must have no co-op requirement. Only the
    /// host (slot 0) also needs a selected campaign.
    /// </summary>
    public bool CanLaunchCampaign => CoopOff
        ? CanManageProfiles && !_closingCampaign && SelectedProfile is not null
        : SteamReady && CanChooseCampaign && InLobby && SelectedProfile is not null &&
          SelectedProfile.CoopRequirement is null && (_mySlot != 0 || SelectedCampaign is not null);
    public string? CampaignCharacterRequirement => CoopOff ? null : SelectedProfile?.CoopRequirement;
    public bool GuestCampaignPending => !CoopOff && InLobby && _mySlot != 0;
    public string CampaignLaunchLabel => CoopOff ? "Play Character Profile in singleplayer" : ShowHostCampaign ? "Start hosting" : "Join campaign";
    private SaveProfile? _campaignSourceProfile;

    public SaveProfile? CampaignSourceProfile
    {
        get => _campaignSourceProfile;
        // Null assignments are ignored, so a binding that clears the selection keeps the previous
        // source profile.
        set { if (value is not null && SetField(ref _campaignSourceProfile, value)) NotifyCampaignAvailability(); }
    }

    private void RefreshCampaignSourceProfile()
    {
        // Keeps the current source if a profile with the same Id still exists, so the reloaded
        // instance replaces the old one. Otherwise it falls back to the selected profile, then to
        // the first profile. The result is null only when there are no profiles.
        var source = Profiles.FirstOrDefault(profile => profile.Id == _campaignSourceProfile?.Id) ?? SelectedProfile ?? Profiles.FirstOrDefault();
        // SetField on the backing field lets null through, which the public setter would ignore.
        SetField(ref _campaignSourceProfile, source, nameof(CampaignSourceProfile));
        NotifyCampaignAvailability();
    }

    private void InitializeCampaigns()
    {
        InitializeSessionStatus();
        RestoreCampaignBackupCommand = new(RestoreCampaignBackup, () => CanChooseCampaign && !InLobby && SelectedCampaignBackup is not null);
        CreateCampaignCommand = new(CreateCampaign, () => CanCreateCampaign);
        // Fire-and-forget: the returned task is discarded.
        RefreshCampaignsCommand = new(() => _ = RefreshCampaignsAsync(), () => CanRefreshCampaigns);
        DeleteCampaignCommand = new(DeleteCampaign, () => CanDeleteCampaign);
        RenameCampaignCommand = new(RenameCampaign, () => CanRenameCampaign);
    }

    private async Task RefreshCampaignsAsync()
    {
        // Waits for any pending profile refresh first, so that CanManageProfiles and the migration
        // flag reflect the current storage.
        await SaveManager.RefreshTask;
        // The first blocking condition becomes the reason. The busy, running and migration flags
        // are included so the log shows why profiles were unavailable.
        string? deferReason = !SteamReady ? "Steam is not ready"
            : !CanManageProfiles ? $"Character Profiles unavailable (busy {ProfileBusy}, game running {SaveManager.GameRunning}, migration required {SaveManager.MigrationRequired})"
            : CampaignBusy ? "a campaign action is running"
            : _closingCampaign ? "the campaign is closing"
            : _recoveringCampaignSaves ? "recovery is already running"
            : null;
        // Logs only when the reason changes, so repeated triggers with the same blocker do not
        // flood the log. Clearing the reason to null lets the next block be logged again.
        if (deferReason != _campaignRefreshDeferred && deferReason is not null) Log.Write($"[campaign] Campaign recovery/list refresh deferred: {deferReason}.");
        _campaignRefreshDeferred = deferReason;
        if (deferReason is not null) return;
        // Bumped before the worker starts. Any later operation bumps it again, and this load is
        // then discarded.
        int generation = ++_campaignListGeneration;
        string owner = SelfSteamIdText; string gameRoot = (_paths ??= InstallPaths.Detect()).Dd2Root;
        _recoveringCampaignSaves = true;
        ProfileBusy = true; NotifyCampaignAvailability();
        try
        {
            // Both are assigned inside the worker lambda and read only after the await has
            // completed.
            bool recovered = false;
            string? catalogWarning = null;
            var campaigns = await Task.Run(() =>
            {
                var store = new SaveProfiles(gameRoot);
                // Recovery runs before the listing, so any recovered progress is included in the
                // loaded campaigns and their save times.
                recovered = store.RecoverCampaignSaves(owner);
                var loaded = store.OwnedCampaigns(owner).Select(record =>
                    new OwnedCampaignChoice(record.GetProperty("Id").GetString()!, record.GetProperty("Name").GetString()!)
                    { LastSavedUtc = store.CampaignLastSavedUtc(record) }).ToArray();
                if (store.CatalogWarnings.Count > 0) catalogWarning = string.Join(Environment.NewLine, store.CatalogWarnings);
                return loaded;
            });
            // ProfileBusy is cleared before the staleness check below, which tests
            // CanManageProfiles.
            ProfileBusy = false;
            // Results are dropped if the list generation moved, profiles became unmanageable, an
            // operation started or closing began, or the Steam account changed while loading.
            if (generation != _campaignListGeneration || !CanManageProfiles || CampaignBusy || _closingCampaign || owner != SelfSteamIdText) return;
            _campaignRecoveryBlocked = false;
            _recoveringCampaignSaves = false;
            var selected = SelectedCampaign?.Id;
            OwnedCampaigns.Clear(); foreach (var campaign in campaigns) OwnedCampaigns.Add(campaign);
            // Keeps the previous selection by Id if it still exists, and otherwise takes the first
            // campaign. The assignment goes through the SelectedCampaign setter.
            SelectedCampaign = OwnedCampaigns.FirstOrDefault(choice => choice.Id == selected) ?? OwnedCampaigns.FirstOrDefault();
            if (recovered) { ProfileStatus = "Recovered the latest saved campaign and character progress."; Log.Write("[campaign] Recovered saved progress from an interrupted session."); }
            // Awaited explicitly, because the setter starts a backup refresh only when the
            // selection value changed. A newer backup generation supersedes the setter's load.
            await RefreshCampaignBackupsAsync();
            // A catalog warning overwrites the recovery message in ProfileStatus, so only the
            // warning is shown when both occur.
            if (catalogWarning is not null) { ProfileStatus = catalogWarning; Log.Write("[campaign] " + catalogWarning); }
            NotifyCampaignAvailability();
        }
        catch (Exception ex)
        {
            // A failure blocks campaign choice until a later refresh succeeds. This applies only
            // if the attempt is still current and no operation or close took over.
            if (generation == _campaignListGeneration && !CampaignBusy && !_closingCampaign)
            {
                _campaignRecoveryBlocked = true;
                ProfileStatus = "Campaign recovery/read failed. Your save files are preserved: " + ex.Message;
                Log.Write("[campaign] Recovery/read failed: " + ex);
            }
        }
        finally { ProfileBusy = false; _recoveringCampaignSaves = false; RefreshProfiles(updateStatus: false); NotifyCampaignAvailability(); }
    }

    private void CreateCampaign()
    {
        if (!CanCreateCampaign) return;
        var sourceProfile = CampaignSourceProfile!;
        var profileId = sourceProfile.Id;
        string owner = SelfSteamIdText;
        string name = NewCampaignName.Trim();
        string gameRoot = (_paths ??= InstallPaths.Detect()).Dd2Root;
        BeginCampaignOperation(async token =>
        {
            ProfileStatus = "Creating a campaign from the selected Character Profile's world…";
            // The created JSON record is converted on the UI thread after the await, using a fresh
            // store instance that reads its last-saved time.
            OwnedCampaignChoice created = CampaignChoice(await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var store = new SaveProfiles(gameRoot);
                return store.CreateOwnedCampaign(profileId, owner, 4, name);
            }, token), new SaveProfiles(gameRoot));
            Log.Write($"[campaign] Created campaign {JsonSerializer.Serialize(created.Name)} ({created.Id}) " +
                      $"from Character Profile {JsonSerializer.Serialize(sourceProfile.Name)} ({profileId}), source slot {sourceProfile.SourceSlot}.");
            OwnedCampaigns.Add(created);
            // Bypasses the SelectedCampaign setter, so no backup refresh runs for the new,
            // backup-less campaign.
            SetField(ref _selectedCampaign, created, nameof(SelectedCampaign));
            ProfileStatus = "Campaign created: " + created.Name;
        });
    }

    /// <summary>
    /// Builds a choice from the record's Id and Name string properties. JsonElement.GetProperty
    /// throws when either property is missing.
    /// </summary>
    private static OwnedCampaignChoice CampaignChoice(JsonElement record, SaveProfiles store) => new(record.GetProperty("Id").GetString()!, record.GetProperty("Name").GetString()!)
    { LastSavedUtc = store.CampaignLastSavedUtc(record) };

    private async void RenameCampaign()
    {
        if (!CanRenameCampaign) return;
        var campaign = SelectedCampaign!;
        var newName = RenameCampaignName.Trim();
        string owner = SelfSteamIdText;
        string gameRoot = (_paths ??= InstallPaths.Detect()).Dd2Root;
        // The generation bump makes a running RefreshCampaignsAsync discard a list that might
        // still hold the old name.
        ProfileBusy = true; _campaignListGeneration++;
        try
        {
            await Task.Run(() => new SaveProfiles(gameRoot).RenameOwnedCampaign(campaign.Id, owner, newName));
            // "with" creates a new record. The old instance is replaced in the collection at its
            // index.
            OwnedCampaignChoice updated = campaign with { Name = newName };
            var index = OwnedCampaigns.IndexOf(campaign);
            // IndexOf uses record value equality. If no equal record is in the list, only the
            // selection is updated.
            if (index >= 0) OwnedCampaigns[index] = updated;
            SetField(ref _selectedCampaign, updated, nameof(SelectedCampaign));
            ProfileStatus = "Campaign renamed: " + newName;
            // The host republishes the new name to its lobby.
            if (InLobby && _mySlot == 0) _ctrl.UpdateHostedLobby(newName, false, null);
        }
        catch (Exception ex)
        {
            ProfileStatus = "Campaign could not be renamed: " + ex.Message;
            Log.Write("[campaign] Rename failed: " + ex);
        }
        finally { ProfileBusy = false; NotifyCampaignAvailability(); }
    }

    private async void DeleteCampaign()
    {
        if (!CanDeleteCampaign || ConfirmDeleteCampaignAsync is null) return;
        var campaign = SelectedCampaign!;
        string owner = SelfSteamIdText;
        string gameRoot = (_paths ??= InstallPaths.Detect()).Dd2Root;
        // Marked busy before the confirmation dialog, so other profile actions stay disabled while
        // it is open.
        ProfileBusy = true; _campaignListGeneration++;
        try
        {
            bool confirmed = await ConfirmDeleteCampaignAsync(
                "Delete campaign?",
                $"Delete \"{campaign.Name}\"? You will no longer be able to host this campaign.\n\n" +
                "This cannot be undone. Your Character Profiles and their saved progress are kept.");
            // Declining returns through the finally block, which clears the busy flag.
            if (!confirmed) return;

            await Task.Run(() => new SaveProfiles(gameRoot).DeleteOwnedCampaign(campaign.Id, owner));
            // Bumped again after the delete, so any list refresh that claimed a generation in
            // between is discarded.
            _campaignListGeneration++;
            OwnedCampaigns.Remove(campaign);
            // Selects the first remaining campaign, or null. This bypasses the setter, so no
            // backup refresh runs here.
            SetField(ref _selectedCampaign, OwnedCampaigns.FirstOrDefault(), nameof(SelectedCampaign));
            ProfileStatus = "Deleted campaign: " + campaign.Name;
        }
        catch (Exception ex)
        {
            ProfileStatus = ex.Message;
            Log.Write("[campaign] Delete failed: " + ex);
        }
        finally { ProfileBusy = false; NotifyCampaignAvailability(); }
    }

    private void NotifyCampaignRename()
    {
        OnPropertyChanged(nameof(CanEditCampaignName)); OnPropertyChanged(nameof(CanRenameCampaign));
        OnPropertyChanged(nameof(RenameCampaignHint)); RenameCampaignCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Besides resetting the rename text and letting NotifyCharacterSetup collapse or expand
    /// panels, it only raises change notifications and can-execute events. Null-conditional calls
    /// cover commands that are not created yet during construction.
    /// </summary>
    private void NotifyCampaignAvailability()
    {
        // The rename field resets to the selected campaign's name whenever the selection changes.
        if (_renameCampaignSource != SelectedCampaign)
        {
            _renameCampaignSource = SelectedCampaign;
            RenameCampaignName = SelectedCampaign?.Name ?? "";
        }
        NotifyCampaignRename();
        NotifyCharacterSetup();
        OnPropertyChanged(nameof(CanRefreshCampaigns));
        OnPropertyChanged(nameof(CampaignManagementNotice));
        OnPropertyChanged(nameof(ShowCampaignManagementNotice));
        OnPropertyChanged(nameof(DeleteCampaignHint));
        OnPropertyChanged(nameof(CreateCampaignHint));
        OnPropertyChanged(nameof(RestoreCampaignBackupHint));
        NotifySessionStatus();
        RestoreCampaignBackupCommand?.RaiseCanExecuteChanged();
        NotifyPublicLobbyAvailability();
        OnPropertyChanged(nameof(CampaignBusy));
        OnPropertyChanged(nameof(CampaignCloseRequired));
        OnPropertyChanged(nameof(CampaignPreparing));
        OnPropertyChanged(nameof(CanChooseCampaign));
        OnPropertyChanged(nameof(CanDeleteCampaign));
        OnPropertyChanged(nameof(CanOpenLobby));
        OnPropertyChanged(nameof(CanCreateCampaign));
        OnPropertyChanged(nameof(CanLaunchCampaign));
        OnPropertyChanged(nameof(CampaignCharacterRequirement));
        OnPropertyChanged(nameof(GuestCampaignPending));
        OnPropertyChanged(nameof(CampaignLaunchLabel));
        OnPropertyChanged(nameof(ShowHostCampaign));
        OnPropertyChanged(nameof(ShowHostSetup));
        OnPropertyChanged(nameof(ShowJoinSetup));
        OnPropertyChanged(nameof(HasCampaigns));
        OnPropertyChanged(nameof(HasCharacters));
        CreateCampaignCommand?.RaiseCanExecuteChanged();
        RefreshCampaignsCommand?.RaiseCanExecuteChanged();
        DeleteCampaignCommand?.RaiseCanExecuteChanged();
        HostCommand?.RaiseCanExecuteChanged();
        JoinCommand?.RaiseCanExecuteChanged();
        LaunchGameCommand?.RaiseCanExecuteChanged();
    }
}
