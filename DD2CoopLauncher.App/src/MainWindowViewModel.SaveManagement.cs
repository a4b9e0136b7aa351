/*
 * Connects the main view model to the SaveManagerViewModel that owns the Character Profiles.
 * Several properties here pass through to it. InitializeSaveManager wires callbacks that supply
 * the Steam account, save-folder discovery and the singleplayer launch. It also installs a
 * PropertyChanged relay that re-raises the pass-through properties and campaign availability
 * whenever the save manager changes.
 */
using System;
using System.Collections.ObjectModel;
using DD2CoopLauncher.App.Services;
using Rensania;
using Rensania.UI;

namespace DD2CoopLauncher.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    public SaveManagerViewModel SaveManager { get; private set; } = null!;
    public ObservableCollection<SaveProfile> Profiles => SaveManager.Profiles;
    public SaveProfile? SelectedProfile { get => SaveManager.SelectedProfile; set => SaveManager.SelectedProfile = value; }
    public bool ProfileBusy { get => SaveManager.Busy; private set => SaveManager.Busy = value; }
    public bool CanManageProfiles => SaveManager.CanManage;
    public string ProfileStatus { get => SaveManager.Status; private set => SaveManager.Status = value; }

    public RelayCommand OpenSaveManagementCommand { get; private set; } = null!;
    public RelayCommand OpenCampaignManagementCommand { get; private set; } = null!;
    private int _saveManagementTabIndex;
    public int SaveManagementTabIndex { get => _saveManagementTabIndex; set => SetField(ref _saveManagementTabIndex, value); }

    private void InitializeSaveManager()
    {
        // The game root is resolved on each call through the shared _paths, which is detected
        // lazily.
        SaveManager = new(() => (_paths ??= InstallPaths.Detect()).Dd2Root)
        {
            UsedForCoop = true,
            DiagnosticLog = Log.Write
        };
        SaveManager.ImportSteamId = () =>
        {
            // Prefers the signed-in Steam id. When that id is missing, unparsable or 0, it falls
            // back to the id derived from the detected save folder.
            if (ulong.TryParse(SelfSteamIdText, out ulong steamId) && steamId != 0) return steamId;
            return SteamDiscovery.SaveFolderSteamId(SteamDiscovery.FindSaveFolder((_paths ??= InstallPaths.Detect()).Dd2Root)?.DirectoryPath);
        };
        // Recovery has no fallback: it returns null unless Steam has supplied a nonzero id.
        SaveManager.RecoveryAccount = () => ulong.TryParse(SelfSteamIdText, out ulong steamId) && steamId != 0 ? steamId : null;
        // Campaign records are reloaded once storage migration completes. The returned task is
        // discarded.
        SaveManager.StorageMigrationCompleted += () => _ = RefreshCampaignsAsync();
        SaveManager.FindOriginalSaves = () => SteamDiscovery.FindSaveFolder((_paths ??= InstallPaths.Detect()).Dd2Root, SelfSteamIdText);
        SaveManager.LaunchProfileAsync = async id =>
        {
            var paths = _paths ??= InstallPaths.Detect();
            try
            {
                // The callback passed to the launcher re-detects and applies the co-op state. The
                // integrity check runs afterwards whether the launch succeeded or threw.
                await ProfileLauncher.LaunchSingleplayer(paths.Dd2Root, id, () => ApplyCoopState(CoopToggle.Detect(paths, _payload)));
            }
            finally
            {
                RunIntegrityCheck();
            }
        };
        // Every change re-raises all the mirrored properties, because the event's property name is
        // not mapped to them one by one. A change of HasProfiles also re-picks the campaign source
        // profile.
        SaveManager.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SaveManagerViewModel.HasProfiles)) RefreshCampaignSourceProfile();
            OnPropertyChanged(nameof(SelectedProfile));
            OnPropertyChanged(nameof(ProfileBusy));
            OnPropertyChanged(nameof(CanManageProfiles));
            OnPropertyChanged(nameof(ProfileStatus));
            if (args.PropertyName == nameof(SaveManagerViewModel.Busy))
                PickFolderCommand?.RaiseCanExecuteChanged();
            NotifyCampaignAvailability();
        };
        // Both commands open the save management tab. Sub-tab 0 shows profiles and sub-tab 1 shows
        // campaigns.
        OpenSaveManagementCommand = new(() => { SaveManagementTabIndex = 0; SelectedTabIndex = SaveManagementTabIndexValue; });
        OpenCampaignManagementCommand = new(() => { SaveManagementTabIndex = 1; SelectedTabIndex = SaveManagementTabIndexValue; });
    }

    private void RefreshProfiles() => SaveManager.Refresh(true);
    private void RefreshProfiles(bool updateStatus) => SaveManager.Refresh(updateStatus);
}
