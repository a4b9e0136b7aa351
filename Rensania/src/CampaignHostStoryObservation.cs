/*
 * Immutable record pairing a checkpoint binding with challenge, sequence, canonical text and hash;
 * Affinity defaults to null.
 */
using System.Text.Json;

namespace Rensania;

public sealed record CampaignHostStoryObservation(
    LiveHostCheckpointBinding Source,
    string Challenge,
    long Sequence,
    string Canonical,
    string CanonicalSha256,
    JsonElement? Affinity = null);
