#pragma warning disable CS4014

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Rensania;
using Rensania.UI;
using DD2CoopLauncher.App.Services;

namespace DD2CoopLauncher.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly LauncherController _ctrl;
    /// <summary>
    /// Detected lazily by many methods with ??=, and replaced by a fresh detection on every
    /// integrity check.
    /// </summary>
    private InstallPaths? _paths;
    private IntegrityManifest? _manifest;
    private readonly string? _initialArg;

    /// <summary>
    /// The log view keeps only the most recent 600 lines.
    /// </summary>
    private const int LogCap = 600;
    private readonly LinkedList<string> _logLines = new();

    /// <summary>
    /// The integrity item with id "coopmod", or null when the last report had none. Campaign
    /// launches repair it when auto-sync is on.
    /// </summary>
    private IntegrityItem? _coopModItem;
    private PayloadManifest? _payload;
    private string? _localVersion;
    /// <summary>
    /// Starts true so the first ApplyLocalBuild runs unless the build version is null and in sync.
    /// </summary>
    private bool _localInSync = true;
    /// <summary>
    /// -1 until the first lobby snapshot arrives. 0 means this player hosts, and other values are
    /// guest slots.
    /// </summary>
    private int _mySlot = -1;
    /// <summary>
    /// Kept from the last lobby snapshot so that a bug report can include the members.
    /// </summary>
    private IReadOnlyList<LobbyMemberInfo> _lastMembers = new List<LobbyMemberInfo>();

    /// <summary>
    /// Set by the view. A copy request does nothing while it is unset.
    /// </summary>
    public Action<string>? CopyToClipboard;
    public Func<Task<string?>>? PickFolderAsync;

    /// <summary>Reveal the saved bug report (its folder) in the OS file manager. Set by the
    /// view; the view model stays UI-agnostic otherwise.</summary>
    public Action<string>? RevealReport { get; set; } = Platform.RevealInFileManager;

    /// <summary>Lets the user pick the folder to save the bug report in (a "Save as" dialog).
    /// Set by the view; the view model stays UI-agnostic otherwise.</summary>
    public Func<Task<string?>>? PickReportFolderAsync;

    public ObservableCollection<MemberViewModel> Members { get; }
    public ObservableCollection<FriendViewModel> Friends { get; }
    public ObservableCollection<IntegrityItemViewModel> IntegrityItems { get; }

    public RelayCommand HostCommand { get; }
    public RelayCommand JoinCommand { get; }
    public RelayCommand LeaveCommand { get; }
    public RelayCommand CopyLobbyIdCommand { get; }
    public RelayCommand RefreshFriendsCommand { get; }
    public RelayCommand OpenInviteCommand { get; }
    public RelayCommand CloseInviteCommand { get; }
    public RelayCommand ReCheckCommand { get; }
    public RelayCommand FixAllCommand { get; }
    public RelayCommand FixOneCommand { get; }
    public RelayCommand LaunchGameCommand { get; }
    public RelayCommand LaunchSoloCommand { get; }
    public RelayCommand DisableModsCommand { get; }
    public RelayCommand RestoreModsCommand { get; }
    public RelayCommand PingCommand { get; }
    public RelayCommand PingUCommand { get; }
    public RelayCommand SaveReportCommand { get; }
    public RelayCommand OpenFilesTabCommand { get; }
    public RelayCommand PickFolderCommand { get; }

    public const int PlayTabIndex = 0;
    public const int LobbiesTabIndex = 1;
    public const int FilesTabIndex = 2;
    public const int SaveManagementTabIndexValue = 4;
    private int _selectedTabIndex;
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            if (!SetField(ref _selectedTabIndex, value)) return;
            // Opening the lobbies tab starts a search automatically only before the browser has
            // first opened, and only while browsing is allowed.
            if (value == LobbiesTabIndex && !PublicBrowserOpen && CanBrowsePublicLobbies)
                BrowsePublicLobbies();
        }
    }

    private string _selfName = "Connecting…";
    public string SelfName { get => _selfName; set => SetField(ref _selfName, value); }

    private string _selfSteamIdText = "";
    public string SelfSteamIdText { get => _selfSteamIdText; set => SetField(ref _selfSteamIdText, value); }

    private bool _steamReady;
    public bool SteamReady { get => _steamReady; set => SetField(ref _steamReady, value); }
    public string SteamStatusText => SteamReady ? "Steam connected" : "Waiting for Steam…";
    public IBrush SteamStatusBrush => Brush(SteamReady ? "#4CC38A" : "#E0A23A");

    private bool _modConnected;
    /// <summary>
    /// The status pill depends on ModConnected and Presence together, so a change to either
    /// re-raises all five pill properties.
    /// </summary>
    public bool ModConnected { get => _modConnected; set { if (SetField(ref _modConnected, value)) RaiseModPillChanged(); } }

    private GamePresence _presence;
    public GamePresence Presence { get => _presence; set { if (SetField(ref _presence, value)) RaiseModPillChanged(); } }

    private void RaiseModPillChanged()
    {
        OnPropertyChanged(nameof(ModStatusText));
        OnPropertyChanged(nameof(ModStatusTip));
        OnPropertyChanged(nameof(ModStatusBrush));
        OnPropertyChanged(nameof(ModPillBackground));
        OnPropertyChanged(nameof(ModPillBorder));
    }

    /// <summary>The game is running but the mod never connected — the one state worth a red
    /// signal. A plain "not open yet" is not an error.</summary>
    private bool ModBroken => !ModConnected && Presence == GamePresence.Running;

    /// <summary>
    /// The order decides the text: connected, then mod broken, then game starting, then waiting.
    /// </summary>
    public string ModStatusText => ModConnected ? "Co-op ready" : ModBroken ? "Mod not loaded" : Presence == GamePresence.Starting ? "Game starting…" : "Waiting for game";

    public string ModStatusTip => ModConnected
        ? "Dragon's Dogma 2 is running and the co-op mod is connected. You're good to go."
        : ModBroken
            ? "Dragon's Dogma 2 is running, but the co-op mod didn't connect. Check the Files tab — co-op may be switched off, or the files may need repairing — then restart the game."
            : Presence == GamePresence.Starting
                ? "Dragon's Dogma 2 is loading. This turns green once the mod connects — no need to do anything."
                : "Nothing is wrong. This turns green on its own once you start Dragon's Dogma 2 with co-op installed.";

    public IBrush ModStatusBrush => Brush(ModConnected ? "#5BD08A" : ModBroken ? "#E06C6C" : "#A7AEBD");
    public IBrush ModPillBackground => Brush(ModConnected ? "#264CC38A" : ModBroken ? "#33E06C6C" : "#660B0C11");
    public IBrush ModPillBorder => Brush(ModConnected ? "#665BD08A" : ModBroken ? "#88E06C6C" : "#1AFFFFFF");

    private bool _inviteDialogOpen;
    public bool InviteDialogOpen { get => _inviteDialogOpen; set => SetField(ref _inviteDialogOpen, value); }

    private string _inviteStatus = "";
    public string InviteStatus { get => _inviteStatus; set => SetField(ref _inviteStatus, value); }

    private bool _inLobby;
    public bool InLobby { get => _inLobby; set => SetField(ref _inLobby, value); }
    public string LobbyStatusText => InLobby ? "In a lobby" : "Not in a lobby";

    private bool _notInLobby = true;
    public bool NotInLobby { get => _notInLobby; set => SetField(ref _notInLobby, value); }

    private string _sessionTitle = "";
    public string SessionTitle { get => _sessionTitle; set => SetField(ref _sessionTitle, value); }

    private string _playerCountText = "";
    public string PlayerCountText { get => _playerCountText; set => SetField(ref _playerCountText, value); }

    private string _lobbyIdText = "";
    public string LobbyIdText { get => _lobbyIdText; set => SetField(ref _lobbyIdText, value); }

    private string _joinIdText = "";
    public string JoinIdText
    {
        get => _joinIdText;
        // JoinCommand's can-execute parses this text, so every edit re-evaluates it.
        set { if (SetField(ref _joinIdText, value)) JoinCommand.RaiseCanExecuteChanged(); }
    }
    /// <summary>
    /// The lobby id from the previous snapshot. UpdateHostCampaignStatus compares it with the new
    /// one before it is overwritten.
    /// </summary>
    private ulong _lastLobbyId;

    private string _logText = "";
    public string LogText { get => _logText; set => SetField(ref _logText, value); }

    private string _netRateText = "↑ 0/s  ↓ 0/s";
    public string NetRateText { get => _netRateText; set => SetField(ref _netRateText, value); }

    private string _netRateDetailText = "No traffic yet.";
    public string NetRateDetailText { get => _netRateDetailText; set => SetField(ref _netRateDetailText, value); }

    private bool _hasIssues;
    public bool HasIssues
    {
        get => _hasIssues;
        // The integrity banner depends on both the issue flag and the folder flag, so it is
        // re-raised here.
        set { if (SetField(ref _hasIssues, value)) OnPropertyChanged(nameof(IntegrityBannerVisible)); }
    }

    private bool _dd2RootFound;
    public bool Dd2RootFound
    {
        get => _dd2RootFound;
        set
        {
            if (!SetField(ref _dd2RootFound, value)) return;
            OnPropertyChanged(nameof(Dd2RootMissing));
            OnPropertyChanged(nameof(Dd2RootBrush));
            OnPropertyChanged(nameof(IntegrityBannerVisible));
            RaiseSetupBlockerChanged();
        }
    }

    /// <summary>Set when the user picks a folder that isn't a Dragon's Dogma 2 install;
    /// cleared once they pick a correct one.</summary>
    private string? _folderPickError;
    public string? FolderPickError
    {
        get => _folderPickError;
        // Setting or clearing the error swaps the setup blocker between its wrong-folder and
        // missing-folder texts.
        set { if (SetField(ref _folderPickError, value)) RaiseSetupBlockerChanged(); }
    }
    public bool FolderPickErrorVisible => !string.IsNullOrEmpty(FolderPickError);
    private void RaiseSetupBlockerChanged()
    {
        OnPropertyChanged(nameof(FolderPickErrorVisible));
        OnPropertyChanged(nameof(SetupBlockerVisible));
        OnPropertyChanged(nameof(SetupBlockerPillText));
        OnPropertyChanged(nameof(SetupBlockerBannerText));
        OnPropertyChanged(nameof(SetupBlockerTitle));
        OnPropertyChanged(nameof(SetupBlockerBodyText));
    }
    /// <summary>
    /// The blocker shows when the root is missing or the last pick was rejected. The pick error
    /// wins when both apply.
    /// </summary>
    public bool SetupBlockerVisible => Dd2RootMissing || FolderPickErrorVisible;
    public string SetupBlockerPillText => FolderPickErrorVisible ? "Wrong folder" : "No game folder";
    public string SetupBlockerBannerText => FolderPickErrorVisible
        ? "That folder isn't your Dragon's Dogma 2 installation — click to pick again."
        : "Dragon's Dogma 2 folder not set — no files can be installed or checked, and the game will start without co-op. Click to choose it.";
    public string SetupBlockerTitle => FolderPickErrorVisible ? "That's not the Dragon's Dogma 2 folder" : "Set your game folder first";
    public string SetupBlockerBodyText => FolderPickErrorVisible
        ? FolderPickError!
        : "DD2gether can't find your Dragon's Dogma 2 installation, so it can't install or verify the co-op files — hosting or joining now would start the game without co-op. Choose the folder that contains DD2.exe (for example: …\\steamapps\\common\\Dragons Dogma 2).";

    public bool Dd2RootMissing => !Dd2RootFound;
    public IBrush Dd2RootBrush => Brush(Dd2RootFound ? "#D6DAE4" : "#E06C6C");
    /// <summary>
    /// Hidden while the root is missing, because the setup blocker already covers that case.
    /// </summary>
    public bool IntegrityBannerVisible => HasIssues && Dd2RootFound;

    private string _dd2RootText = "";
    public string Dd2RootText { get => _dd2RootText; set => SetField(ref _dd2RootText, value); }

    private string _reframeworkVersionText = "";
    public string ReframeworkVersionText { get => _reframeworkVersionText; set => SetField(ref _reframeworkVersionText, value); }

    private string _bannerText = "";
    public string BannerText { get => _bannerText; set => SetField(ref _bannerText, value); }

    public string IntegritySummaryText => !Dd2RootFound ? "No game folder" : HasIssues ? "Action needed" : "All files OK";
    public IBrush IntegritySummaryBrush => Brush(!Dd2RootFound ? "#E06C6C" : HasIssues ? "#E0A23A" : "#4CC38A");

    private bool _autoSyncOnLaunch;
    public bool AutoSyncOnLaunch
    {
        get => _autoSyncOnLaunch;
        // Saved to local settings on every change. The constructor reads the value back into the
        // field with a default of true, without saving it again.
        set { if (SetField(ref _autoSyncOnLaunch, value)) InstallPaths.SaveLocalValue("auto_sync_on_launch", value); }
    }

    private bool _autoSyncVisible;
    public bool AutoSyncVisible { get => _autoSyncVisible; set => SetField(ref _autoSyncVisible, value); }

    private string? _payloadVersion;
    public string? PayloadVersion
    {
        get => _payloadVersion;
        set { if (SetField(ref _payloadVersion, value)) OnPropertyChanged(nameof(SubtitleText)); }
    }

    public string SubtitleText => string.IsNullOrEmpty(PayloadVersion)
        ? "Dragon's Dogma 2 co-op · Alpha"
        : "Dragon's Dogma 2 co-op · Alpha · " + PayloadVersion;

    private bool _versionBannerVisible;
    public bool VersionBannerVisible { get => _versionBannerVisible; set => SetField(ref _versionBannerVisible, value); }

    private bool _versionProblem;
    public bool VersionProblem { get => _versionProblem; set => SetField(ref _versionProblem, value); }

    private bool _versionIsError;
    public bool VersionIsError { get => _versionIsError; set => SetField(ref _versionIsError, value); }

    private string _versionHeadline = "";
    public string VersionHeadline { get => _versionHeadline; set => SetField(ref _versionHeadline, value); }

    private string _versionDetail = "";
    public string VersionDetail { get => _versionDetail; set => SetField(ref _versionDetail, value); }

    private string _versionLines = "";
    public string VersionLines { get => _versionLines; set => SetField(ref _versionLines, value); }

    private string _versionOkText = "";
    public string VersionOkText { get => _versionOkText; set => SetField(ref _versionOkText, value); }

    private bool _versionOkVisible;
    public bool VersionOkVisible { get => _versionOkVisible; set => SetField(ref _versionOkVisible, value); }

    private string _localVersionText = "";
    public string LocalVersionText { get => _localVersionText; set => SetField(ref _localVersionText, value); }

    public IBrush VersionBannerBackground => Brush(VersionIsError ? "#33E06C6C" : "#33E0A23A");
    public IBrush VersionBannerBorder => Brush(VersionIsError ? "#88E06C6C" : "#88E0A23A");
    public IBrush VersionBannerBrush => Brush(VersionIsError ? "#E06C6C" : "#E0A23A");
    public string VersionBannerIcon => VersionIsError ? "✖" : "⚠";

    private bool _coopEnabled = true;
    public bool CoopEnabled
    {
        get => _coopEnabled;
        set
        {
            if (!SetField(ref _coopEnabled, value)) return;
            // While ApplyCoopState mirrors the on-disk state into the switch, the change must not
            // be written back to disk.
            if (_applyingCoopState) return;
            ApplyCoopEnabled(value);
        }
    }
    private bool _applyingCoopState;

    private bool _coopBusy;
    public bool CoopBusy
    {
        get => _coopBusy;
        set { if (SetField(ref _coopBusy, value)) OnPropertyChanged(nameof(CoopSwitchEnabled)); }
    }
    public bool CoopSwitchEnabled => !CoopBusy;

    private bool _coopOff;
    /// <summary>True while the co-op files are installed but switched off.</summary>
    public bool CoopOff { get => _coopOff; set { if (SetField(ref _coopOff, value)) NotifyCampaignAvailability(); } }

    private bool _coopCardVisible;
    public bool CoopCardVisible { get => _coopCardVisible; set => SetField(ref _coopCardVisible, value); }

    private CoopModState _coopState = CoopModState.Unknown;
    /// <summary>
    /// Any state other than the three named ones, including Unknown, shows a dash.
    /// </summary>
    public string CoopStateText => _coopState switch
    {
        CoopModState.Enabled => "ON",
        CoopModState.Disabled => "OFF",
        CoopModState.NotInstalled => "NOT INSTALLED",
        _ => "—",
    };
    public IBrush CoopStateBrush => Brush(_coopState switch
    {
        CoopModState.Enabled => "#4CC38A",
        CoopModState.Disabled => "#E0A23A",
        _ => "#9AA0AE",
    });
    public string CoopDetailText => _coopState switch
    {
        CoopModState.Enabled => "Co-op loads with the game. Switch it off to play vanilla singleplayer.",
        CoopModState.Disabled => "Co-op is off — Dragon's Dogma 2 runs as normal singleplayer. Your installed co-op files are untouched; switching back on is instant.",
        CoopModState.NotInstalled => "The co-op scripts aren't in your game folder yet. Switch on to install them from this build.",
        _ => "Game folder not found — set it above.",
    };

    // --- Other script mods ---

    private List<string> _foreignMods = new();

    private string _foreignModsText = "";
    public string ForeignModsText { get => _foreignModsText; set => SetField(ref _foreignModsText, value); }

    private bool _hasForeignMods;
    public bool HasForeignMods { get => _hasForeignMods; set => SetField(ref _hasForeignMods, value); }

    private bool _hasQuarantined;
    public bool HasQuarantined { get => _hasQuarantined; set => SetField(ref _hasQuarantined, value); }

    private string _modsStatusText = "";
    public string ModsStatusText { get => _modsStatusText; set => SetField(ref _modsStatusText, value); }

    /// <summary>
    /// Foreign mods take precedence over quarantined ones for the status brush.
    /// </summary>
    public IBrush ModsStatusBrush => Brush(HasForeignMods ? "#E0A23A" : HasQuarantined ? "#4CC38A" : "#9AA0AE");

    private bool _modsDevWarningVisible;
    public bool ModsDevWarningVisible { get => _modsDevWarningVisible; set => SetField(ref _modsDevWarningVisible, value); }

    public MainWindowViewModel(LauncherController ctrl, string? initialArg)
    {
        _ctrl = ctrl;
        _initialArg = initialArg;
        // Runs first because later steps use SaveManager, including the SaveReportCommand hand-off
        // below. Its PropertyChanged relay uses null-conditional calls because commands such as
        // PickFolderCommand do not exist yet at that point.
        InitializeSaveManager();
        InitializeCampaigns();
        InitializePublicLobbies();
        // Read into the field directly, so the setter does not write the value straight back to
        // local settings.
        _autoSyncOnLaunch = InstallPaths.ReadLocalFlag("auto_sync_on_launch", true);
        Members = new();
        Friends = new();
        IntegrityItems = new();
        HostCommand = new(() =>
        {
            // CanOpenLobby is checked again at execution. The public flag, lobby name and selected
            // campaign name go to the controller.
            if (CanOpenLobby) _ctrl.Host(PublicHosting, PublicLobbyName, SelectedCampaign?.Name);
        }, () => CanOpenLobby);
        // Join is enabled only when the trimmed lobby code parses as an unsigned 64-bit number.
        JoinCommand = new(DoJoin, () => CanOpenLobby && ulong.TryParse((JoinIdText ?? "").Trim(), out _));
        LeaveCommand = new(LeaveCampaign);
        CopyLobbyIdCommand = new(() => CopyToClipboard?.Invoke(LobbyIdText));
        RefreshFriendsCommand = new(RefreshFriends);
        OpenInviteCommand = new(() =>
        {
            InviteStatus = "";
            InviteDialogOpen = true;
            RefreshFriends();
        });
        CloseInviteCommand = new(() => InviteDialogOpen = false);
        ReCheckCommand = new(() => RunIntegrityCheck());
        // Enabled only while the last report had issues. ApplyReport re-raises it after each
        // check.
        FixAllCommand = new(FixAll, () => HasIssues);
        FixOneCommand = new(o => { if (o is IntegrityItemViewModel vm) FixOne(vm); });
        LaunchGameCommand = new(StartSelectedCampaign, () => CanLaunchCampaign);
        LaunchSoloCommand = new(LaunchSolo);
        DisableModsCommand = new(DisableMods);
        RestoreModsCommand = new(RestoreMods);
        PingCommand = new(() => _ctrl.Ping(true));
        PingUCommand = new(() => _ctrl.Ping(false));
        SaveReportCommand = new(SaveReport);
        SaveManager.SaveReportCommand = SaveReportCommand;
        OpenFilesTabCommand = new(() => SelectedTabIndex = FilesTabIndex);
        PickFolderCommand = new(PickFolder, () => !ProfileBusy);
    }

    public void StartController()
    {
        Log.OnLine += OnLogLine;
        Log.Write(LauncherBuild.Describe());
        _ctrl.LobbyChanged += OnLobbyChanged;
        _ctrl.ModConnectionChanged += OnModConnectionChanged;
        _ctrl.NetStatsChanged += OnNetStats;
        _ctrl.SteamReadyChanged += OnSteamReadyChanged;
        _ctrl.GamePresenceChanged += OnGamePresenceChanged;
        // When Start returns true, the Steam identity is applied at once. Otherwise the UI shows
        // it is waiting, and OnSteamReadyChanged applies the identity later.
        if (_ctrl.Start(_initialArg))
        {
            ApplySteamConnected();
        }
        else
        {
            SelfName = "Waiting for Steam…";
            SteamReady = false;
            OnPropertyChanged(nameof(SteamStatusText));
            OnPropertyChanged(nameof(SteamStatusBrush));
        }
        // The integrity check and the profile load run regardless of the Steam state.
        RunIntegrityCheck();
        RefreshProfiles();
    }

    private void OnLogLine(string line)
    {
        // Log lines can come from any thread, so both the list and LogText are touched only on the
        // UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            _logLines.AddLast(line);
            while (_logLines.Count > LogCap) _logLines.RemoveFirst();
            // The whole text is rebuilt for each new line. The 600-line cap bounds this work.
            var text = new StringBuilder();
            foreach (var entry in _logLines) text.AppendLine(entry);
            LogText = text.ToString();
        });
    }

    private void OnLobbyChanged(LobbySnapshot snap)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Captured before InLobby is overwritten, to detect the moment of entering a lobby.
            bool wasInLobby = InLobby;
            // Versions are compared across the snapshot's members. The majority version is passed
            // to each member row.
            var report = VersionCheck.Evaluate(snap);
            ApplyVersionCheck(report);
            Members.Clear();
            foreach (var member in snap.Members) Members.Add(new MemberViewModel(member, report.MajorityVersion));
            // Must run before _lastLobbyId is updated, because it compares the snapshot's id with
            // the previous one.
            UpdateHostCampaignStatus(snap);
            _mySlot = snap.MySlot;
            _lastLobbyId = snap.LobbyId;
            _lastMembers = new List<LobbyMemberInfo>(snap.Members);
            InLobby = snap.InLobby;
            NotInLobby = !snap.InLobby;
            LobbyIdText = snap.InLobby ? snap.LobbyId.ToString() : "";
            SessionTitle = !snap.InLobby ? "" : snap.MySlot == 0 ? "You're hosting" : "You joined a co-op session";
            int count = snap.Members.Count;
            PlayerCountText = !snap.InLobby ? "" : count == 1 ? "1 player — waiting for friends to join…" : $"{count} players connected";
            OnPropertyChanged(nameof(LobbyStatusText));
            NotifyCampaignAvailability();
            // On entering a lobby the friends list is loaded, ready for invitations.
            if (snap.InLobby && !wasInLobby)
            {
                RefreshFriends();
                NotifyCampaignAvailability();
            }
        });
    }

    private void OnNetStats(NetStats s)
    {
        Dispatcher.UIThread.Post(() =>
        {
            NetRateText = $"↑ {s.SentPerSec:F0}/s  ↓ {s.RecvPerSec:F0}/s";
            NetRateDetailText = $"Sent {s.SentPerSec:F0} pkt/s ({FormatRate(s.SentBytesPerSec)})  ·  " +
                                $"Received {s.RecvPerSec:F0} pkt/s ({FormatRate(s.RecvBytesPerSec)})  ·  " +
                                $"Total {s.TotalSent:N0} sent / {s.TotalRecv:N0} received";
        });
    }

    private static string FormatRate(double bytesPerSec)
    {
        // Uses binary units. For example, 1572864 bytes/s shows "1.5 MB/s", 2048 shows "2.0 KB/s"
        // and 900 shows "900 B/s".
        if (bytesPerSec >= 1024d * 1024d) return $"{bytesPerSec / (1024d * 1024d):F1} MB/s";
        if (bytesPerSec >= 1024d) return $"{bytesPerSec / 1024d:F1} KB/s";
        return $"{bytesPerSec:F0} B/s";
    }

    private void OnSteamReadyChanged(bool ready)
    {
        // Only the change to ready is handled. Losing Steam does not reset the shown identity
        // here.
        if (!ready) return;
        Dispatcher.UIThread.Post(ApplySteamConnected);
    }

    private void ApplySteamConnected()
    {
        SelfName = _ctrl.SelfName;
        SelfSteamIdText = _ctrl.SelfSteamId.ToString();
        SteamReady = true;
        NotifyCampaignAvailability();
        RetryMigrationWithSteamAsync();
        RefreshCampaignsAsync();
        OnPropertyChanged(nameof(SteamStatusText));
        OnPropertyChanged(nameof(SteamStatusBrush));
    }

    private async Task RetryMigrationWithSteamAsync()
    {
        await SaveManager.RefreshTask;
        // Retries only if migration is still required after the pending refresh and no profile
        // work is running.
        if (!SaveManager.MigrationRequired || SaveManager.Busy) return;
        Log.Write("[profiles] Steam is ready; retrying Character Profile migration.");
        SaveManager.Refresh(false);
    }

    private void OnGamePresenceChanged(GamePresence presence)
    {
        Dispatcher.UIThread.Post(() =>
        {
            Presence = presence;
            // "Starting" counts as running, so profile management is blocked as soon as the game
            // begins loading.
            SaveManager.GameRunning = presence != GamePresence.NotRunning;
            OnPropertyChanged(nameof(CanManageProfiles));
            // When the game exits, campaigns reload so that saves written during the session are
            // picked up, and any recovery runs.
            if (presence == GamePresence.NotRunning) RefreshCampaignsAsync();
        });
    }

    private void OnModConnectionChanged(bool connected)
    {
        Dispatcher.UIThread.Post(() =>
        {
            ModConnected = connected;
            OnPropertyChanged(nameof(ModStatusText));
            OnPropertyChanged(nameof(ModStatusBrush));
        });
    }

    private async void LaunchSolo()
    {
        if (ProfileBusy) return;
        var paths = _paths ??= InstallPaths.Detect();
        var payload = _payload;
        ProfileBusy = true;
        try
        {
            ProfileStatus = "Preparing singleplayer…";
            await Task.Run(() =>
            {
                var store = new SaveProfiles(paths.Dd2Root);
                // Under the launch lease, co-op is switched off on disk, the solo saves are
                // prepared, and then the game is launched. Any step that fails throws, and its
                // message becomes the status.
                using (store.AcquireLaunchLease())
                {
                    var result = CoopToggle.SetEnabled(paths, false, payload);
                    if (!result.Ok) throw new IOException(result.Message);
                    store.PrepareSolo();
                    if (!GameLauncher.Launch(paths.Dd2Root)) throw new IOException("The game could not be launched.");
                }
            });
            ProfileStatus = "Singleplayer selected. Your normal saves will be used.";
        }
        catch (Exception ex)
        {
            ProfileStatus = ex.Message;
            Log.Write("[profiles] Launch stopped: " + ex.Message);
        }
        finally
        {
            ProfileBusy = false;
            RunIntegrityCheck();
        }
    }

    private void ApplyCoopEnabled(bool enable)
    {
        // While a profile operation runs, the switch change is refused. The integrity check
        // re-applies the on-disk state, which also moves the switch back.
        if (ProfileBusy)
        {
            Log.Write("[profiles] Wait for the Character Profile operation to finish.");
            RunIntegrityCheck();
            return;
        }
        var paths = _paths ??= InstallPaths.Detect();
        var payload = _payload;
        CoopBusy = true;
        // CoopBusy is cleared in the finished callback, which runs whether or not the change
        // succeeded.
        RunFileChange(() =>
        {
            var result = CoopToggle.SetEnabled(paths, enable, payload);
            if (!result.Ok) throw new IOException(result.Message);
        }, () => CoopBusy = false);
    }

    /// <summary>
    /// Runs a file change on a worker thread while holding ProfileBusy. Errors are logged rather
    /// than rethrown. The finished callback runs before ProfileBusy is cleared, and the integrity
    /// check then refreshes every file view.
    /// </summary>
    private async void RunFileChange(Action change, Action? finished = null)
    {
        if (ProfileBusy) return;
        var paths = _paths ??= InstallPaths.Detect();
        ProfileBusy = true;
        try
        {
            await Task.Run(() =>
            {
                using (new SaveProfiles(paths.Dd2Root).AcquireLaunchLease())
                {
                    // Called under the lease before the change. If it throws, the change is
                    // skipped and the message is logged.
                    SaveProfiles.RequireGameClosed();
                    change();
                }
            });
        }
        catch (Exception ex)
        {
            Log.Write("[files] " + ex.Message);
        }
        finally
        {
            finished?.Invoke();
            ProfileBusy = false;
            RunIntegrityCheck();
        }
    }

    private void DisableMods()
    {
        if (ProfileBusy) return;
        // Uses the foreign mod list from the last scan. With none found, nothing is started.
        var foreign = _foreignMods;
        if (foreign.Count == 0) return;
        var paths = _paths;
        RunFileChange(() =>
        {
            int disabled = ModQuarantine.Disable(paths, foreign);
            Log.Write($"[mods] {disabled} script mod(s) disabled for co-op.");
        });
    }

    private async void SaveReport()
    {
        if (PickReportFolderAsync is null) return;
        string? folder = await PickReportFolderAsync();
        if (string.IsNullOrEmpty(folder)) return;
        // The profile state is written to the log first, so it appears in the log text copied into
        // the report.
        Log.Write($"[report] Saving bug report; profile work running {SaveManager.Busy}, migration required {SaveManager.MigrationRequired}, profile status: {SaveManager.Status}");
        var ctx = new BugReportContext
        {
            PayloadVersion = PayloadVersion,
            SelfName = SelfName,
            Slot = _mySlot,
            LobbyMembers = Members.Count,
            ModConnected = ModConnected,
            LauncherLogText = LogText,
            NetPeers = _ctrl.PeerStatsSnapshot,
            SelfSteamId = _ctrl.SelfSteamId,
            LobbyId = _lastLobbyId,
            Members = _lastMembers
        };
        // Uses ?? rather than ??=, so a detection made here is not stored in _paths.
        var paths = _paths ?? InstallPaths.Detect();
        var result = await Task.Run(() => BugReport.Create(paths, folder, ctx));
        SaveManager.ReportStatus = result.Ok ? "Bug report saved: " + result.BackupPath : result.Message;
        // On success, the saved report is revealed in the file manager through the view's
        // callback.
        if (result.Ok && !string.IsNullOrEmpty(result.BackupPath)) RevealReport?.Invoke(result.BackupPath);
    }

    private void RestoreMods()
    {
        if (ProfileBusy) return;
        RunFileChange(() =>
        {
            int restored = ModQuarantine.Restore();
            Log.Write($"[mods] {restored} script mod(s) restored.");
        });
    }

    private void DoJoin()
    {
        // Conditions are checked again at execution, and the trimmed text is parsed again to get
        // the lobby id.
        if (CanOpenLobby && ulong.TryParse((JoinIdText ?? "").Trim(), out ulong lobbyId))
            _ctrl.Join(lobbyId);
    }

    private void RefreshFriends()
    {
        // The controller calls back with the list, and the update is posted to the UI thread
        // before Friends is touched.
        _ctrl.ListFriends(list => Dispatcher.UIThread.Post(() =>
        {
            Friends.Clear();
            foreach (var friend in list)
            {
                // Each friend row gets its own invite action, which sends the invite and shows a
                // confirmation.
                Friends.Add(new FriendViewModel(friend, vm =>
                {
                    _ctrl.Invite(vm.SteamId);
                    InviteStatus = "Invited " + vm.Name + " ✓";
                }));
            }
            if (Friends.Count == 0) InviteStatus = "No online friends found.";
        }));
    }

    private async void PickFolder()
    {
        if (ProfileBusy || PickFolderAsync is null) return;
        string? picked = await PickFolderAsync();
        // Checked again after the dialog, because a profile operation may have started while it
        // was open. Cancelling the dialog yields null or empty and returns.
        if (ProfileBusy || string.IsNullOrEmpty(picked)) return;
        // Returns the game root resolved from the picked folder, or null when no DD2.exe is found.
        string? root = InstallPaths.TryResolveDd2Root(picked);
        if (root is null)
        {
            FolderPickError = "There's no DD2.exe in:\n" + picked + "\n\nPick the folder that CONTAINS DD2.exe — normally …\\steamapps\\common\\Dragons Dogma 2. Folders inside it (reframework, rom, dlc) and the \"common\" folder above it won't work.";
            Log.Write("[integrity] rejected game folder (no DD2.exe): " + picked);
            return;
        }
        // A pick that resolves to a different root, compared ignoring case, is accepted and
        // logged.
        if (!string.Equals(root, picked, StringComparison.OrdinalIgnoreCase))
            Log.Write($"[integrity] '{picked}' is not the game root — using '{root}' instead.");
        FolderPickError = null;
        (_paths ??= InstallPaths.Detect()).SaveDd2RootOverride(root);
        // The folder change is followed by an integrity check, a profile reload and a campaign
        // reload, in that order.
        RunIntegrityCheck();
        RefreshProfiles();
        RefreshCampaignsAsync();
    }

    public void RunIntegrityCheck()
    {
        // Detection, manifest load and scans run on a worker thread, and their results are applied
        // together on the UI thread; a failure is logged. _paths is replaced by fresh detection each
        // time.
        Task.Run(() =>
        {
            try
            {
                _paths = InstallPaths.Detect();
                _manifest = IntegrityChecker.LoadManifest(_paths.ManifestPath);
                var report = IntegrityChecker.Run(_paths, _manifest);
                var foreign = ModQuarantine.ScanForeign(_paths, report.Payload);
                int quarantined = ModQuarantine.QuarantinedCount();
                var build = ModVersion.ResolveLocal(_paths, report);
                // Report, mod scan and build are applied in one UI-thread post, so the view never
                // shows a mix of old and new scans.
                Dispatcher.UIThread.Post(() =>
                {
                    ApplyReport(report);
                    ApplyModScan(foreign, quarantined, IntegrityChecker.IsDevInstall(report.Paths), report.Dd2RootFound);
                    ApplyLocalBuild(build);
                });
            }
            catch (Exception ex)
            {
                Log.Write("[integrity] check failed: " + ex.Message);
            }
        });
    }

    private void ApplyLocalBuild(LocalBuild build)
    {
        // Skips the work when neither the version nor the sync flag changed, so the controller
        // hears about the local build only on a change.
        if (_localVersion == build.Version && _localInSync == build.InSync) return;
        _localVersion = build.Version;
        _localInSync = build.InSync;
        LocalVersionText = "This machine runs: " + ModVersion.Display(build.Version) + (build.InSync ? "" : "  (game files not updated yet)");
        _ctrl.SetLocalBuild(build);
        NotifyPublicLobbyAvailability();
    }

    private void ApplyModScan(List<string> foreign, int quarantined, bool isDev, bool rootFound)
    {
        _foreignMods = foreign;
        var names = new List<string>();
        foreach (var path in foreign) names.Add(Path.GetFileName(path));
        HasForeignMods = names.Count > 0;
        HasQuarantined = quarantined > 0;
        // The dev warning appears only on a dev install that has foreign or quarantined mods.
        ModsDevWarningVisible = isDev && (HasForeignMods || HasQuarantined);
        // Branch order: missing root, then foreign mods found, then all quarantined, then none.
        if (!rootFound)
        {
            ForeignModsText = "Game folder not found — set it above to scan for other mods.";
            ModsStatusText = "no scan";
        }
        else if (HasForeignMods)
        {
            ForeignModsText = string.Join("\n", names);
            ModsStatusText = names.Count == 1 ? "1 found" : $"{names.Count} found";
        }
        else if (HasQuarantined)
        {
            ForeignModsText = $"All other script mods are currently disabled ({quarantined} parked).";
            ModsStatusText = "all disabled";
        }
        else
        {
            ForeignModsText = "No other script mods found in your autorun folder.";
            ModsStatusText = "none found";
        }
        OnPropertyChanged(nameof(ModsStatusBrush));
    }

    private void ApplyReport(IntegrityReport report)
    {
        // Existing item view models are reused by Id, so the same instances stay bound across
        // checks. Items missing from the new report are dropped.
        var existing = new Dictionary<string, IntegrityItemViewModel>();
        foreach (var vm in IntegrityItems) existing[vm.Model.Id] = vm;
        IntegrityItems.Clear();
        foreach (var item in report.Items)
        {
            if (existing.TryGetValue(item.Id, out var vm))
            {
                vm.Update(item);
                IntegrityItems.Add(vm);
            }
            else
            {
                IntegrityItems.Add(new IntegrityItemViewModel(item, FixOne));
            }
        }
        _coopModItem = null;
        // Keeps the first item with id "coopmod", or null when the report has none.
        foreach (var item in report.Items)
        {
            if (item.Id == "coopmod")
            {
                _coopModItem = item;
                break;
            }
        }
        _payload = report.Payload;
        // The auto-sync option shows only when a payload exists and the install is not a dev
        // install.
        AutoSyncVisible = report.Payload is not null && !IntegrityChecker.IsDevInstall(report.Paths);
        // The payload source is logged only when the version changes.
        if (report.PayloadVersion != PayloadVersion)
            Log.Write($"[launcher] Payload {report.PayloadVersion ?? "(none)"} from {Path.Combine(report.Paths?.ExeDir ?? AppContext.BaseDirectory, "payload")}.");
        PayloadVersion = report.PayloadVersion;
        ApplyCoopState(report.CoopState);
        HasIssues = report.HasIssues;
        Dd2RootFound = report.Dd2RootFound;
        Dd2RootText = report.Paths?.Dd2Root ?? "(not found — pick your Dragon's Dogma 2 folder)";
        ReframeworkVersionText = string.IsNullOrEmpty(report.ReframeworkVersion) ? "" : "Recommended REFramework: " + report.ReframeworkVersion;
        int issues = report.IssueCount;
        // Singular and plural wording. For example, 1 issue reads "1 file differs", and 3 issues
        // read "3 files differ".
        BannerText = issues == 1
            ? "1 file differs from the recommended set — click to review & fix."
            : $"{issues} files differ from the recommended set — click to review & fix.";
        OnPropertyChanged(nameof(IntegritySummaryText));
        OnPropertyChanged(nameof(IntegritySummaryBrush));
        FixAllCommand.RaiseCanExecuteChanged();
    }

    private void ApplyVersionCheck(VersionReport rep)
    {
        // Captured so the version details are logged only when a problem first appears, not on
        // every snapshot.
        bool hadProblem = VersionProblem;
        VersionBannerVisible = rep.IsProblem;
        VersionProblem = rep.IsProblem;
        VersionIsError = rep.Verdict == VersionVerdict.Mismatch;
        VersionHeadline = rep.Headline;
        VersionDetail = rep.Detail;
        VersionLines = string.Join("\n", rep.Lines);
        VersionOkText = rep.Verdict == VersionVerdict.Match ? rep.Headline : "";
        VersionOkVisible = rep.Verdict == VersionVerdict.Match;
        OnPropertyChanged(nameof(VersionBannerBackground));
        OnPropertyChanged(nameof(VersionBannerBorder));
        OnPropertyChanged(nameof(VersionBannerBrush));
        OnPropertyChanged(nameof(VersionBannerIcon));
        if (rep.IsProblem && !hadProblem)
        {
            Log.Write("[version] " + rep.Headline);
            foreach (var line in rep.Lines) Log.Write("[version]   " + line);
        }
    }

    private void ApplyCoopState(CoopModState state)
    {
        _coopState = state;
        // Suppresses the CoopEnabled setter's disk write while the switch follows the detected
        // state.
        _applyingCoopState = true;
        CoopEnabled = state != CoopModState.Disabled;
        _applyingCoopState = false;
        // The co-op card is hidden only when the state is Unknown.
        CoopCardVisible = state != CoopModState.Unknown;
        CoopOff = state == CoopModState.Disabled;
        OnPropertyChanged(nameof(CoopStateText));
        OnPropertyChanged(nameof(CoopStateBrush));
        OnPropertyChanged(nameof(CoopDetailText));
    }

    private void FixOne(IntegrityItemViewModel vm)
    {
        if (ProfileBusy) return;
        if (vm is null || !vm.CanFix) return;
        // Marked busy before the change. The finished callback clears the flag.
        vm.Busy = true;
        var model = vm.Model;
        RunFileChange(() =>
        {
            var result = IntegrityRepairer.Repair(model);
            Log.Write("[integrity] " + result.Message);
        }, () => vm.Busy = false);
    }

    private void FixAll()
    {
        if (ProfileBusy) return;
        // Collects the repairable items and marks each one busy before the worker starts.
        var targets = new List<IntegrityItem>();
        foreach (var vm in IntegrityItems)
        {
            if (vm.CanFix)
            {
                vm.Busy = true;
                targets.Add(vm.Model);
            }
        }
        // With nothing repairable, it returns before RunFileChange, and no item was marked busy.
        if (targets.Count == 0) return;
        RunFileChange(() =>
        {
            int repaired = 0;
            foreach (var item in targets)
            {
                var result = IntegrityRepairer.Repair(item);
                if (result.Ok) repaired++;
                Log.Write("[integrity] " + result.Message);
            }
            Log.Write($"[integrity] Fix all: {repaired}/{targets.Count} repaired.");
        }, () =>
        {
            // Clears Busy on every current item, including any replaced by a check that ran
            // meanwhile.
            foreach (var vm in IntegrityItems) vm.Busy = false;
        });
    }

    /// <summary>
    /// Parses the hex string and creates a new brush on every access.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
