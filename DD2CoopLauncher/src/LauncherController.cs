using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DD2CoopLauncher.Core;
using Rensania;
using Steamworks;

namespace DD2CoopLauncher;

// Everything online: the Steam sign-in, the lobby and its members, friends and invites, messages
// between lobby members, the game process and the co-op mod's loopback socket. Created before the
// window and stopped on exit. Events fire on worker threads; the window posts them to its own.
public sealed partial class LauncherController
{
    // The mod socket's port is a setting; the game inherits it from the launcher that starts it.
    public const string ModPortVariable = "DD2COOP_MOD_PORT";
    public const int DefaultModPort = 28960;
    const int LobbyCapacity = 4;
    // Channel 0 carries the games' own traffic, channel 1 the launchers' control messages.
    const int RelayChannel = 0, ControlChannel = 1;
    // How long a game that has just appeared counts as starting, unless the mod connects sooner.
    static readonly TimeSpan GameStartup = TimeSpan.FromSeconds(20);

    readonly object _gate = new();
    readonly object _modGate = new();
    SteamClient? _steam;
    CSteamID _lobby;
    ulong _lastOwner;
    List<ulong> _others = new();
    string _lastLobbyKey = "";
    LocalBuild? _build;
    string? _pendingArg;
    bool _started, _stopped;
    Timer? _pump, _everySecond;
    int _pumpTicks, _ticking;

    TcpListener? _listener;
    TcpClient? _mod;
    StreamWriter? _modWriter;

    GamePresence _presence = GamePresence.NotRunning;
    DateTime? _gameSeenUtc;

    readonly Dictionary<ulong, PeerCounters> _peers = new();
    readonly Dictionary<long, (long Sent, bool Reliable)> _pings = new();
    long _pingSeq;
    long _sentPackets, _sentBytes, _recvPackets, _recvBytes;
    (long SentPackets, long SentBytes, long RecvPackets, long RecvBytes, long At) _lastStats;

    public event Action<LobbySnapshot>? LobbyChanged;
    public event Action<bool>? ModConnectionChanged;
    public event Action<NetStats>? NetStatsChanged;
    public event Action<bool>? SteamReadyChanged;
    public event Action<GamePresence>? GamePresenceChanged;

    public string SelfName => _steam?.PersonaName ?? "";
    // The signed-in account's SteamID64; 0 while Steam is not running.
    public ulong SelfSteamId => _steam?.SteamId.m_SteamID ?? 0;

    // Per other player, what the bug report records.
    public IReadOnlyList<PeerNetStats> PeerStatsSnapshot
    {
        get
        {
            lock (_gate)
                return _peers.Select(p => new PeerNetStats(p.Key, p.Value.Name, p.Value.SentPackets, p.Value.SentBytes,
                    p.Value.RecvPackets, p.Value.RecvBytes, p.Value.RttMs, p.Value.LastError)).ToList();
        }
    }

    /// <summary>
    /// Connects to Steam and starts the game watch and the mod socket. True when Steam is usable now;
    /// otherwise Steam is tried again each second and SteamReadyChanged(true) fires once it is. The
    /// start argument ("host", or "join:CODE") is acted on once Steam is ready.
    /// </summary>
    public bool Start(string? initialArg)
    {
        lock (_gate)
        {
            if (_started) return _steam != null;
            _started = true;
            _pendingArg = initialArg;
            StartModServer();
            _lastStats.At = Stopwatch.GetTimestamp();
            _pump = new Timer(_ => Pump(), null, 100, 100);
            _everySecond = new Timer(_ => EverySecond(), null, 1000, 1000);
            return ConnectSteam();
        }
    }

