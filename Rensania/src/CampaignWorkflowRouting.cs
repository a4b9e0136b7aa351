namespace Rensania;

/// <summary>
/// The save routing in force before a campaign workflow armed its launch, kept so the workflow
/// can return to it. PreviousRouting holds the exact save_session.json bytes, or null when there
/// was none.
/// </summary>
public sealed record CampaignWorkflowRouting(string CandidateId, byte[]? PreviousRouting);
