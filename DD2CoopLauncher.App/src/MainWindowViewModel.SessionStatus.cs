/*
 * Presents the state of the current co-op session: what the lobby reports about the host's
 * campaign, and the local progress of a host or join operation. SetCampaignProgress is the single
 * place that replaces the progress view. It restarts the per-stage stopwatch only when the stage
 * changes, and it runs a one-second UI timer only while the view is in progress, so the elapsed
 * text ticks. Host progress is also published to the lobby, deduplicated by stage.
 */
using System;
using System.Diagnostics;
using Avalonia.Threading;
using Rensania;

namespace DD2CoopLauncher.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    private HostCampaignStatus _hostCampaignStatus = new("unknown", "");
    private readonly Stopwatch _campaignStageTime = new();
    private CampaignProgressView? _campaignProgress;
    private DispatcherTimer _campaignStageTimer = null!;
    /// <summary>
    /// The last stage sent to the lobby. BeginCampaignOperation clears it so each session publishes
    /// its first stage.
    /// </summary>
    private string? _publishedHostStage;

    /// <summary>
    /// A guest in a lobby always sees the host status. The host sees it only when its own status
    /// stage is "unavailable".
    /// </summary>
    public bool ShowHostCampaignStatus => InLobby && !CoopOff && (_mySlot != 0 || _hostCampaignStatus.Stage == "unavailable");
    public string HostCampaignHeading => "Host: " + _hostCampaignStatus.Label;
    public string? HostCampaignName => _hostCampaignStatus.Campaign;
    public string HostCampaignExplanation => _hostCampaignStatus.Explanation;
    public string SessionCharacterText => "Character: " + SelectedProfile?.Name;
    public bool ShowCampaignProgress => !CoopOff && _campaignProgress is not null;
    public string? CampaignProgressHeading => (_mySlot == 0 ? "Your game: " : "Your join: ") + _campaignProgress?.Title;
    public string CampaignProgressDescription => _campaignProgress?.Description ?? "";
    /// <summary>
    /// Nothing is shown with co-op off. When idle, a character requirement takes precedence, then
    /// the progress view's next action, then a default text that depends on whether this player
    /// hosts.
    /// </summary>
    public string? CampaignNextAction => CoopOff ? "" : !CampaignBusy && CampaignCharacterRequirement is not null ? CampaignCharacterRequirement :
        _campaignProgress?.NextAction ?? (_mySlot == 0 ? "Select Start hosting, then wait for Continue DD2gether in the game." : "Select Join campaign. The launcher will wait for the host if needed.");
    public bool ShowCampaignNextAction => !string.IsNullOrEmpty(CampaignNextAction);
    public string? CampaignErrorDetails => _campaignProgress?.Details ?? "";
    public bool ShowCampaignErrorDetails => !string.IsNullOrEmpty(CampaignErrorDetails);
    /// <summary>
    /// ShowCampaignProgress already requires a non-null progress view before the dereference.
    /// </summary>
    public bool ShowCampaignStageTime => ShowCampaignProgress && _campaignProgress!.InProgress;
    /// <summary>
    /// The spinner appears only while a step runs and no user action is requested.
    /// </summary>
    public bool ShowCampaignSpinner => ShowCampaignStageTime && !ShowCampaignNextAction;
    /// <summary>
    /// Minutes are total, not wrapped at an hour, and seconds are padded. For example, 75 seconds
    /// shows "1:15" and 3725 seconds shows "62:05".
    /// </summary>
    public string CampaignStageElapsed => "Time in this step: " + ((int)_campaignStageTime.Elapsed.TotalMinutes) + ":" + _campaignStageTime.Elapsed.Seconds.ToString("00");

    private void InitializeSessionStatus()
    {
        _campaignStageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _campaignStageTimer.Tick += (_, _) => OnPropertyChanged(nameof(CampaignStageElapsed));
    }

    private void UpdateHostCampaignStatus(LobbySnapshot snapshot)
    {
        // Progress left from another lobby is cleared when the lobby id changes, unless an
        // operation is still running. _lastLobbyId still holds the old id here because
        // OnLobbyChanged updates it after this call.
        if (_lastLobbyId != snapshot.LobbyId && !CampaignBusy) SetCampaignProgress(null);
        _hostCampaignStatus = snapshot.HostCampaign;
        OnPropertyChanged(nameof(HostCampaignHeading));
        OnPropertyChanged(nameof(HostCampaignName));
        OnPropertyChanged(nameof(HostCampaignExplanation));
    }

    private void SetCampaignProgress(CampaignProgressView? progress)
    {
        // An identical update returns early, without restarting the stopwatch or raising
        // notifications.
        if (_campaignProgress == progress) return;
        // A new stage, including to or from null, restarts the stopwatch. Updates within the same
        // stage keep counting.
        if (_campaignProgress?.Stage != progress?.Stage) _campaignStageTime.Restart();
        _campaignProgress = progress;
        // The timer only drives the elapsed text, so it runs only while the view reports progress.
        if (progress?.InProgress == true) _campaignStageTimer.Start(); else _campaignStageTimer.Stop();
        NotifySessionStatus();
    }

    private void UpdateGuestCampaignProgress(SelectedCampaignGuestStatus status, string character)
    {
        var progress = CampaignProgressView.Guest(status, character);
        SetCampaignProgress(progress);
        ProfileStatus = progress.Title + ". " + progress.Description;
    }

    private void UpdateLocalHostProgress(SelectedCampaignHostStatus status, string campaign, string character)
    {
        var progress = CampaignProgressView.Host(status, campaign, character);
        SetCampaignProgress(progress);
        // The host's stage is also sent to the lobby so guests can follow it.
        PublishHostStage(HostCampaignStatus.FromProgress(status));
        ProfileStatus = progress.Title + ". " + progress.Description;
    }

    private void PublishHostStage(string stage)
    {
        // Lobby updates are sent only when the stage string changes, so repeated reports within
        // one stage are not resent.
        if (_publishedHostStage == stage) return;
        _publishedHostStage = stage;
        _ctrl.UpdateHostedLobby(SelectedCampaign?.Name, CampaignBusy, stage);
    }

    private void NotifySessionStatus()
    {
        OnPropertyChanged(nameof(ShowHostCampaignStatus));
        OnPropertyChanged(nameof(SessionCharacterText));
        OnPropertyChanged(nameof(ShowCampaignProgress));
        OnPropertyChanged(nameof(CampaignProgressHeading));
        OnPropertyChanged(nameof(CampaignProgressDescription));
        OnPropertyChanged(nameof(CampaignNextAction));
        OnPropertyChanged(nameof(ShowCampaignNextAction));
        OnPropertyChanged(nameof(CampaignErrorDetails));
        OnPropertyChanged(nameof(ShowCampaignErrorDetails));
        OnPropertyChanged(nameof(ShowCampaignStageTime));
        OnPropertyChanged(nameof(ShowCampaignSpinner));
        OnPropertyChanged(nameof(CampaignStageElapsed));
    }
}
