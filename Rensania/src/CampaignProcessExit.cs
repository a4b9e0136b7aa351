namespace Rensania;

/// <summary>Deterministic terminal result of one direct child process.</summary>
/// <param name="Code">Exit code reported for the child.</param>
/// <param name="CloseAttempted">The graceful close path was attempted.</param>
/// <param name="KillAttempted">The forced termination path was attempted.</param>
public sealed record CampaignProcessExit(int Code, bool CloseAttempted, bool KillAttempted);
