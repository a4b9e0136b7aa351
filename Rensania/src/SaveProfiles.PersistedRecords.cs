/*
 * Declares two persisted data shapes: a private record nested in SaveProfiles that holds a
 * relocation's category, destination, original mount, hash map and completion flag, and
 * CampaignAdoptionJob, a mutable class that System.Text.Json reads and writes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace Rensania;
public sealed partial class SaveProfiles
{
    private sealed partial record StorageRelocation(int Schema, string Category, string Destination,
        string OriginalMount, Dictionary<string, string> Hashes, bool Completed)
    {
    }
}

public sealed class CampaignAdoptionJob
{
    /// <summary>
    /// Because of JsonRequired, reading JSON without this key throws; the initial value of 1 only
    /// applies to objects created in code.
    /// </summary>
    [JsonRequired] public int Schema { get; set; } = 1;
    public string? Id { get; set; }
    public string? CandidateId { get; set; }
    public string? GuestProfileId { get; set; }
    public string? HostCampaignId { get; set; }
    public string? HostSteamId { get; set; }
    [JsonRequired] public int Checkpoint { get; set; }
    /// <summary>
    /// New jobs start as "staged"; JSON lacking this key fails to deserialize rather than taking
    /// that default.
    /// </summary>
    [JsonRequired] public string State { get; set; } = "staged";
    public string? CreatedUtc { get; set; }
    public string? RecoveredFromJobId { get; set; }
    public Dictionary<string, string>? GuestHashes { get; set; }
    public Dictionary<string, string>? HostHashes { get; set; }
    public string? HostSnapshotSha256 { get; set; }
    public long? HostRevision { get; set; }
    /// <summary>
    /// When null, this property and the next are left out of the written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? GuestPersonalCheckpointId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? GuestPersonalCheckpointSha256 { get; set; }
}
