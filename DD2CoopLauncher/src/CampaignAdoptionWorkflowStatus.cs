namespace DD2CoopLauncher.Core;

// Where the composition of a character with a campaign world stands: waiting_for_continue,
// loading_world, saving_arrival, verifying_arrival, awaiting_live_handoff, failed (with Error), or an
// earlier step. Both campaign runs report it as their Composition.
public sealed record CampaignAdoptionWorkflowStatus(string State, string? Error = null);
