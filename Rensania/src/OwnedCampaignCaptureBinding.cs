/*
 * Immutable JSON record binding an owner's campaign revision and two SHA-256 fields to a capture
 * id.
 */
using System.Text.Json.Serialization;

namespace Rensania;

/// <summary>
/// Deserializing throws on unknown or missing properties.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record OwnedCampaignCaptureBinding(
    [property: JsonRequired] string Kind,
    [property: JsonRequired] string OwnerSteamId,
    [property: JsonRequired] string CampaignId,
    [property: JsonRequired] long Revision,
    [property: JsonRequired] string SnapshotSha256,
    [property: JsonRequired] string OwnershipSha256,
    [property: JsonRequired] string CaptureId);
