/*
 * Holds JSON-serialised records for a campaign capture plan and the source and capture files it
 * lists.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rensania;

public sealed class CampaignCaptureFile
{
    public string Role { get; set; }
    public string Kind { get; set; }
    [JsonRequired] public int SourceSlot { get; set; }
    public string SourceFile { get; set; }
    public string SourceHash { get; set; }
    public string ReadableHash { get; set; }
    [JsonRequired] public int CaptureSlot { get; set; }
    public string CaptureFile { get; set; }
}

public sealed class CampaignCapturePlan
{
    /// <summary>
    /// JsonRequired makes deserialisation fail when this member is absent. So the defaults of 1 and
    /// "prepared" only take effect for plans built in code.
    /// </summary>
    [JsonRequired] public int Schema { get; set; } = 1;
    public string Id { get; set; }
    [JsonRequired] public string State { get; set; } = "prepared";
    public string JobId { get; set; }
    public string CandidateId { get; set; }
    public string GuestProfileId { get; set; }
    public string HostCampaignId { get; set; }
    public string GuestSteamId { get; set; }
    public string HostSteamId { get; set; }
    [JsonRequired] public int HostCheckpoint { get; set; }
    [JsonRequired] public int GuestCheckpoint { get; set; }
    public CampaignCaptureFile[] Files { get; set; }
}
