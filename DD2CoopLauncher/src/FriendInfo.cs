using Steamworks;

namespace DD2CoopLauncher.Core;

// A Steam friend who is online now, for the invite list. State is shown as it stands ("Online").
public sealed record FriendInfo(CSteamID SteamId, string Name, string State);
