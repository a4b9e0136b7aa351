/*
 * Runs several LauncherController instances in one process against one temporary hub. It covers
 * sign-in, private and public lobbies, invites, friends, start arguments, and the link to a
 * running game and its mod sockets. Launch sets STEAM_STUB_ID, STEAM_STUB_NAME and a free mod port
 * for each controller right before starting it, so launches happen one after another. Each Player
 * keeps the last lobby snapshot from LobbyChanged, Until polls such state for about ten seconds,
 * and log lines gathered from Log.OnLine back the message checks. Dispose unsubscribes, kills a
 * still-running game, stops every controller and clears the variables.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DD2;
using DD2CoopLauncher.Core;

namespace DD2CoopLauncher.Tests;

// Launchers meeting through the Steam stand-in: each controller signs in with its own id, all on one
// temporary hub (the Steam and mod port settings are read when a controller starts).
public sealed class LauncherControllerTests : IDisposable
{
    /// <summary>
    /// Consecutive ids, so HostId + 1 in the full-lobby test is the same account as GuestId.
    /// </summary>
    const ulong HostId = 76561197960265729, GuestId = 76561197960265730;
    readonly string _hub = Directory.CreateTempSubdirectory("steam-hub-").FullName;
    readonly List<LauncherController> _controllers = new();
    /// <summary>
    /// Log lines arrive from controller threads, hence a concurrent queue.
    /// </summary>
    readonly ConcurrentQueue<string> _log = new();
    Process? _game;

    public LauncherControllerTests()
    {
        Environment.SetEnvironmentVariable("STEAM_STUB_HUB", _hub);
        // Log.OnLine is a static event, so the handler is removed again in Dispose.
        Log.OnLine += _log.Enqueue;
    }

    public void Dispose()
    {
        Log.OnLine -= _log.Enqueue;
        if (_game is { HasExited: false }) _game.Kill();
        _game?.Dispose();
        foreach (var controller in _controllers) controller.Stop();
        foreach (string name in new[] { "STEAM_STUB_HUB", "STEAM_STUB_ID", "STEAM_STUB_NAME", LauncherController.ModPortVariable })
            Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_hub, true);
    }

    sealed class Player
    {
        public required LauncherController Ctrl;
        public required int ModPort;
        /// <summary>
        /// volatile because LobbyChanged may set it on a controller thread while the test polls it.
        /// </summary>
        public volatile LobbySnapshot? Lobby;
    }

    Player Launch(ulong? id, string name, string? arg = null)
    {
        // A null id clears STEAM_STUB_ID, so the controller starts without Steam.
        Environment.SetEnvironmentVariable("STEAM_STUB_ID", id?.ToString());
        Environment.SetEnvironmentVariable("STEAM_STUB_NAME", name);
        // Port 0 picks a free loopback port, which is released and given to this controller as its
        // mod port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable(LauncherController.ModPortVariable, port.ToString());
        var player = new Player { Ctrl = new LauncherController(), ModPort = port };
        player.Ctrl.LobbyChanged += snapshot => player.Lobby = snapshot;
        _controllers.Add(player.Ctrl);
        // Start returns true exactly when an id was set.
        Assert.Equal(id != null, player.Ctrl.Start(arg));
        return player;
    }

    static async Task Until(Func<bool> condition)
    {
        // Up to 200 checks 50 ms apart, about ten seconds; the final assertion evaluates once
        // more, so a condition met at the end still passes.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task SteamMissingAtStart_WaitsThenConnectsWhenSteamAppears()
    {
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var player = Launch(null, "Arisen");
        player.Ctrl.SteamReadyChanged += ready.SetResult;
        // Without Steam, SelfSteamId is 0 and the lobby search throws, saying Steam is not
        // running.
        Assert.Equal(0UL, player.Ctrl.SelfSteamId);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(player.Ctrl.FindPublicLobbiesAsync);
        Assert.Contains("Steam is not running", error.Message);

        // Setting the id after Start lets the waiting controller connect, raising
        // SteamReadyChanged with true; it keeps the name set at launch.
        Environment.SetEnvironmentVariable("STEAM_STUB_ID", HostId.ToString());
        Assert.True(await ready.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(("Arisen", HostId), (player.Ctrl.SelfName, player.Ctrl.SelfSteamId));
    }

    [Fact]
    public async Task PrivateLobby_JoinedByCode_ShowsMembersWithBuilds_ThenLeave()
    {
        var host = Launch(HostId, "Host");
        var guest = Launch(GuestId, "Guest");
        // Each side publishes its build and sync flag, which the other sees in the member list.
        host.Ctrl.SetLocalBuild(new LocalBuild("1.4.0", true));
        guest.Ctrl.SetLocalBuild(new LocalBuild("1.3.0", false));
        host.Ctrl.Host(false, "", null);
        ulong lobbyId = host.Lobby!.LobbyId;
        // A private lobby does not appear in the public search.
        Assert.Empty(await guest.Ctrl.FindPublicLobbiesAsync());

        guest.Ctrl.Join(lobbyId);
        await Until(() => host.Lobby?.Members.Count == 2);
        Assert.Equal((lobbyId, 1), (guest.Lobby!.LobbyId, guest.Lobby.MySlot));
        Assert.Equal(
            [(HostId, "Host", 0, true, "1.4.0", true), (GuestId, "Guest", 1, false, "1.3.0", false)],
            guest.Lobby.Members.Select(m => (m.SteamId, m.Name, m.Slot, m.IsHost, m.Version, m.InSync)));

        guest.Ctrl.Leave();
        // Leaving clears the guest's own snapshot at once, while the host's member list is polled
        // until it drops back to one.
        Assert.False(guest.Lobby.InLobby);
        await Until(() => host.Lobby?.Members.Count == 1);
    }

    [Fact]
    public async Task Invite_FriendListShowsTheOtherPlayer_AndTheInviteReachesThem()
    {
        var host = Launch(HostId, "Host");
        Launch(GuestId, "Guest");
        host.Ctrl.Host(false, "", null);
        var friends = new TaskCompletionSource<IReadOnlyList<FriendInfo>>();
        // ListFriends answers through a callback; the guest, the only other account on the hub, is
        // its one friend.
        host.Ctrl.ListFriends(friends.SetResult);
        var friend = Assert.Single(await friends.Task);
        Assert.Equal((GuestId, "Guest", "Online"), (friend.SteamId.m_SteamID, friend.Name, friend.State));

        host.Ctrl.Invite(GuestId);
        // The invite is checked through the log line reporting it, which names the host and the
        // lobby id.
        await Until(() => _log.Any(line => line.Contains($"Host invited you to lobby {host.Lobby!.LobbyId}")));
    }

    [Fact]
    public async Task PublicLobby_IsFoundWithItsDetails_AndJoined()
    {
        var host = Launch(HostId, "Host");
        var guest = Launch(GuestId, "Guest");
        host.Ctrl.SetLocalBuild(new LocalBuild("1.4.0", true));
        host.Ctrl.Host(true, "Vernworth run", "Main story");
        ulong lobbyId = host.Lobby!.LobbyId;
        // The public lobby is listed with the details the host gave, the state waiting and the
        // host's build.
        Assert.Equal(new PublicLobby(lobbyId, "Vernworth run", "Host", "Main story", 1, 4, "waiting", "1.4.0", true),
            Assert.Single(await guest.Ctrl.FindPublicLobbiesAsync()));

        // Updating the hosted lobby changes the listed state, and a joining guest sees the host's
        // stage and campaign in its snapshot.
        host.Ctrl.UpdateHostedLobby("Main story", false, "ready");
        Assert.Equal("ready", Assert.Single(await guest.Ctrl.FindPublicLobbiesAsync()).State);
        Assert.True(await guest.Ctrl.JoinPublicLobbyAsync(lobbyId));
        Assert.Equal((2, "ready", "Main story"), (guest.Lobby!.Members.Count, guest.Lobby.HostCampaign.Stage, guest.Lobby.HostCampaign.Campaign));
    }

    [Fact]
    public void StartArguments_HostOpensALobby_JoinJoinsIt_ANonNumericCodeJoinsNothing()
    {
        // The start argument host opens a lobby at once, and join: followed by an id joins it.
        var host = Launch(HostId, "Host", "host");
        Assert.Equal((true, 0), (host.Lobby!.InLobby, host.Lobby.MySlot));
        var guest = Launch(GuestId, "Guest", "join:" + host.Lobby.LobbyId);
        Assert.Equal((host.Lobby.LobbyId, 1), (guest.Lobby!.LobbyId, guest.Lobby.MySlot));

        // A code that is not a number is logged and joins nothing.
        var lost = Launch(GuestId + 1, "Lost", "join:abc");
        Assert.Null(lost.Lobby);
        Assert.Contains(_log, line => line.Contains("\"abc\" is not a lobby code"));
    }

    [Fact]
    public async Task Join_FullOrMissingLobby_IsRefused()
    {
        var host = Launch(HostId, "Host", "host");
        ulong lobbyId = host.Lobby!.LobbyId;
        // Three guests join, making four members with the host, so the lobby reports full for the
        // next account.
        for (ulong i = 1; i <= 3; i++) Launch(HostId + i, "Guest " + i, "join:" + lobbyId);
        var late = Launch(HostId + 4, "Late");

        Assert.False(await late.Ctrl.JoinPublicLobbyAsync(lobbyId));
        // An unknown id is refused too. Both refusals return false, leave no lobby and log their
        // reason.
        Assert.False(await late.Ctrl.JoinPublicLobbyAsync(12345));
        Assert.Null(late.Lobby);
        Assert.Contains(_log, line => line.Contains($"Could not join lobby {lobbyId}: the lobby is full."));
        Assert.Contains(_log, line => line.Contains("Could not join lobby 12345: there is no such lobby."));
    }

    [Fact]
    public async Task GameAndMods_PresenceFollowsTheGame_MessagesFlowBetweenGames_RatesShow_PingLogsRoundTrips()
    {
        var host = Launch(HostId, "Host", "host");
        var guest = Launch(GuestId, "Guest", "join:" + host.Lobby!.LobbyId);
        var presence = new ConcurrentQueue<GamePresence>();
        host.Ctrl.GamePresenceChanged += presence.Enqueue;
        // The game stand-in, in a game folder of its own.
        string gameRoot = Directory.CreateTempSubdirectory("dd2-game-").FullName;
        // The game program's files are copied from the test output into a fresh folder, so it runs
        // apart from other tests' games.
        foreach (string file in new[] { "DD2", "DD2.dll", "DD2.deps.json", "DD2.runtimeconfig.json", "MandarinJuiceCore.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(gameRoot, file));
        // The game runs under the host's id, and the host launcher reports it as Starting.
        var game = _game = Process.Start(new ProcessStartInfo(Path.Combine(gameRoot, "DD2")) { Environment = { ["STEAM_STUB_ID"] = HostId.ToString() } })!;
        await Until(() => presence.Contains(GamePresence.Starting));
        var modUp = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Ctrl.ModConnectionChanged += up => { if (up) modUp.TrySetResult(); };
        NetStats? rates = null;
        // Rates are kept only once traffic flows in both directions.
        host.Ctrl.NetStatsChanged += stats => { if (stats.SentPerSec > 0 && stats.RecvPerSec > 0) rates = stats; };
        var hostGame = new ConcurrentQueue<string>();
        var guestGame = new ConcurrentQueue<string>();
        using var quit = new CancellationTokenSource();
        // Each game reads the port setting of the launcher that started it.
        Environment.SetEnvironmentVariable(LauncherController.ModPortVariable, host.ModPort.ToString());
        // Each RunAsync call comes right after the port change it depends on, so the two mods
        // connect to different launchers.
        var hostMod = ModSocket.RunAsync(hostGame.Enqueue, quit.Token);
        Environment.SetEnvironmentVariable(LauncherController.ModPortVariable, guest.ModPort.ToString());
        var guestMod = ModSocket.RunAsync(guestGame.Enqueue, quit.Token);

        await modUp.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Until(() => presence.Contains(GamePresence.Running));
        // Each mod receives a state message from its launcher, and traffic between the launchers
        // shows in the rates and in the guest's received packets.
        await Until(() => hostGame.Any(line => line.StartsWith("[mod] received: {\"type\":\"state\"")));
        await Until(() => guestGame.Any(line => line.StartsWith("[mod] received: {\"type\":\"state\"")));
        await Until(() => rates is { TotalSent: > 0, TotalRecv: > 0 });
        Assert.Contains(host.Ctrl.PeerStatsSnapshot, peer => peer.SteamId == GuestId && peer.RecvPackets > 0);

        // One ping over each channel, each logging a round trip to the guest.
        host.Ctrl.Ping(true);
        host.Ctrl.Ping(false);
        await Until(() => _log.Any(line => line.Contains("Ping Guest (reliable):")) && _log.Any(line => line.Contains("Ping Guest (unreliable):")));

        var modDown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Ctrl.ModConnectionChanged += up => { if (!up) modDown.TrySetResult(); };
        // Cancelling the mods makes the host report its mod link down.
        quit.Cancel();
        await Task.WhenAll(hostMod, guestMod);
        await modDown.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Writing quit to control.txt ends the game, after which the presence returns to
        // NotRunning.
        File.WriteAllText(Path.Combine(gameRoot, "control.txt"), "quit\n");
        await game.WaitForExitAsync();
        await Until(() => presence.LastOrDefault() == GamePresence.NotRunning);
        Directory.Delete(gameRoot, true);
    }
}
