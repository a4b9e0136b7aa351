namespace DD2CoopLauncher;

// Steam message traffic between this launcher and the other lobby members, as the window shows it
// about once a second: packets and bytes per second each way, and the packet totals since start.
public sealed record NetStats(double SentPerSec, double RecvPerSec, double SentBytesPerSec,
    double RecvBytesPerSec, long TotalSent, long TotalRecv);

// One other player's share of that traffic, as the bug report records it: the last ping round trip
// (null before any) and the last failed send.
public sealed record PeerNetStats(ulong SteamId, string Name, long SentPackets, long SentBytes,
    long RecvPackets, long RecvBytes, double? RttMs, string? LastError);
