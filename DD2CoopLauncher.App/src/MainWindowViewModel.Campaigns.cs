/*
 * Holds the host/join mode, the owned campaign list and its selection, and the texts of the
 * character setup panel and the setup guide. Changing the selected campaign starts a backup reload
 * and republishes the name to a hosted lobby. It then fans out through NotifyCampaignAvailability,
 * which calls NotifyCharacterSetup to collapse or expand panels as the setup becomes complete or
 * incomplete.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Linq;
using Rensania;
using DD2CoopLauncher.App.Services;
using Rensania.UI;

namespace DD2CoopLauncher.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    private bool _characterSetupExpanded = true;
    private bool _setupGuideExpanded = true;
    private bool _setupGuideNeeded = true;
    private bool _hostMode = true;

    private string _newCampaignName = "New campaign";
    public ObservableCollection<OwnedCampaignChoice> OwnedCampaigns { get; } = new();
    private OwnedCampaignChoice? _selectedCampaign;

    // Changing host/join mode changes which campaign/character are relevant; keep the visible
    // character/campaign panels in sync whenever the mode flips (radio group binds to both).
    public bool HostMode { get => _hostMode; set => SetPlayMode(value); }
    /// <summary>
    /// The inverse view of the same flag, so a radio group can bind one button to each property.
    /// </summary>
    public bool JoinMode { get => !_hostMode; set => SetPlayMode(!value); }

    private void SetPlayMode(bool host)
    {
        // The mode is frozen while in a lobby. There the lobby slot decides host or guest instead,
        // as ShowHostCampaign does.
        if (InLobby || _hostMode == host) return;
        _hostMode = host; OnPropertyChanged(nameof(HostMode)); OnPropertyChanged(nameof(JoinMode));
        NotifyCampaignAvailability();
    }

    /// <summary>
    /// In a lobby the slot decides, and out of a lobby the chosen mode does.
    /// </summary>
    public bool ShowHostCampaign => InLobby ? _mySlot == 0 : HostMode;
    public bool ShowHostSetup => NotInLobby && HostMode;
    public bool ShowJoinSetup => NotInLobby && JoinMode;
    public bool HasCampaigns => OwnedCampaigns.Count > 0;
    public bool HasCharacters => Profiles.Count > 0;
    public bool CharacterSetupExpanded { get => _characterSetupExpanded; set => SetField(ref _characterSetupExpanded, value); }
    public string CharacterSetupTitle => SelectedProfile is { } p ? "Character: " + p.Name : "Your character";
    public string CharacterSetupCampaign => "Campaign: " + (SelectedCampaign?.Name ?? "Choose a campaign");
    /// <summary>
    /// Uses the co-op save time when the profile has a co-op save, and its normal save time
    /// otherwise. With no profile, null is formatted.
    /// </summary>
    public string CharacterSavedText => "Last saved (character): " + SaveTimeLabel.Format(SelectedProfile?.HasCoopSave is true
        ? SelectedProfile.CoopLastSavedUtc : SelectedProfile?.LastSavedUtc);
    public string CampaignSavedText => "Last saved (campaign): " + SaveTimeLabel.Format(SelectedCampaign?.LastSavedUtc);
    public string CampaignSavedTimeNotice => CampaignBusy || SaveManager.GameRunning
        ? "This is the last loaded campaign save. The current session may have newer progress."
        : "Save-file date in your local time. Refresh campaigns to reload saved progress.";
    public bool ShowSetupGuide => NotInLobby && !CampaignBusy && !CoopOff;
    public bool SetupGuideExpanded { get => _setupGuideExpanded; set => SetField(ref _setupGuideExpanded, value); }
    public string SetupGuideSteps => ShowHostCampaign
        ? "1. Import a Character Profile.\n2. Create or select a campaign, then create a lobby.\n3. Start hosting and select Continue DD2gether in the game."
        : "1. Import a Character Profile.\n2. Join a lobby from the browser or with a code.\n3. Select Join campaign, then Continue DD2gether in the game.";
    public string SetupGuideNextStep => SelectedProfile is null ? "Next: add or select your character in Save Management." :
        SelectedProfile.CoopRequirement is { } requirement ? requirement :
        ShowHostCampaign && SelectedCampaign is null ? "Next: create or select a campaign in Save Management." :
        ShowHostCampaign ? "Ready: create your lobby below." : "Ready: choose a lobby below. The host supplies the campaign.";

    /// <summary>
    /// The previous completion state. The panel collapses only on the transition to complete, so a
    /// user who re-expands it keeps it open.
    /// </summary>
    private bool _hostSelectionComplete;
    private void NotifyCharacterSetup()
    {
        bool hostSelectionComplete = ShowHostCampaign && SelectedProfile is not null &&
            SelectedProfile.CoopRequirement is null && SelectedCampaign is not null;
        // For example, choosing a campaign as host with a ready character collapses the panel
        // once. Clearing the campaign then makes the setup incomplete and forces the panel open
        // again.
        if (hostSelectionComplete && !_hostSelectionComplete) CharacterSetupExpanded = false;
        else if (!hostSelectionComplete) CharacterSetupExpanded = true;
        _hostSelectionComplete = hostSelectionComplete;
        // "&&" binds tighter than "||", so a missing campaign counts only when this player is
        // shown as host.
        bool setupNeeded = SelectedProfile is null || SelectedProfile.CoopRequirement is not null || ShowHostCampaign && SelectedCampaign is null;
        // The guide is forced open or closed only when the need flips. In between, the user's own
        // toggle is kept.
        if (setupNeeded != _setupGuideNeeded) SetupGuideExpanded = setupNeeded;
        _setupGuideNeeded = setupNeeded;
        OnPropertyChanged(nameof(CharacterSetupTitle)); OnPropertyChanged(nameof(CharacterSetupCampaign));
        OnPropertyChanged(nameof(CharacterSavedText)); OnPropertyChanged(nameof(CampaignSavedText)); OnPropertyChanged(nameof(CampaignSavedTimeNotice));
        OnPropertyChanged(nameof(ShowSetupGuide)); OnPropertyChanged(nameof(SetupGuideSteps)); OnPropertyChanged(nameof(SetupGuideNextStep));
    }

    public OwnedCampaignChoice? SelectedCampaign
    {
        get => _selectedCampaign;
        set
        {
            // While choice is blocked, every change is rejected. Code that must change the
            // selection then writes _selectedCampaign through SetField directly.
            if (!CanChooseCampaign && value != _selectedCampaign) return;
            if (!SetField(ref _selectedCampaign, value)) return;
            // Fire-and-forget. The backup generation counter discards this load if another one
            // starts.
            _ = RefreshCampaignBackupsAsync();
            if (InLobby && _mySlot == 0) _ctrl.UpdateHostedLobby(value?.Name, false, null);
            NotifyCampaignAvailability();
        }
    }

    public string NewCampaignName { get => _newCampaignName; set { if (SetField(ref _newCampaignName, value)) NotifyCampaignAvailability(); } }

}
