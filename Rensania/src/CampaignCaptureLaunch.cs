namespace Rensania;

/// <summary>
/// Value equality also compares the nonce, not only the session id.
/// </summary>
public sealed record OwnedCampaignPlaySession(string SessionId, string Nonce, string OwnerSteamId);

public sealed record StartedCampaignCapture(
    CampaignCaptureLaunch Launch,
    CampaignWorkerProcess Process,
    CampaignWorkflowRouting Routing);
