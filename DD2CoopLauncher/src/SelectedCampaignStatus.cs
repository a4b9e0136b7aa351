using DD2CoopLauncher.Core;
using Rensania;

namespace DD2CoopLauncher;

// Progress reports of the two campaign runs (RunSelectedCampaignHostAsync and
// RunSelectedCampaignGuestAsync). Each report is a new immutable object: the view model reads
// them later on the UI thread.

// Host: State is checking_selection, preparing_sources, composing (with Composition),
// preparing_play, reserving_lobby, starting_game, hosting (with Hosting), closing_game or closed.
public sealed record SelectedCampaignHostStatus(string State, CampaignAdoptionWorkflowStatus? Composition = null, CampaignHostingStatus? Hosting = null);

// Native mirrors the running session's observation (at_title included); Export is null unless a
// download for a guest is being prepared.
public sealed record CampaignHostingStatus(ManagedCampaignObservation? Native, CampaignExportStatus? Export = null);

// A live export of the host's current world: waiting_for_host while the game can't save, Error set
// on a failed try that is retried.
public sealed record CampaignExportStatus(string State, string? Error = null);

public sealed record SelectedCampaignHostResult(bool CheckpointAvailable);

// Guest: State is checking_selection, discovering_campaign, downloading_campaign (with Download),
// preparing_sources, composing (with Composition), publishing_arrival, preparing_play,
// requesting_play, preparing_launch, launching, starting, playing, at_title, disconnected or failed
// (message in Native.Error).
public sealed record SelectedCampaignGuestStatus(string State, CampaignAdoptionWorkflowStatus? Composition = null, CampaignDownloadStatus? Download = null, ManagedCampaignObservation? Native = null);

public sealed record CampaignDownloadStatus(long ReceivedBytes, long TotalBytes);

public sealed record SelectedCampaignGuestResult(bool PersonalCaptureAvailable);
