namespace DD2CoopLauncher;

// What the launcher knows about the Steam lobby it is in right now. MySlot is 0 for the host
// (lobby owner), guests follow in join order, and -1 means no lobby.
public sealed record LobbySnapshot(bool InLobby, ulong LobbyId, int MySlot,
    IReadOnlyList<LobbyMemberInfo> Members, HostCampaignStatus HostCampaign);

// One member of the lobby. Version is the co-op build the member's launcher reports (null when it
// reports none); InSync says whether that member's game folder holds the files of that build.
public sealed record LobbyMemberInfo(ulong SteamId, string Name, int Slot, bool IsHost, bool IsSelf,
    string? Version, bool InSync);
