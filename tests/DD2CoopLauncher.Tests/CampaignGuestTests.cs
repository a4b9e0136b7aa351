/*
 * Runs the co-op campaign flow end to end over the Steam client, once as host and once as guest,
 * with one game per machine. Each side runs as a real LauncherController while the test or a
 * FakeHost speaks the other side's JSON packets on channel 1. Progress from either run lands in
 * one shared queue, and Reported polls that history; the run in _run is awaited when it ends
 * early, so its exception replaces a timeout. STEAM_STUB_ID is set just before each controller or
 * client is created, which is how each gets its account.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DD2;
using DD2CoopLauncher.Core;
using Rensania;
using Steamworks;

namespace DD2CoopLauncher.Tests;

// Joining a host's campaign and serving guests from a hosted session, over the Steam stand-in. One
// machine runs one game, so each test plays one side through LauncherController and the game
// stand-in, and drives the other side's launcher messages directly.
[Collection("Game process")]
public sealed class CampaignGuestTests : IDisposable
{
    /// <summary>
    /// Two distinct fixed account IDs; every install, session and packet address below uses one of
    /// them.
    /// </summary>
    const ulong Host = 76561197960265728UL + 6161, Guest = 76561197960265728UL + 7171;
    /// <summary>
    /// Root for every install, save folder and the hub; Dispose deletes it recursively.
    /// </summary>
    readonly string _home = Directory.CreateTempSubdirectory("dd2-guest-").FullName;
    readonly List<LauncherController> _controllers = new();
    readonly List<SteamClient> _clients = new();
    /// <summary>
    /// Holds every progress report from host and guest runs, so a match can be found even if it was
    /// reported before the wait began.
    /// </summary>
    readonly ConcurrentQueue<object> _reports = new();
    /// <summary>
    /// The run currently under test; Reported awaits it once it completes so a failure surfaces as
    /// its own exception.
    /// </summary>
    Task? _run;

    public CampaignGuestTests()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped before
        // the launcher is told that port.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        Environment.SetEnvironmentVariable(LauncherController.ModPortVariable, ((IPEndPoint)port.LocalEndpoint).Port.ToString());
        port.Stop();
        Environment.SetEnvironmentVariable("STEAM_STUB_HUB", Path.Combine(_home, "hub"));
    }

    public void Dispose()
    {
        // Games are killed and waited on before the controllers stop and the temp folder is
        // deleted, so no running game still has files open under it.
        foreach (var game in Process.GetProcessesByName("DD2.exe").Concat(Process.GetProcessesByName("DD2"))) { game.Kill(); game.WaitForExit(); }
        foreach (var controller in _controllers) controller.Stop();
        foreach (var client in _clients) client.Dispose();
        // Clears every variable the tests set, so the next test in the collection starts from
        // none.
        foreach (var name in new[] { "STEAM_STUB_HUB", "STEAM_STUB_ID", "STEAM_STUB_NAME", LauncherController.ModPortVariable })
            Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_home, true);
    }

    // A Steam library with the game stand-in and co-op files on, and a character imported from a
    // new game of that account; with a campaign created from it for the host.
    (string Root, string Character, string? Campaign) Install(ulong account, string name, bool campaign)
    {
        // Each account gets its own home named after the character, with the game under a Steam
        // library path.
        string home = Path.Combine(_home, name), root = Path.Combine(home, "steamapps", "common", "Dragons Dogma 2");
        GameStandIn.Install(root, true);
        var saves = Path.Combine(home, "saves");
        SaveWriter.NewGame(saves, account, 1, new SaveCharacter(name, "Pawn"));
        foreach (var file in Directory.GetFiles(saves)) File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
        var store = new SaveProfiles(root);
        string character = store.Import(saves, name, 1, account).Id!;
        // The campaign Id is read from the returned JSON; it is null when no campaign is asked
        // for.
        return (root, character, campaign ? store.CreateOwnedCampaign(character, account.ToString(), 4, "Vernworth run").GetProperty("Id").GetString() : null);
    }

    LauncherController Launcher(ulong id)
    {
        // Set immediately before the controller is created and started, the order each side relies
        // on for its account.
        Environment.SetEnvironmentVariable("STEAM_STUB_ID", id.ToString());
        var controller = new LauncherController();
        _controllers.Add(controller);
        // Start must succeed; the controller is tracked so Dispose stops it even if an assertion
        // fails later.
        Assert.True(controller.Start(null));
        return controller;
    }

    // The other side's launcher, signed in to the same Steam stand-in.
    SteamClient Peer(ulong id)
    {
        Environment.SetEnvironmentVariable("STEAM_STUB_ID", id.ToString());
        var client = SteamClient.Init()!;
        _clients.Add(client);
        return client;
    }

    static void Send(SteamClient from, ulong to, object message) =>
        Assert.True(from.SendP2PPacket(new CSteamID(to), JsonSerializer.SerializeToUtf8Bytes(message), EP2PSend.Reliable, 1));

    static IEnumerable<JsonObject> Receive(SteamClient client)
    {
        // Drains channel 1 lazily as the caller enumerates; only packets starting with '{' are
        // parsed, others are dropped.
        while (client.ReadP2PPacket(out byte[] data, out _, 1))
            if (data.Length > 0 && data[0] == '{') yield return JsonNode.Parse(data)!.AsObject();
    }

    /// <summary>
    /// Enqueues on the caller's thread, unlike Progress&lt;T&gt;, which posts through the captured
    /// synchronization context, so reports are in the queue as soon as Report returns.
    /// </summary>
    sealed class Reports<T>(ConcurrentQueue<object> queue) : IProgress<T>
    {
        public void Report(T value) => queue.Enqueue(value!);
    }

    async Task<T> Reported<T>(Func<T, bool> match)
    {
        // Polls every 50 ms for up to 60 s.
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(50))
        {
            if (_reports.OfType<T>().FirstOrDefault(match) is { } found) return found;
            // A run that finished with an error rethrows here; one that finished normally leaves
            // the loop to time out unless a match appears.
            if (_run is { IsCompleted: true }) await _run;
        }
        throw new TimeoutException("Last report: " + _reports.LastOrDefault());
    }

    static Task Control(string root, string line) => GameStandIn.Control(root, line);

    // The host as the guest meets it: a lobby, the offer of a checkpoint bundle of the host's
    // campaign (its manifest hash named in the session, or tampered), its artifacts (all, or the
    // first chunk before the host leaves), its quest story, the session's heartbeat and, once
    // asked, play grants.
    sealed class FakeHost(SteamClient steam, CampaignCheckpointBundle bundle, string campaignId)
    {
        /// <summary>
        /// The private lobby of four is created when the FakeHost is constructed, so JoinFakeHost
        /// can hand its ID to the guest before Run starts.
        /// </summary>
        public readonly CSteamID Lobby = steam.CreateLobby(ELobbyType.Private, 4);
        /// <summary>
        /// Volatile because the test thread flips these while Run loops on a pool thread.
        /// </summary>
        public volatile bool Granting = true, Tamper, LeaveMidDownload;
        public string? PlayId, Story;

        public async Task Run(CancellationToken token)
        {
            steam.SetLobbyData(Lobby, "stage", "ready");
            string gameId = Guid.NewGuid().ToString("N"), sessionId = Guid.NewGuid().ToString("N");
            string? joinId = null;
            while (!token.IsCancellationRequested)
            {
                foreach (var message in Receive(steam))
                {
                    // Only the first campaign_request is answered; once joinId is set, later
                    // requests are ignored.
                    if (message["Type"]!.GetValue<string>() == "campaign_request" && joinId is null)
                    {
                        joinId = Guid.NewGuid().ToString("N");
                        // When Tamper is set, the offered hash is the uppercase hex SHA-256 of a
                        // fixed text, so it cannot match the sent manifest.
                        string hash = Tamper ? SHA256.HashData(Encoding.UTF8.GetBytes("tampered")).Aggregate("", (text, b) => text + b.ToString("X2")) : bundle.ManifestSha256;
                        var session = new CampaignHostSession(Lobby.ToString(), Host.ToString(), Guest.ToString(), sessionId, joinId, campaignId,
                            bundle.Manifest.GetProperty("Revision").GetInt64(), hash);
                        Send(steam, Guest, new { Type = "campaign_offer", Session = session, Manifest = Convert.ToBase64String(bundle.ReadManifest()), GameId = gameId });
                        // Every artifact goes out in 4096-byte chunks tagged with name, offset and
                        // the offered hash; a 10000-byte file gives chunks at 0, 4096 and 8192,
                        // the last 1808 bytes long.
                        foreach (var name in CampaignCheckpointBundle.ArtifactNames(bundle.Manifest))
                        {
                            byte[] bytes = bundle.ReadArtifact(name);
                            for (int offset = 0; offset < bytes.Length; offset += 4096)
                            {
                                Send(steam, Guest, new { Type = "chunk", Sha256 = hash, Name = name, Offset = offset, Data = Convert.ToBase64String(bytes, offset, Math.Min(4096, bytes.Length - offset)) });
                                // With LeaveMidDownload set, only the first chunk is sent; after
                                // one second the host leaves the lobby and Run returns, so
                                // heartbeats stop too.
                                if (!LeaveMidDownload) continue;
                                await Task.Delay(1000);
                                steam.LeaveLobby(Lobby);
                                return;
                            }
                        }
                        // The story is sent only after every chunk, and only when one was given.
                        if (Story != null) Send(steam, Guest, new { Type = "story", Sequence = 1, Canonical = Story });
                    }
                    else if (message["Type"]!.GetValue<string>() == "play_request" && message["JoinId"]?.GetValue<string>() == joinId)
                        PlayId = message["Binding"]!["PlayId"]!.GetValue<string>();
                }
                // Every pass, about once a second, sends the heartbeat; a 3000 ms grant follows
                // only once a PlayId is known and Granting is still true, so clearing Granting
                // stops the grants while heartbeats continue.
                Send(steam, Guest, new { Type = "host_state", SessionId = sessionId });
                if (PlayId != null && Granting) Send(steam, Guest, new { Type = "play_grant", PlayId, RemainingMs = 3000 });
                // Cancelling the token makes this delay throw, which ends Run as canceled; callers
                // wait with WhenAny or ignore the task, so that is never rethrown.
                await Task.Delay(1000, token);
            }
        }
    }

    (LauncherController Guest, FakeHost Host, string Root, string Character, Task Serving) JoinFakeHost(CancellationToken stop, string tag = "")
    {
        // The tag keeps a second join in the same test from reusing the first join's folders.
        var host = Install(Host, "Hostess" + tag, true);
        var bundle = new SaveProfiles(host.Root).GetHostCampaignCheckpoint(host.Campaign!, 0);
        // The host's client is created before the guest's launcher, since each sets STEAM_STUB_ID
        // just before signing in.
        var fake = new FakeHost(Peer(Host), bundle, host.Campaign!);
        var guest = Install(Guest, "Wanderer" + tag, false);
        var controller = Launcher(Guest);
        controller.Join(fake.Lobby.m_SteamID);
        // Join is called before the fake host starts serving, so the guest is already pointed at
        // the lobby.
        return (controller, fake, guest.Root, guest.Character, Task.Run(() => fake.Run(stop)));
    }

    /// <summary>
    /// Stores the run in _run so Reported can surface its failure; the guest's launcher folder is a
    /// fixed path under the temp root.
    /// </summary>
    Task<SelectedCampaignGuestResult> Join(LauncherController controller, string root, string character) =>
        (Task<SelectedCampaignGuestResult>)(_run = controller.RunSelectedCampaignGuestAsync(new InstallPaths(root, Path.Combine(_home, "exe"), null),
            character, "Shared campaign", null, new Reports<SelectedCampaignGuestStatus>(_reports), default));

    [Fact]
    public async Task CampaignJob_TheHostServesItsLiveWorld_TheGuestJoinsAndPlaysUntilTheGrantsStop_AndKeepsItsProgress()
    {
        // The host hosts its campaign in its game; a guest's launcher asks for the world and to play.
        var (hostRoot, character, campaign) = Install(Host, "Hostess", true);
        // The latest lobby snapshot is kept so the test can read the lobby ID once Host returns.
        var host = Launcher(Host);
        LobbySnapshot? lobby = null;
        host.LobbyChanged += snapshot => lobby = snapshot;
        host.Host(false, "", null);
        var asking = Peer(Guest);
        // The test's client joins the host's lobby as the guest account before the host starts
        // serving.
        Assert.Equal(EChatRoomEnterResponse.Success, asking.JoinLobby(new CSteamID(lobby!.LobbyId)));
        // The host's game is signed in to the host's account.
        Environment.SetEnvironmentVariable("STEAM_STUB_ID", Host.ToString());
        var hosting = _run = host.RunSelectedCampaignHostAsync(new InstallPaths(hostRoot, Path.Combine(_home, "exe"), null), character, campaign!,
            "Vernworth run", null, new Reports<SelectedCampaignHostStatus>(_reports), default);
        // The host's game waits at the title after composition until the test sends continue.
        await Reported<SelectedCampaignHostStatus>(status => status.Composition?.State == "waiting_for_continue");
        await Control(hostRoot, "continue");
        await Reported<SelectedCampaignHostStatus>(status => status.State == "hosting" && status.Hosting?.Native?.State == "playing");
        // The next export is made to fail; the checks after the offer expect that error to be
        // shown and then cleared.
        await Control(hostRoot, "interrupt-export");
        Send(asking, Host, new { Type = "campaign_request", Id = "join-1" });
        JsonObject? offer = null, story = null;
        var chunks = new List<JsonObject>();
        var grants = 0;
        // Reads until the first play grant arrives or 60 s pass, polling every 100 ms.
        for (var watch = Stopwatch.StartNew(); grants == 0 && watch.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(100))
            foreach (var message in Receive(asking))
                switch (message["Type"]!.GetValue<string>())
                {
                    case "campaign_offer":
                        offer = message;
                        // The offer is answered at once with a play_request carrying its JoinId, a
                        // new PlayId and the offered GameId.
                        var issued = message["Session"].Deserialize<CampaignHostSession>()!;
                        Send(asking, Host, new { Type = "play_request", JoinId = issued.JoinId, Binding = new CampaignPlaySession(issued, Guid.NewGuid().ToString("N"), message["GameId"]!.GetValue<string>()) });
                        break;
                    case "chunk": chunks.Add(message); break;
                    case "story": story = message; break;
                    case "play_grant": grants++; break;
                }
        Assert.True(grants > 0);
        var session = offer!["Session"].Deserialize<CampaignHostSession>()!;
        // The session must name both accounts and the campaign, at revision 1.
        Assert.Equal((Guest.ToString(), Host.ToString(), campaign, 1L), (session.GuestSteamId, session.HostSteamId, session.CampaignId, session.Revision));
        // Inspecting with the session's hash checks that the sent manifest is the one the session
        // names.
        var manifest = CampaignCheckpointBundle.InspectManifest(Convert.FromBase64String(offer["Manifest"]!.GetValue<string>()), session.SnapshotSha256);
        foreach (var name in CampaignCheckpointBundle.ArtifactNames(manifest))
        {
            // Chunks for each artifact are joined in the order received and hashed; ToHexString
            // gives uppercase hex, the form the fingerprint is compared in.
            byte[] bytes = chunks.Where(chunk => chunk["Name"]!.GetValue<string>() == name).SelectMany(chunk => Convert.FromBase64String(chunk["Data"]!.GetValue<string>())).ToArray();
            Assert.Equal(CampaignCheckpointBundle.ArtifactFingerprint(manifest, name).GetProperty("Sha256").GetString(), Convert.ToHexString(SHA256.HashData(bytes)));
        }
        // The interrupted copy was shown with its error and retried; once offered, no export is pending.
        var served = _reports.OfType<SelectedCampaignHostStatus>().Where(status => status.State == "hosting").ToList();
        // The error must appear after an earlier hosting report, and a later report must show no
        // pending export.
        int failed = served.FindIndex(status => status.Hosting?.Export?.Error != null);
        Assert.True(failed > 0 && served.Skip(failed).Any(status => status.Hosting?.Export is null));
        await Control(hostRoot, "quit");
        // Awaiting the host run after quit surfaces any error it ended with.
        await hosting;
        host.Stop();
        asking.Dispose();

        // The guest joins that world (one machine runs one game, so the host's launcher messages are
        // sent by the test): download, composition at the title, play while granted.
        using var stop = new CancellationTokenSource();
        // The guest now gets the revision 1 checkpoint and the story the real host sent.
        var fake = new FakeHost(Peer(Host), new SaveProfiles(hostRoot).GetHostCampaignCheckpoint(campaign!, 1), campaign!)
            { Story = story!["Canonical"]!.GetValue<string>() };
        var (root, guestCharacter, _) = Install(Guest, "Wanderer", false);
        var controller = Launcher(Guest);
        controller.Join(fake.Lobby.m_SteamID);
        _ = Task.Run(() => fake.Run(stop.Token));
        var logged = new ConcurrentQueue<string>();
        // Subscribed before the join starts so the host's quest-progress line cannot be missed.
        Log.OnLine += logged.Enqueue;
        var run = Join(controller, root, guestCharacter);
        await Reported<SelectedCampaignGuestStatus>(status => status.Composition?.State == "waiting_for_continue");
        await Control(root, "continue");
        var playing = await Reported<SelectedCampaignGuestStatus>(status => status.State == "playing");
        Assert.True(playing.Native!.GameLoadId > 0);
        // Waits up to 10 s for the line before asserting on it.
        for (int i = 0; i < 100 && !logged.Any(line => line.Contains("Quest progress from the host")); i++) await Task.Delay(100);
        Log.OnLine -= logged.Enqueue;
        Assert.Contains(logged, line => line.Contains("Quest progress from the host"));
        await Control(root, "title");
        await Reported<SelectedCampaignGuestStatus>(status => status.State == "at_title");
        // With grants stopped while heartbeats continue, the guest is expected to report
        // disconnected.
        fake.Granting = false;
        await Reported<SelectedCampaignGuestStatus>(status => status.State == "disconnected");
        await Control(root, "quit");
        Assert.True((await run).PersonalCaptureAvailable);
        stop.Cancel();

        var states = _reports.OfType<SelectedCampaignGuestStatus>().Select(status => status.State).Distinct().ToList();
        // Distinct keeps each state's first appearance, so this checks the first nine states in
        // order.
        Assert.Equal(["checking_selection", "discovering_campaign", "downloading_campaign", "preparing_sources", "composing", "publishing_arrival",
            "preparing_play", "requesting_play", "preparing_launch"], states.Take(9));
        // After playing, only these states may follow, in this order.
        Assert.Equal(["playing", "at_title", "disconnected", "closing"], states.SkipWhile(state => state != "playing"));
        var download = _reports.OfType<SelectedCampaignGuestStatus>().Last(status => status.Download != null).Download!;
        Assert.True(download.ReceivedBytes == download.TotalBytes && download.TotalBytes > 0);
        var store = new SaveProfiles(root);
        // The guest's latest character checkpoint must carry the PlayId it sent in its
        // play_request.
        Assert.Equal(fake.PlayId, store.GetLatestCharacterCheckpoint(guestCharacter)!.Value.GetProperty("Id").GetString());
        Assert.False(store.HasPendingCampaignSaveRecovery);
        Assert.False(File.Exists(store.SessionFile));
    }

    [Fact]
    public async Task GuestRefusals_OtherBuild_TamperedManifest_HostGoneDuringDownload()
    {
        using var stop = new CancellationTokenSource();
        var (controller, host, root, character, serving) = JoinFakeHost(stop.Token);
        // A local build of 1.0.1 against a host that publishes no build must be refused before any
        // download.
        controller.SetLocalBuild(new LocalBuild("1.0.1", true));
        var other = await Assert.ThrowsAsync<InvalidOperationException>(() => Join(controller, root, character));
        Assert.StartsWith("Your co-op build (1.0.1) differs from the host's (unknown).", other.Message);

        // An empty version publishes no build, like the host's.
        controller.SetLocalBuild(new LocalBuild("", true));
        // The next join gets an offer whose hash does not match its manifest.
        host.Tamper = true;
        var tampered = await Assert.ThrowsAsync<InvalidDataException>(() => Join(controller, root, character));
        Assert.Equal("Campaign bundle manifest differs from its offered hash.", tampered.Message);
        stop.Cancel();
        // WhenAny waits for the fake host to end without rethrowing its cancellation.
        await Task.WhenAny(serving);
        // The first controller is stopped before a second join creates another for the same guest
        // account.
        controller.Stop();

        using var again = new CancellationTokenSource();
        (controller, host, root, character, _) = JoinFakeHost(again.Token, "2");
        // The second fake host leaves after the first chunk.
        host.LeaveMidDownload = true;
        var gone = await Assert.ThrowsAsync<InvalidOperationException>(() => Join(controller, root, character));
        Assert.Equal("The host left or stopped answering.", gone.Message);
        // The download had started before the host left, and no game was left running.
        Assert.Contains(_reports.OfType<SelectedCampaignGuestStatus>(), status => status.State == "downloading_campaign");
        Assert.False(SaveProfiles.GameRunning());
        again.Cancel();
    }
}
