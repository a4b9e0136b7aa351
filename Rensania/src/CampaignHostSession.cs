/*
 * Immutable record holding a hosted campaign session's lobby, player, session, join and campaign
 * identifiers, revision and snapshot hash.
 */
namespace Rensania;

public sealed record CampaignHostSession(
    string LobbyId,
    string HostSteamId,
    string GuestSteamId,
    string SessionId,
    string JoinId,
    string CampaignId,
    long Revision,
    string SnapshotSha256);