    /// <summary>Leaves the lobby, signs out of Steam and closes the mod socket. Safe to call twice.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            _pump?.Dispose();
            _everySecond?.Dispose();
            if (_steam != null && _lobby.m_SteamID != 0) _steam.LeaveLobby(_lobby);
            _steam?.Dispose();
            _steam = null;
        }
        _listener?.Stop();
        lock (_modGate) _mod?.Dispose();
    }

    /// <summary>Opens a lobby owned by this player; LobbyChanged reports it. An empty name becomes
    /// "{player}'s game".</summary>
    public void Host(bool isPublic, string lobbyName, string? campaignName)
    {
        lock (_gate) Guard("host", () => HostCore(isPublic, lobbyName, campaignName));
    }

    public void Join(ulong lobbyId)
    {
        lock (_gate) Guard("join", () => JoinCore(lobbyId));
    }

    /// <summary>True when joined; false when the lobby is full or gone (the log says which).</summary>
    public Task<bool> JoinPublicLobbyAsync(ulong lobbyId) => Task.Run(() => { lock (_gate) return JoinCore(lobbyId); });

    public void Leave()
    {
        lock (_gate) Guard("leave", LeaveCore);
    }

    /// <summary>The friends online now, handed to done on a worker thread.</summary>
    public void ListFriends(Action<IReadOnlyList<FriendInfo>> done) => Task.Run(() =>
    {
        List<FriendInfo> friends = new();
        lock (_gate)
            Guard("friends", () =>
            {
                if (_steam is null) return;
                foreach (var friend in _steam.GetOnlineFriends())
                    friends.Add(new FriendInfo(friend, _steam.GetFriendPersonaName(friend), "Online"));
            });
        done(friends);
    });

    public void Invite(ulong friendSteamId)
    {
        lock (_gate)
            Guard("invite", () =>
            {
                if (_steam is null || _lobby.m_SteamID == 0) { Log.Write("[lobby] Open or join a lobby before inviting."); return; }
                var friend = new CSteamID(friendSteamId);
                _steam.InviteUserToLobby(_lobby, friend);
                Log.Write($"[lobby] Invited {_steam.GetFriendPersonaName(friend)} to lobby {_lobby}.");
            });
    }

    /// <summary>Pings every other lobby member over the reliable or the unreliable channel; each
    /// round trip is logged when the answer comes back.</summary>
    public void Ping(bool reliable)
    {
        lock (_gate)
            Guard("ping", () =>
            {
                if (_steam is null || _others.Count == 0) { Log.Write("[net] Ping: no other players in the lobby."); return; }
                foreach (ulong member in _others)
                {
                    long nonce = ++_pingSeq;
                    _pings[nonce] = (Stopwatch.GetTimestamp(), reliable);
                    Send(new CSteamID(member), ControlChannel, $"ping {nonce} {(reliable ? "r" : "u")}", reliable);
                }
            });
    }

    /// <summary>Publishes this machine's co-op build as lobby member data (and, for the host, as lobby
    /// data for the public lobby list).</summary>
    public void SetLocalBuild(LocalBuild build)
    {
        lock (_gate)
        {
            _build = build;
            if (_steam is null || _lobby.m_SteamID == 0) return;
            Guard("build", () => { PublishBuild(); RefreshLobby(true); });
        }
    }

    /// <summary>
    /// The host's campaign, busy flag and stage as lobby data; a null stage keeps the current one.
    /// Does nothing unless this player owns the lobby.
    /// </summary>
    public void UpdateHostedLobby(string? campaignName, bool busy, string? stage)
    {
        lock (_gate)
            Guard("lobby data", () =>
            {
                if (!IsOwner()) return;
                PublishHostData(campaignName, busy, stage);
                RefreshLobby(true);
            });
    }

    /// <summary>The public lobbies of this launcher. Throws with a message for the player when Steam
    /// is not running.</summary>
    public Task<IReadOnlyList<PublicLobby>> FindPublicLobbiesAsync() => Task.Run(() =>
    {
        lock (_gate)
        {
            if (_steam is null) throw new InvalidOperationException("Steam is not running. Start Steam, then refresh.");
            var found = new List<PublicLobby>();
            foreach (var id in _steam.RequestLobbyList("dd2g", "1"))
            {
                string Data(string key) => _steam.GetLobbyData(id, key);
                found.Add(new PublicLobby(id.m_SteamID, Data("name"), Data("host"), Data("campaign"),
                    _steam.GetNumLobbyMembers(id), _steam.GetLobbyMemberLimit(id), Data("state"), Data("version"),
                    Data("in_sync") == "1"));
            }
            return (IReadOnlyList<PublicLobby>)found;
        }
    });

    // ---- Steam ----

    // Signs in when Steam is running, then acts on the start argument.
    bool ConnectSteam()
    {
        _steam = SteamClient.Init();
        if (_steam is null) return false;
        Log.Write($"[steam] Signed in as {_steam.PersonaName} ({_steam.SteamId}).");
        string? arg = _pendingArg;
        _pendingArg = null;
        if (arg == "host") Guard("host", () => HostCore(false, "", null));
        else if (arg?.StartsWith("join:", StringComparison.Ordinal) == true)
        {
            string code = arg["join:".Length..];
            if (ulong.TryParse(code, out ulong lobbyId)) Guard("join", () => JoinCore(lobbyId));
            else Log.Write($"[lobby] \"{code}\" is not a lobby code; lobby codes are numbers.");
        }
        return true;
    }

    void HostCore(bool isPublic, string lobbyName, string? campaignName)
    {
        if (_steam is null) { Log.Write("[lobby] Steam is not running; can't open a lobby."); return; }
        LeaveCore();
        _lobby = _steam.CreateLobby(isPublic ? ELobbyType.Public : ELobbyType.Private, LobbyCapacity);
        _steam.SetLobbyData(_lobby, "dd2g", "1");
        _steam.SetLobbyData(_lobby, "name", string.IsNullOrWhiteSpace(lobbyName) ? SelfName + "'s game" : lobbyName.Trim());
        _steam.SetLobbyData(_lobby, "host", SelfName);
        PublishHostData(campaignName, false, "waiting");
        PublishBuild();
        Log.Write($"[lobby] Hosting {(isPublic ? "public" : "private")} lobby {_lobby}.");
        RefreshLobby(true);
    }

    bool JoinCore(ulong lobbyId)
    {
        if (_steam is null) { Log.Write("[lobby] Steam is not running; can't join."); return false; }
        if (_lobby.m_SteamID == lobbyId) return true;
        LeaveCore();
        var response = _steam.JoinLobby(new CSteamID(lobbyId));
        if (response != EChatRoomEnterResponse.Success)
        {
            Log.Write($"[lobby] Could not join lobby {lobbyId}: " +
                (response == EChatRoomEnterResponse.Full ? "the lobby is full." : "there is no such lobby."));
            return false;
        }
        _lobby = new CSteamID(lobbyId);
        PublishBuild();
        Log.Write($"[lobby] Joined lobby {lobbyId}.");
        RefreshLobby(true);
        return true;
    }

    void LeaveCore()
    {
        if (_steam is null || _lobby.m_SteamID == 0) return;
        _steam.LeaveLobby(_lobby);
        Log.Write($"[lobby] Left lobby {_lobby}.");
        _lobby = default;
        RefreshLobby(true);
    }

    bool IsOwner() => _steam != null && _lobby.m_SteamID != 0 && _steam.GetLobbyOwner(_lobby).m_SteamID == SelfSteamId;

    void PublishHostData(string? campaignName, bool busy, string? stage)
    {
        stage ??= _steam!.GetLobbyData(_lobby, "stage") is { Length: > 0 } current ? current : "waiting";
        _steam!.SetLobbyData(_lobby, "campaign", campaignName ?? "");
        _steam.SetLobbyData(_lobby, "busy", busy ? "1" : "0");
        _steam.SetLobbyData(_lobby, "stage", stage);
        // What the public lobby list shows: ready while guests can join the running campaign.
        _steam.SetLobbyData(_lobby, "state", stage is "ready" or "sharing" or "sharing_waiting" ? "ready"
            : busy || stage is "preparing" or "starting" ? "preparing" : "waiting");
    }

    void PublishBuild()
    {
        if (_build is null || _steam is null || _lobby.m_SteamID == 0) return;
        _steam.SetLobbyMemberData(_lobby, "version", _build.Version);
        _steam.SetLobbyMemberData(_lobby, "in_sync", _build.InSync ? "1" : "0");
        if (!IsOwner()) return;
        _steam.SetLobbyData(_lobby, "version", _build.Version);
        _steam.SetLobbyData(_lobby, "in_sync", _build.InSync ? "1" : "0");
    }

    // Reads the lobby as it stands and raises LobbyChanged when it differs from the last report (or
    // always, when forced). A lobby that is gone, or that no longer holds this player, is left.
    void RefreshLobby(bool force)
    {
        var snapshot = ReadLobby();
        string key = $"{snapshot.LobbyId}|{snapshot.MySlot}|{string.Join("|", snapshot.Members)}|{snapshot.HostCampaign}";
        if (!force && key == _lastLobbyKey) return;
        _lastLobbyKey = key;
        LobbyChanged?.Invoke(snapshot);
    }

    LobbySnapshot ReadLobby()
    {
        var none = new LobbySnapshot(false, 0, -1, Array.Empty<LobbyMemberInfo>(), HostCampaignStatus.FromLobby(false, null, null));
        _others = new();
        if (_steam is null || _lobby.m_SteamID == 0) { _lastOwner = 0; return none; }
        var ids = new List<CSteamID>();
        for (int i = 0, count = _steam.GetNumLobbyMembers(_lobby); i < count; i++) ids.Add(_steam.GetLobbyMemberByIndex(_lobby, i));
        if (!ids.Exists(id => id.m_SteamID == SelfSteamId))
        {
            Log.Write($"[lobby] Lobby {_lobby} was closed.");
            _lobby = default;
            _lastOwner = 0;
            return none;
        }
        ulong owner = _steam.GetLobbyOwner(_lobby).m_SteamID;
        // This player may have become the owner when the host left: the lobby then shows them.
        if (owner == SelfSteamId && _lastOwner != owner && _lastOwner != 0)
        {
            _steam.SetLobbyData(_lobby, "host", SelfName);
            PublishBuild();
        }
        _lastOwner = owner;
        // Slot 0 is the owner; the others follow in the order they joined.
        var members = new List<LobbyMemberInfo>();
        foreach (var id in ids.OrderBy(id => id.m_SteamID == owner ? 0 : 1))
        {
            string name = _steam.GetFriendPersonaName(id);
            string version = _steam.GetLobbyMemberData(_lobby, id, "version");
            members.Add(new LobbyMemberInfo(id.m_SteamID, name, members.Count, id.m_SteamID == owner, id.m_SteamID == SelfSteamId,
                version.Length == 0 ? null : version, _steam.GetLobbyMemberData(_lobby, id, "in_sync") == "1"));
            if (id.m_SteamID != SelfSteamId) { _others.Add(id.m_SteamID); Peer(id.m_SteamID).Name = name; }
        }
        return new LobbySnapshot(true, _lobby.m_SteamID, members.FindIndex(m => m.IsSelf), members,
            HostCampaignStatus.FromLobby(true, _steam.GetLobbyData(_lobby, "stage"), _steam.GetLobbyData(_lobby, "campaign")));
    }

    // Every 100 ms: invites, messages, and every third time the lobby.
    void Pump()
    {
        if (!Monitor.TryEnter(_gate)) return;
        try
        {
            if (_steam is null || _stopped) return;
            Guard("steam", () =>
            {
                while (_steam.ReadLobbyInvite(out var from, out var lobby))
                    Log.Write($"[steam] {_steam.GetFriendPersonaName(from)} invited you to lobby {lobby}. Enter that code on the Play tab and select Join.");
                Receive();
                if (++_pumpTicks % 3 == 0) RefreshLobby(false);
            });
        }
        finally { Monitor.Exit(_gate); }
    }

    // Every second: Steam while it is not running yet, the game, and the traffic rates. A tick still
    // running makes the next one skip.
    void EverySecond()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            bool connected = false;
            lock (_gate)
            {
                if (_stopped) return;
                if (_steam is null) connected = ConnectSteam();
            }
            if (connected) SteamReadyChanged?.Invoke(true);
            WatchGame();
            ReportNetStats();
        }
        finally { _ticking = 0; }
    }

    // ---- messages ----

    bool Send(CSteamID to, int channel, string text, bool reliable)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        var peer = Peer(to.m_SteamID);
        if (!_steam!.SendP2PPacket(to, data, reliable ? EP2PSend.Reliable : EP2PSend.Unreliable, channel))
        {
            peer.LastError = $"send failed ({(reliable ? "reliable" : "unreliable")}, {data.Length} bytes)";
            return false;
        }
        _sentPackets++; _sentBytes += data.Length;
        peer.SentPackets++; peer.SentBytes += data.Length;
        return true;
    }

    void Receive()
    {
        foreach (int channel in new[] { RelayChannel, ControlChannel })
            while (_steam!.ReadP2PPacket(out byte[] data, out var from, channel))
            {
                var peer = Peer(from.m_SteamID);
                _recvPackets++; _recvBytes += data.Length;
                peer.RecvPackets++; peer.RecvBytes += data.Length;
                string text = Encoding.UTF8.GetString(data);
                if (channel == RelayChannel) ToMod(text);
                else OnControl(from, text);
            }
    }

    // Control messages: "ping N r|u" is answered with "pong N r|u" over the channel it came by
    // (reliable or unreliable); a pong logs the round trip. JSON objects are campaign messages.
    void OnControl(CSteamID from, string text)
    {
        if (text.StartsWith('{')) { OnCampaignMessage(from, text); return; }
        string[] parts = text.Split(' ');
        if (parts.Length != 3 || !long.TryParse(parts[1], out long nonce)) return;
        if (parts[0] == "ping") Send(from, ControlChannel, $"pong {nonce} {parts[2]}", parts[2] == "r");
        else if (parts[0] == "pong" && _pings.Remove(nonce, out var ping))
        {
            double ms = Stopwatch.GetElapsedTime(ping.Sent).TotalMilliseconds;
            var peer = Peer(from.m_SteamID);
            peer.RttMs = ms;
            Log.Write($"[net] Ping {peer.Name} ({(ping.Reliable ? "reliable" : "unreliable")}): {ms:F0} ms");
        }
    }

    PeerCounters Peer(ulong id)
    {
        if (!_peers.TryGetValue(id, out var peer)) _peers[id] = peer = new PeerCounters { Name = _steam?.GetFriendPersonaName(new CSteamID(id)) ?? id.ToString() };
        return peer;
    }

    void ReportNetStats()
    {
        NetStats stats;
        lock (_gate)
        {
            long now = Stopwatch.GetTimestamp();
            double seconds = Math.Max(Stopwatch.GetElapsedTime(_lastStats.At, now).TotalSeconds, 0.001);
            stats = new NetStats((_sentPackets - _lastStats.SentPackets) / seconds, (_recvPackets - _lastStats.RecvPackets) / seconds,
                (_sentBytes - _lastStats.SentBytes) / seconds, (_recvBytes - _lastStats.RecvBytes) / seconds, _sentPackets, _recvPackets);
            _lastStats = (_sentPackets, _sentBytes, _recvPackets, _recvBytes, now);
        }
        NetStatsChanged?.Invoke(stats);
    }

    // ---- the game and its mod ----

    // The game is starting from the moment its process appears until the mod connects or the start-up
    // time has passed; then it is running.
    void WatchGame()
    {
        bool running = SaveProfiles.GameRunning();
        bool modConnected;
        lock (_modGate) modConnected = _mod != null;
        if (!running) _gameSeenUtc = null;
        else _gameSeenUtc ??= DateTime.UtcNow;
        var presence = !running ? GamePresence.NotRunning
            : modConnected || DateTime.UtcNow - _gameSeenUtc >= GameStartup ? GamePresence.Running : GamePresence.Starting;
        if (presence == _presence) return;
        _presence = presence;
        Log.Write("[game] " + presence);
        GamePresenceChanged?.Invoke(presence);
    }

    void StartModServer()
    {
        int port = int.TryParse(Environment.GetEnvironmentVariable(ModPortVariable), out int set) ? set : DefaultModPort;
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (SocketException ex) { Log.Write($"[mod] Can't listen on 127.0.0.1:{port}: {ex.Message}"); return; }
        _listener = listener;
        Log.Write($"[mod] Waiting for the co-op mod on 127.0.0.1:{port}.");
        _ = AcceptModAsync(listener);
    }

    async Task AcceptModAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = ServeModAsync(client);
        }
    }

    // One mod connection at a time: a new one replaces the old. Each line the mod sends goes to the
    // other lobby members.
    async Task ServeModAsync(TcpClient client)
    {
        TcpClient? old;
        lock (_modGate)
        {
            old = _mod;
            _mod = client;
            _modWriter = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        }
        old?.Dispose();
        Log.Write("[mod] Co-op mod connected.");
        ModConnectionChanged?.Invoke(true);
        try
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            while (await reader.ReadLineAsync() is { } line) RelayFromMod(line);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        bool current;
        lock (_modGate)
        {
            current = _mod == client;
            if (current) { _mod = null; _modWriter = null; }
        }
        client.Dispose();
        if (!current) return;
        Log.Write("[mod] Co-op mod disconnected.");
        ModConnectionChanged?.Invoke(false);
    }

    void RelayFromMod(string line)
    {
        lock (_gate)
        {
            if (_steam is null) return;
            Guard("relay", () => { foreach (ulong member in _others) Send(new CSteamID(member), RelayChannel, line, true); });
        }
    }

    void ToMod(string line)
    {
        lock (_modGate)
        {
            try { _modWriter?.WriteLine(line); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }

    // Lobby and network work started from the window reports its failures in the log only.
    static void Guard(string what, Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Log.Write($"[steam] {what} failed: {ex.Message}");
        }
    }

    sealed class PeerCounters
    {
        public string Name = "";
        public long SentPackets, SentBytes, RecvPackets, RecvBytes;
        public double? RttMs;
        public string? LastError;
    }
}
