/*
 * Lists the backups of the selected campaign and restores one of them as a new campaign and
 * character. RefreshCampaignBackupsAsync reads the backups on a worker thread whenever the
 * selection changes. A generation counter makes a load that finishes after a newer one began drop
 * its results. RestoreCampaignBackup asks for confirmation through a callback set by the view,
 * then runs the restore as a campaign operation, selects the new campaign and reloads its backups.
 * RestoreCampaignBackupHint folds every blocking condition into one message, and the first match
 * wins.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using Rensania;
using DD2CoopLauncher.App.Services;
using Rensania.UI;

namespace DD2CoopLauncher.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    public ObservableCollection<CampaignBackup> CampaignBackups { get; } = new();

    private CampaignBackup? _selectedCampaignBackup;
    /// <summary>
    /// Incremented by each backup refresh. A refresh whose captured value no longer matches has
    /// been superseded, so it must not touch the list, the error or the loading flag.
    /// </summary>
    private int _backupListGeneration;
    private bool _loadingCampaignBackups;
    private string? _campaignBackupsError;
    /// <summary>
    /// Checked top to bottom so that the most basic blocker is shown. For example, while the game
    /// is running the management blocker text wins even when no campaign is selected and no backups
    /// exist.
    /// </summary>
    public string RestoreCampaignBackupHint =>
        CampaignManagementBlocker.Length > 0 ? CampaignManagementBlocker :
        InLobby ? "Leave your lobby in the Play tab before restoring a campaign backup." :
        SelectedCampaign is null ? "Select a campaign to see its backups." :
        _loadingCampaignBackups ? "Loading campaign backups..." :
        _campaignBackupsError is not null ? _campaignBackupsError :
        CampaignBackups.Count == 0 ? "No previous saves yet. Backups appear as newer campaign saves are kept." :
        SelectedCampaignBackup is null ? "Choose a backup to restore." :
        "Creates a new campaign and character from this backup. Your current progress stays untouched.";

    public CampaignBackup? SelectedCampaignBackup
    {
        get => _selectedCampaignBackup;
        set
        {
            // Only a real change re-evaluates the restore command and the hint. Assigning the same
            // backup again does nothing.
            if (!SetField(ref _selectedCampaignBackup, value)) return;
            RestoreCampaignBackupCommand?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(RestoreCampaignBackupHint));
        }
    }

    public RelayCommand RestoreCampaignBackupCommand { get; private set; } = null!;
    /// <summary>
    /// Set by the view and called with a title and a message. Restore is refused while it is unset.
    /// </summary>
    public Func<string, string, Task<bool>>? ConfirmRestoreCampaignAsync { get; set; }

    private async Task RefreshCampaignBackupsAsync()
    {
        // Claims a new generation before any await, so that an older refresh still waiting on its
        // worker sees the mismatch when it resumes.
        int generation = ++_backupListGeneration;
        // State is reset synchronously so the hint switches to the loading text at once. With no
        // campaign the loading flag stays false and the hint asks for a selection. Clearing
        // SelectedCampaignBackup also disables the restore command.
        var campaign = SelectedCampaign; _loadingCampaignBackups = campaign is not null; _campaignBackupsError = null; CampaignBackups.Clear(); SelectedCampaignBackup = null; OnPropertyChanged(nameof(RestoreCampaignBackupHint));
        if (campaign is null) return;
        string gameRoot = (_paths ??= InstallPaths.Detect()).Dd2Root;
        try
        {
            (IReadOnlyList<CampaignBackup> backups, string catalogWarning) = await Task.Run(() =>
            {
                var store = new SaveProfiles(gameRoot);
                return (store.GetCampaignBackups(campaign.Id), string.Join(Environment.NewLine, store.CatalogWarnings));
            });
            // Drops the result if another refresh started, or if the selection moved to a
            // different campaign id while the worker ran.
            if (generation != _backupListGeneration || SelectedCampaign?.Id != campaign.Id) return;
            foreach (var backup in backups) CampaignBackups.Add(backup);
            // Preselects the first backup in the order the store returned. The selection becomes
            // null when the list is empty.
            SelectedCampaignBackup = CampaignBackups.FirstOrDefault();
            if (!string.IsNullOrEmpty(catalogWarning)) { ProfileStatus = catalogWarning; Log.Write("[campaign] " + catalogWarning); }
        }
        catch (Exception ex) { if (generation != _backupListGeneration) return; _campaignBackupsError = "Backups could not be read. Use Refresh campaigns to retry."; ProfileStatus = "Backups could not be read: " + ex.Message; }
        finally { if (generation == _backupListGeneration) { _loadingCampaignBackups = false; OnPropertyChanged(nameof(RestoreCampaignBackupHint)); } }
    }

    private async void RestoreCampaignBackup()
    {
        // Repeats the command's conditions and also requires the confirmation callback, because
        // the method is async void and is reached only through the command.
        if (!CanChooseCampaign || InLobby || SelectedCampaignBackup is null || ConfirmRestoreCampaignAsync is null) return;
        var campaign = SelectedCampaign!;
        var backup = SelectedCampaignBackup;
        bool confirmed = await ConfirmRestoreCampaignAsync("Restore campaign backup?", $"Create a new campaign and character from the backup dated {backup.Label}? Your current campaign, character and backup will be kept.");
        // Conditions are checked again after the dialog because campaign choice may have become
        // blocked, or a lobby joined, while it was open.
        if (!confirmed || !CanChooseCampaign || InLobby) return;

        string gameRoot = (_paths ??= InstallPaths.Detect()).Dd2Root;
        // The owner and the game root are captured on the UI thread before the work runs on a
        // worker.
        string owner = SelfSteamIdText;
        BeginCampaignOperation(async token =>
        {
            ProfileStatus = "Restoring campaign backup…";
            // One store instance restores the backup and then selects the restored character, so
            // the new character becomes the current profile. The token only stops the work if it
            // is cancelled before it starts.
            RestoredCampaignBackup restored = await Task.Run(() =>
            {
                var store = new SaveProfiles(gameRoot);
                var result = store.RestoreCampaignBackup(campaign.Id, backup.Id, owner);
                store.Select(result.Character.Id);
                return result;
            }, token);
            // Profiles reload without a status update so the restored character appears.
            // ProfileStatus is set explicitly at the end.
            RefreshProfiles(false);
            OwnedCampaignChoice created = CampaignChoice(restored.Campaign, new SaveProfiles(gameRoot));
            OwnedCampaigns.Add(created);
            // Writes the backing field through SetField with the property name. This skips the
            // SelectedCampaign setter's guard and its side effects, so the backup refresh is
            // awaited explicitly on the next line.
            SetField(ref _selectedCampaign, created, nameof(SelectedCampaign));
            await RefreshCampaignBackupsAsync();
            ProfileStatus = $"Backup restored as {created.Name}. Your previous campaign is still available.";
        });
    }
}
