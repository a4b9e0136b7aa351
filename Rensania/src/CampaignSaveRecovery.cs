/*
 * Internal record of recovery identifiers, flags, hashes and two byte arrays, which record
 * equality compares by reference.
 */
namespace Rensania;

internal sealed record CampaignSaveRecovery(
    string Id,
    string Nonce,
    bool Owned,
    string Account,
    string ProcessIdentity,
    string SessionSha256,
    string LaunchSha256,
    string PublisherSha256,
    byte[] Routing,
    byte[] PreviousRouting);
