/*
 * Immutable records that carry campaign data between operations: migration outcomes, a closed
 * campaign's saved checkpoint, host authority details, and a started worker process paired with
 * its runtime.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rensania;

/// <summary>
/// MovedStorageFolders defaults to zero, so callers that move no folders can leave it out.
/// </summary>
public sealed record CharacterMigrationResult(
    int AddedCharacters,
    int MovedOperations,
    IReadOnlyList<string> Warnings,
    int MovedStorageFolders = 0);
/// <summary>
/// Checkpoint is 4 unless the caller passes another value.
/// </summary>
internal sealed record ClosedCampaignCheckpoint(
    JsonElement Request,
    JsonElement Files,
    IReadOnlyDictionary<string, string> Artifacts,
    string SaveDirectory,
    int Checkpoint = 4);
public sealed record HostCheckpointAuthority(
    string LobbyId,
    string HostSteamId,
    string SessionId,
    string CampaignId,
    long Revision);
public sealed record ManagedCampaignStartedProcess(
    ManagedCampaignRuntime Runtime,
    CampaignWorkerProcess Process);
