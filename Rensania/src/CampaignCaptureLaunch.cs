/*
 * Records and a mutable class carry a campaign capture launch, with System.Text.Json attributes
 * shaping its JSON form.
 */
using System.Text.Json.Serialization;

namespace Rensania;

public sealed record OwnedCampaignPlaySession(string SessionId, string Nonce, string OwnerSteamId);

public sealed record StartedCampaignCapture(
    CampaignCaptureLaunch Launch,
    CampaignWorkerProcess Process,
    CampaignWorkflowRouting Routing);

public sealed class CampaignCaptureLaunch
{
    public string Nonce { get; set; }
    public CampaignCapturePlan Plan { get; set; }
    /// <summary>
    /// Null host session and owner are omitted from written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public CampaignHostSession? HostSession { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public OwnedCampaignCaptureBinding? LocalOwner { get; set; }
    /// <summary>
    /// Deserializing JSON that lacks Schema or State throws; new instances start at schema 1, state
    /// "armed".
    /// </summary>
    [JsonRequired] public int Schema { get; set; } = 1;
    [JsonRequired] public string State { get; set; } = "armed";
}
