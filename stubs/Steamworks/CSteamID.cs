// Stand-in for Steam, written for this project: Steam can't run here, so this folder holds only
// what the launcher calls, done between launcher processes on one machine (see SteamClient.cs).
namespace Steamworks;

/// <summary>A Steam account or lobby id (SteamID64). 0 is no id.</summary>
public struct CSteamID
{
    public ulong m_SteamID;

    public CSteamID(ulong id) => m_SteamID = id;

    public override string ToString() => m_SteamID.ToString();
}

/// <summary>Private lobbies are joined by their id; public ones are also found by a lobby search.</summary>
public enum ELobbyType { Private, Public }

/// <summary>Reliable messages arrive, in order; unreliable ones may be lost (to a user who is not
/// online) and hold at most 1200 bytes.</summary>
public enum EP2PSend { Unreliable, Reliable }

public enum EChatRoomEnterResponse { Success, DoesntExist, Full }
