/*
 * Drives a whole campaign hosting run. The constructor builds a temporary home with a game folder,
 * an imported character and a campaign made from it. It also points the controller at a free
 * loopback mod port and the STEAM_STUB variables, starts it and opens a private lobby. Each test
 * calls Run, which starts RunSelectedCampaignHostAsync, keeps its task in _run and collects its
 * progress in _reports through the Reports adapter. Reported polls that queue and surfaces the
 * run's failure, and Control sends a player action to the game, so a test alternates between
 * waiting for a state and sending the next action. Dispose kills any game started from this
 * folder, stops the controller, clears the process-wide variables and deletes the home.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using DD2;
using DD2CoopLauncher.Core;
using Rensania;

namespace DD2CoopLauncher.Tests;

// Hosting a campaign through LauncherController, Rensania and the game stand-in, which the test plays
// through its control input: a Steam library with the stand-in as DD2.exe and co-op files on, the
// host's imported character with a campaign created from it, and a lobby the host owns.
[Collection("Game process")]
public sealed class CampaignHostTests : IDisposable
{
    /// <summary>
    /// The offset 5151 added to the shared base also appears as the userdata folder name of the
    /// saves below, so the save folder and the account id agree.
    /// </summary>
    const ulong Host = 76561197960265728UL + 5151;
    /// <summary>
    /// A fresh temporary home per test, holding the game folder, saves and profiles, so no state
    /// carries over between tests.
    /// </summary>
    readonly string _home = Directory.CreateTempSubdirectory("dd2-host-").FullName;
    readonly string _root, _character, _campaign;
    readonly LauncherController _ctrl = new();
    /// <summary>
    /// Filled from whatever thread the run reports on and read by the test at the same time, which
    /// is why a concurrent queue is used.
    /// </summary>
    readonly ConcurrentQueue<SelectedCampaignHostStatus> _reports = new();
    /// <summary>
    /// Last snapshot raised by LobbyChanged; Host raises it before returning, so it is set once the
    /// constructor ends.
    /// </summary>
    LobbySnapshot? _lobby;
    /// <summary>
    /// The latest run's task, so Reported can rethrow that run's exception instead of waiting out
    /// its timeout.
    /// </summary>
    Task? _run;

    public CampaignHostTests()
    {
        _root = Path.Combine(_home, "steamapps", "common", "Dragons Dogma 2");
        GameStandIn.Install(_root, true);
        var saves = Path.Combine(_home, "userdata", "5151", "2054970", "remote", "win64_save");
        SaveWriter.NewGame(saves, Host, 1, new SaveCharacter("Arisen", "Rook"));
        // The imported save files are backdated by an hour, so files written later during the test
        // carry clearly newer times.
        foreach (var file in Directory.GetFiles(saves)) File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
        var store = new SaveProfiles(_root);
        // Import returns the character profile whose Id the runs use, and CreateOwnedCampaign
        // returns the campaign record as JSON, from which its Id is read.
        _character = store.Import(saves, "Arisen", 1, Host).Id!;
        _campaign = store.CreateOwnedCampaign(_character, Host.ToString(), 4, "Vernworth run").GetProperty("Id").GetString()!;

        // Port 0 lets the system pick a free loopback port, which is read, released and handed to
        // the controller as its mod port.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        Environment.SetEnvironmentVariable(LauncherController.ModPortVariable, ((IPEndPoint)port.LocalEndpoint).Port.ToString());
        port.Stop();
        // These variables are process-wide and must be in place before Start; Dispose sets them
        // back to null.
        Environment.SetEnvironmentVariable("STEAM_STUB_HUB", Path.Combine(_home, "hub"));
        Environment.SetEnvironmentVariable("STEAM_STUB_ID", Host.ToString());
        Environment.SetEnvironmentVariable("STEAM_STUB_NAME", "Host");
        _ctrl.LobbyChanged += snapshot => _lobby = snapshot;
        // Start returns whether Steam was found, so it must be true with STEAM_STUB_ID set.
        Assert.True(_ctrl.Start(null));
        // false opens a private lobby, which the hosting run and UpdateHostedLobby then describe.
        _ctrl.Host(false, "", null);
    }

    public void Dispose()
    {
        // A game this test left running (in its own game folder) is closed.
        foreach (var game in Process.GetProcessesByName("DD2.exe").Concat(Process.GetProcessesByName("DD2")))
            using (game)
                if (game.MainModule?.FileName.StartsWith(_root) == true) { game.Kill(); game.WaitForExit(); }
        // The controller stops only after any game has exited, and the home is deleted last
        // because the game folder lies inside it.
        _ctrl.Stop();
        foreach (var name in new[] { "STEAM_STUB_HUB", "STEAM_STUB_ID", "STEAM_STUB_NAME", LauncherController.ModPortVariable })
            Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_home, true);
    }

    /// <summary>
    /// Report enqueues synchronously on the calling thread, so statuses keep the order in which
    /// they were reported; Progress&lt;T&gt; would post each one through a synchronization context
    /// or the thread pool instead.
    /// </summary>
    sealed class Reports(ConcurrentQueue<SelectedCampaignHostStatus> queue) : IProgress<SelectedCampaignHostStatus>
    {
        public void Report(SelectedCampaignHostStatus value) => queue.Enqueue(value);
    }

    /// <summary>
    /// The run uses the test's game folder, an exe folder under the home and no socket source. Its
    /// task is stored in _run before it is returned, so Reported always watches the latest run.
    /// </summary>
    Task<SelectedCampaignHostResult> Run(CancellationToken token, string? campaign = null)
    {
        var run = _ctrl.RunSelectedCampaignHostAsync(new InstallPaths(_root, Path.Combine(_home, "exe"), null), _character,
            campaign ?? _campaign, "Vernworth run", null, new Reports(_reports), token);
        _run = run;
        return run;
    }

    // The first report matching, while the run goes on (its failure ends the wait).
    async Task<SelectedCampaignHostStatus> Reported(Func<SelectedCampaignHostStatus, bool> match)
    {
        // Polls every 50 ms for up to 60 seconds. Awaiting a completed run throws at once if it
        // faulted or was cancelled, while a run that ended normally just lets polling go on.
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(50))
        {
            // FirstOrDefault scans all reports from the start, so a status reported before the
            // call still matches.
            if (_reports.FirstOrDefault(match) is { } found) return found;
            if (_run is { IsCompleted: true }) await _run;
        }
        // The timeout message carries the last status, showing where the run stopped.
        throw new TimeoutException("Last report: " + _reports.LastOrDefault());
    }

    // A player's action in the game, once the last one was read.
    Task Control(string line) => GameStandIn.Control(_root, line);

    /// <summary>
    /// Composition pauses at waiting_for_continue until the player continues. Only after that does
    /// the run report hosting with the native state playing.
    /// </summary>
    async Task Hosting()
    {
        await Reported(status => status.Composition?.State == "waiting_for_continue");
        await Control("continue");
        await Reported(status => status.State == "hosting" && status.Hosting?.Native?.State == "playing");
    }

    /// <summary>
    /// The account id as a string, the form SaveProfiles takes for campaign owners.
    /// </summary>
    string Owner => Host.ToString();

    [Fact]
    public async Task HostingJob_ComposesAtTheTitle_Hosts_AndPublishesTheCampaignWhenTheGameCloses()
    {
        var store = new SaveProfiles(_root);
        // The last saved time before the run, compared after publication to show that the campaign
        // was rewritten.
        var savedBefore = store.CampaignLastSavedUtc(store.GetOwnedCampaign(_campaign, Owner));
        var run = Run(CancellationToken.None);
        await Hosting();
        // FromProgress turns the latest report, hosting with the game playing, into the lobby
        // stage ready, as the mapping test below also shows.
        _ctrl.UpdateHostedLobby("Vernworth run", true, HostCampaignStatus.FromProgress(_reports.Last()));
        Assert.Equal(("ready", "Vernworth run"), (_lobby!.HostCampaign.Stage, _lobby.HostCampaign.Campaign));
        // The running game answers the host presence probe with its gameplay load.
        using (var routing = JsonDocument.Parse(File.ReadAllBytes(store.SessionFile)))
        {
            // The probe starts with the nonce read from the session file the run wrote. It is
            // polled up to 40 times 50 ms apart, about two seconds, until the game says it is
            // playing. GameLoadId above zero shows that a load was reported, and FailureReason
            // becomes the assertion message.
            var probe = store.BeginCampaignPlayHostProbe(_character, routing.RootElement.GetProperty("nonce").GetString()!);
            for (int i = 0; i < 40 && !probe.IsPlaying(); i++) await Task.Delay(50);
            Assert.True(probe.IsPlaying() && probe.GameLoadId > 0, probe.FailureReason);
        }
        // The play evidence names the hash of the session's publisher record.
        var session = Assert.Single(Directory.GetDirectories(store.OwnedCampaignSessionsDirectory));
        // The publisher record's bytes are hashed with SHA-256 and compared as the uppercase hex
        // that Convert.ToHexString produces.
        using (var evidence = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(session, "play-evidence.json"))))
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(session, "play-publisher.json")))),
                evidence.RootElement.GetProperty("PublisherSha256").GetString());
        // Going to the title before quitting lets the run observe at_title while the game still
        // runs; the result then reports an available checkpoint.
        await Control("title");
        await Reported(status => status.Hosting?.Native?.State == "at_title");
        await Control("quit");
        Assert.True((await run).CheckpointAvailable);

        // Distinct keeps first appearances in order, so this fixes both the set of run states and
        // their sequence.
        Assert.Equal(["checking_selection", "preparing_sources", "composing", "preparing_play", "reserving_lobby", "starting_game", "hosting", "closed"],
            _reports.Select(status => status.State).Distinct());
        // OfType<string> drops the null Composition states of reports outside composition.
        Assert.Equal(["launching_game", "capturing", "planning", "preparing_handoff", "waiting_for_continue", "loading_world", "saving_arrival",
            "verifying_arrival", "awaiting_live_handoff"], _reports.Select(status => status.Composition?.State).OfType<string>().Distinct());
        var campaign = store.GetOwnedCampaign(_campaign, Owner);
        // Revision 1 after this one published session, with one backup of the previous world, no
        // recovery pending and the session file removed.
        Assert.Equal(1, campaign.GetProperty("Revision").GetInt64());
        Assert.True(store.CampaignLastSavedUtc(campaign) > savedBefore);
        Assert.Single(store.GetCampaignBackups(_campaign));
        Assert.False(store.HasPendingCampaignSaveRecovery);
        Assert.False(File.Exists(store.SessionFile));
        // The character's latest checkpoint is the published one, read back through its completion.
        Assert.NotNull(store.GetLatestCharacterCheckpoint(_character));
    }

    [Fact]
    public async Task Failures_BeforeTheGame_InTheComposition_AndInTheRunningSession()
    {
        // A fresh GUID matches none of this account's campaigns, so the run fails before any game
        // is started.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(default, Guid.NewGuid().ToString("N")));
        Assert.Equal("The selected campaign is not one of this Steam account's campaigns.", refused.Message);
        Assert.False(SaveProfiles.GameRunning());

        var composing = Run(default);
        await Reported(status => status.Composition?.State == "waiting_for_continue");
        // fail followed by a message makes the game report a failure with that text. The run
        // rethrows it as the exception message and reports composition state failed.
        await Control("fail The world would not load");
        Assert.Equal("The world would not load", (await Assert.ThrowsAsync<InvalidOperationException>(() => composing)).Message);
        Assert.Contains(_reports, status => status is { State: "composing", Composition: { State: "failed", Error: "The world would not load" } });
        // No game is left running after a composition failure, so the next run starts from a
        // closed game.
        Assert.False(SaveProfiles.GameRunning());

        // Cleared so that statuses from the earlier runs cannot satisfy Reported for this one.
        _reports.Clear();
        var run = Run(default);
        await Hosting();
        // A failure while hosting does not end the run. It reports closing_game with the native
        // error, which maps to the lobby stage error, and the run completes only once the player
        // quits.
        await Control("fail The dragon ate the save");
        var closing = await Reported(status => status.State == "closing_game");
        Assert.Equal("The dragon ate the save", closing.Hosting?.Native?.Error);
        Assert.Equal("error", HostCampaignStatus.FromProgress(closing));
        await Control("quit");
        await run;
        Assert.Equal("closed", _reports.Last().State);
    }

    [Fact]
    public async Task Cancelling_ReturnsAtOnce_RevokesThePermit_AndTheSavesAreRecoveredAfterTheGameCloses()
    {
        using var leave = new CancellationTokenSource();
        var run = Run(leave.Token);
        await Hosting();
        // A save made in the game before cancelling leaves session saves that must be recovered
        // once the game closes.
        await Control("save");
        var watch = Stopwatch.StartNew();
        // Cancelling has to end the run within two seconds while the game keeps running, and the
        // session's play permit is marked revoked.
        leave.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));
        Assert.True(SaveProfiles.GameRunning());
        var store = new SaveProfiles(_root);
        var session = Assert.Single(Directory.GetDirectories(store.OwnedCampaignSessionsDirectory));
        Assert.Contains("\"revoked\"", File.ReadAllText(Path.Combine(session, "play-permit.json")));

        await Control("quit");
        // Waits up to five seconds, 100 checks 50 ms apart, for the game to exit before checking
        // that recovery is pending.
        for (int i = 0; i < 100 && SaveProfiles.GameRunning(); i++) await Task.Delay(50);
        Assert.True(store.HasPendingCampaignSaveRecovery);
        // RecoverCampaignSaves returns true when it recovered something, and the recovered saves
        // publish the campaign at revision 1.
        Assert.True(store.RecoverCampaignSaves(Owner));
        Assert.Equal(1, store.GetOwnedCampaign(_campaign, Owner).GetProperty("Revision").GetInt64());
    }

    [Fact]
    public void FromProgress_MapsEachHostStateToTheLobbyStage()
    {
        // Builds a status whose hosting part carries the given native state, error and optional
        // export status, with the other observation fields left empty.
        static SelectedCampaignHostStatus Native(string state, string native, string? error = null, CampaignExportStatus? export = null) =>
            new(state, null, new CampaignHostingStatus(new ManagedCampaignObservation(native, error, null, 0, false, null), export));
        // Each status maps to the stage at the same position. For example, hosting with playing
        // gives ready, and an export waiting_for_host gives sharing_waiting. A closing_game with a
        // native failure gives error, while a bare closing_game gives closing.
        Assert.Equal(
            ["preparing", "preparing", "starting", "starting", "ready", "at_title", "sharing_waiting", "sharing", "error", "closing", "closing"],
            new[]
            {
                new SelectedCampaignHostStatus("checking_selection"), new("composing", new("waiting_for_continue")),
                new("preparing_play"), Native("starting_game", "starting"), Native("hosting", "playing"), Native("hosting", "at_title"),
                Native("hosting", "playing", export: new("waiting_for_host")), Native("hosting", "playing", export: new("preparing")),
                Native("closing_game", "failed", "Lost"), new("closing_game"), new("closed")
            }.Select(HostCampaignStatus.FromProgress));
    }
}
