namespace DD2CoopLauncher;

// One public lobby as shown to players. A host whose build is not known reports a version that
// verdicts as unverified — never as a mismatch.
public sealed record PublicLobby(ulong Id, string Name, string Host, string Campaign, int Players,
    int Capacity, string State, string Version, bool InSync)
{
    public string PlayersText => $"{Players}/{Capacity} players";

    public string OccupancyText => $"{Players}/{Capacity}";

    /// <summary>
    /// Matching is case-sensitive, and any other value, including empty, shows as waiting.
    /// </summary>
    public string StateText => State switch
    {
        "ready" => "Ready",
        "preparing" => "Preparing campaign",
        _ => "Waiting for host",
    };

    public string VersionText => "Build: " + ModVersion.Display(Version);

    // The build-compatibility verdict against the local version: unverified when either build is
    // unknown, a mismatch when they differ, otherwise whether the host's files are in sync.
    public string Compatibility(string localVersion)
    {
        if (!ModVersion.IsKnown(Version) || !ModVersion.IsKnown(localVersion))
            return "Build compatibility unverified";
        // Versions are compared ordinally, so "1.2" and "1.2.0" count as different builds.
        if (Version != localVersion)
            return "Different build — update to the same version before playing";
        // InSync matters only once both builds are known and equal.
        return InSync ? "Same build" : "Host's installed files need updating";
    }
}
