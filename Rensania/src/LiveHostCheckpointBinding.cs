namespace Rensania;

/// <summary>
/// A published live host checkpoint bound to the host game that exported it: the export id, its
/// host authority, the host profile, launch nonce and process, the gameplay load it came from, the
/// bundle's manifest hash and, for exports with a story, the story hash.
/// </summary>
public sealed record LiveHostCheckpointBinding(
    string Id,
    HostCheckpointAuthority Authority,
    string ProfileId,
    string Nonce,
    string ProcessIdentity,
    long GameLoadId,
    string ManifestSha256,
    string? StorySha256);
