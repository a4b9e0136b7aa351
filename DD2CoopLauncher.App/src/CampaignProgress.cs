/*
 * Turns launcher status records into display-ready progress cards, and wraps lobby members, Steam
 * friends and mod-file integrity results as bindable rows. The Guest and Host factories branch on
 * a status's state string. While that state is "composing" they hand off to Composition, and they
 * reuse the shared AtTitle, Disconnected and Failed cards. MemberViewModel and FriendViewModel
 * copy their source data once in the constructor. IntegrityItemViewModel can be refreshed through
 * Update, and its Fix command is gated by a busy flag plus the item's repair flag. Brushes are
 * created anew from hex colour strings on every property read.
 */
using Avalonia.Media;
using DD2CoopLauncher.Core;
using Rensania.UI;

namespace DD2CoopLauncher.App.ViewModels;

/// <summary>
/// InProgress is false only for the playing, at_title, disconnected and failed cards built in this
/// type; every other card keeps the default true.
/// </summary>
internal sealed record CampaignProgressView(string Stage, string Title, string Description, string NextAction = "", string Details = "", bool InProgress = true)
{
    public static CampaignProgressView Composition(CampaignAdoptionWorkflowStatus? status, bool host)
    {
        // The same factory serves both roles, and only this phrase in the descriptions changes
        // between host and guest.
        var owner = host ? "your campaign" : "the host's campaign";
        // A null status gives a null State, so it lands in the default "Preparing your character"
        // card, as any unrecognised state does. The "failed" arm can read status.Error because a
        // non-null status is needed to match it.
        return status?.State switch
        {
            "waiting_for_continue" => new CampaignProgressView("continue", "Ready at the title screen", "Your character and campaign are prepared.", "Select Continue DD2gether in the game.", string.Empty),
            "loading_world" => new CampaignProgressView("loading", "Loading your world", $"DD2 is loading {owner}. Please wait; the launcher will show when co-op is ready.", string.Empty, string.Empty),
            "saving_arrival" or "verifying_arrival" or "awaiting_live_handoff" => new CampaignProgressView("finishing", "Finishing setup", $"Saving your prepared character in {owner}. Brief hitches can occur as the world settles.", string.Empty, string.Empty),
            "failed" => Failed(status.Error),
            _ => new CampaignProgressView("character", "Preparing your character", $"Combining your character with {owner}. The title menu will offer Continue DD2gether when ready.", string.Empty, string.Empty)
        };
    }

    public static CampaignProgressView Guest(SelectedCampaignGuestStatus status, string character)
    {
        // Passes host as false, so the composition texts name the host's campaign. A null
        // Composition falls through to the default composition card.
        if (status.State == "composing") return Composition(status.Composition, false);
        // The download figure is the received byte count divided by 1024 with group separators;
        // for example, 1,536,000 bytes shows as "1,500 KB received", and a missing Download shows
        // 0. A failed state with no Native status passes null, which Failed replaces with its log
        // hint. Unlisted states show a generic "Finishing your session" card.
        return status.State switch
        {
            "playing" => new("playing", "Playing with the host", $"You are playing as {character}. Quest progress comes from the host.", string.Empty, string.Empty, false),
            "downloading_campaign" => new("download", "Downloading the host's world", $"{(status.Download?.ReceivedBytes ?? 0) / 1024:N0} KB received. Your character progression is kept.", string.Empty, string.Empty),
            "discovering_campaign" => new("waiting_host", "Waiting for the host's campaign", "Your join is waiting automatically. The host status above explains their current step.", string.Empty, string.Empty),
            "checking_selection" or "preparing_sources" => new("preparing", "Preparing your join", "Preparing copies of your character and the host's world.", string.Empty, string.Empty),
            "publishing_arrival" or "preparing_play" => new("finishing", "Finishing setup", "Saving your prepared character before connecting to the host.", string.Empty, string.Empty),
            "requesting_play" or "preparing_launch" or "launching" or "starting" => new("connecting", "Connecting to the host", "Your world is prepared. Waiting for the running co-op session to connect.", string.Empty, string.Empty),
            "at_title" => AtTitle(),
            "disconnected" => Disconnected(),
            "failed" => Failed(status.Native?.Error),
            _ => new("finishing", "Finishing your session", "Keeping the progress saved during this session.", string.Empty, string.Empty)
        };
    }

    public static CampaignProgressView Host(SelectedCampaignHostStatus status, string campaign, string character)
    {
        // Checked before the host's own state, so a native at_title report overrides every other
        // host state, including composing.
        if (status.Hosting?.Native?.State == "at_title") return AtTitle();
        if (status.State == "composing") return Composition(status.Composition, true);
        // Inside an active hosting or export state, the export sub-status decides between waiting,
        // sharing and plain playing.
        if (status.State is "hosting" or "exporting_campaign")
        {
            var export = status.Hosting?.Export;
            // A waiting export comes first, so it wins even when the outer state is
            // exporting_campaign.
            if (export?.State == "waiting_for_host")
                return new("waiting_host", "Waiting for the host's game...", "The download will continue automatically when the game is ready. You can keep playing.");
            // Any export object, even one without an error, keeps the sharing card up. An export
            // error switches the wording to the retry message and is also placed in Details.
            if (export != null || status.State == "exporting_campaign")
                return new("sharing", "Preparing a campaign download",
                    export?.Error != null
                        ? "The download could not be prepared yet. The launcher will retry; you can keep playing."
                        : "Saving a copy of the current world for joining guests. You and connected guests can keep playing.",
                    Details: export?.Error ?? string.Empty);
            // Reached only with no export object in the hosting state; this is the only host card
            // besides AtTitle with InProgress false.
            return new("playing", $"Hosting {campaign}", $"You are playing as {character}. Guests can now join your campaign.", string.Empty, string.Empty, false);
        }
        // For closing_game, a native error turns the card into Failed and otherwise into
        // Disconnected. Unknown states show the generic preparing card.
        return status.State switch
        {
            "checking_selection" or "preparing_sources" => new("preparing", "Preparing your campaign", "Preparing copies of your selected character and world.", string.Empty, string.Empty),
            "preparing_play" or "reserving_lobby" or "starting_game" => new("finishing", "Getting ready to host", "Finishing setup in the running game. The launcher will show when guests can join.", string.Empty, string.Empty),
            "closing_game" => status.Hosting?.Native?.Error is { } error ? Failed(error) : Disconnected(),
            "closed" => new("finishing", "Finishing your session", "Keeping the campaign and character progress you saved.", string.Empty, string.Empty),
            _ => new("preparing", "Preparing your campaign", "Please wait while the launcher prepares your game.", string.Empty, string.Empty)
        };
    }

    public static CampaignProgressView AtTitle() => new("at_title", "At the title screen", "Your session is still open. You can return to the world when ready.", "Select Continue DD2gether in the game, or close DD2 when finished.", InProgress: false);
    public static CampaignProgressView Disconnected() => new("disconnected", "Co-op disconnected", "Save normally in DD2 and close the game when finished.", InProgress: false);
    /// <summary>
    /// A null details value is replaced with a pointer to the launcher log, so the Details field is
    /// never empty on this card.
    /// </summary>
    public static CampaignProgressView Failed(string? details) => new("failed", "Session needs attention", "The launcher could not finish this step. Your previous saved progress is retained. Check the details below before retrying.", Details: details ?? "See the launcher log for details.", InProgress: false);
}

/// <summary>A saved campaign offered to a host.</summary>
public sealed record OwnedCampaignChoice(string Id, string Name)
{
    public DateTime? LastSavedUtc { get; init; }
}

/// <summary>A member of the joined lobby.</summary>
public sealed class MemberViewModel : ViewModelBase
{
    /// <summary>
    /// With no expected version every member passes. Otherwise the member's version must be known
    /// to ModVersion and equal the expected string exactly. A null member version is stored as an
    /// empty string first.
    /// </summary>
    public MemberViewModel(LobbyMemberInfo m, string? expectedVersion = null)
    {
        Name = m.Name; SteamId = m.SteamId; Slot = m.Slot; IsHost = m.IsHost; IsSelf = m.IsSelf;
        Version = m.Version ?? ""; InSync = m.InSync;
        VersionOk = string.IsNullOrEmpty(expectedVersion) || (ModVersion.IsKnown(Version) && Version == expectedVersion);
    }
    public string Name { get; }
    public ulong SteamId { get; }
    public int Slot { get; }
    public bool IsHost { get; }
    public bool IsSelf { get; }
    public string Version { get; }
    public bool VersionOk { get; }
    public bool InSync { get; }
    public string RoleText => IsHost ? "Host" : "Guest";
    public string Display => $"{Name}{(IsSelf ? " (you)" : "")}  —  slot {Slot} · {RoleText}";
    /// <summary>
    /// "(updating)" is appended only when the version is known but the member is not yet in sync.
    /// </summary>
    public string VersionText => ModVersion.Display(Version) + (ModVersion.IsKnown(Version) && !InSync ? "  (updating)" : "");
    /// <summary>
    /// A version mismatch takes priority (red), then an out-of-sync state (amber), else neutral
    /// grey.
    /// </summary>
    public IBrush VersionBrush => new SolidColorBrush(Color.Parse(!VersionOk ? "#E06C6C" : (!InSync ? "#E0A23A" : "#9AA0AE")));
    /// <summary>
    /// Uses the same priority as VersionBrush, but with green for a member that is fine.
    /// </summary>
    public IBrush DotBrush => new SolidColorBrush(Color.Parse(!VersionOk ? "#E06C6C" : (!InSync ? "#E0A23A" : "#5BD08A")));
}

/// <summary>A Steam friend row in the invite list.</summary>
public sealed class FriendViewModel : ViewModelBase
{
    private readonly Action<FriendViewModel> _invite;
    public FriendViewModel(FriendInfo f, Action<FriendViewModel> invite)
    {
        Name = f.Name; SteamId = f.SteamId.m_SteamID; State = f.State;
        _invite = invite;
        // The command has no can-execute check and hands this row back to the owner's callback, so
        // the owner decides how to send the invite.
        InviteCommand = new RelayCommand(() => _invite(this));
    }
    public string Name { get; }
    public ulong SteamId { get; }
    public string State { get; }
    public string Display => Name + "  ·  " + State;
    public RelayCommand InviteCommand { get; }
}

/// <summary>A mod-file row with its Fix button.</summary>
public sealed class IntegrityItemViewModel : ViewModelBase
{
    private readonly Action<IntegrityItemViewModel> _fix;
    private IntegrityItem _item;
    private bool _busy;

    public IntegrityItemViewModel(IntegrityItem item, Action<IntegrityItemViewModel> fix)
    {
        _item = item;
        _fix = fix;
        // The can-execute predicate re-reads CanFix, so both the busy flag and the item's repair
        // flag disable the button.
        FixCommand = new RelayCommand(() => _fix(this), () => CanFix);
    }

    public IntegrityItem Model => _item;

    /// <summary>
    /// Swaps in a new result for the same row and raises change events for each derived display
    /// property. The command is then re-queried, since CanFix depends on the new item.
    /// </summary>
    public void Update(IntegrityItem item)
    {
        _item = item;
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(DeployedPath));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(CanFix));
        FixCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Notifications and the command re-query fire only when SetField reports that the value
    /// actually changed.
    /// </summary>
    public bool Busy { get => _busy; set { if (SetField(ref _busy, value)) { OnPropertyChanged(nameof(CanFix)); FixCommand.RaiseCanExecuteChanged(); } } }

    public string Label => _item.Label;
    public string Detail => _item.Detail;
    /// <summary>
    /// A null deployed path is shown as a "game folder not found" note instead of a blank.
    /// </summary>
    public string DeployedPath => _item.DeployedPath ?? "(game folder not found)";
    public bool CanFix => !_busy && _item.CanRepair;

    /// <summary>
    /// Any status outside the four listed values shows "?" and falls back to the grey brush below.
    /// </summary>
    public string StatusText => _item.Status switch
    {
        IntegrityStatus.Ok => "OK",
        IntegrityStatus.Missing => "MISSING",
        IntegrityStatus.Different => "DIFFERS",
        IntegrityStatus.Disabled => "OFF",
        _ => "?"
    };

    public IBrush StatusBrush => _item.Status switch
    {
        IntegrityStatus.Ok => new SolidColorBrush(Color.Parse("#4CC38A")),
        IntegrityStatus.Missing => new SolidColorBrush(Color.Parse("#E06C6C")),
        IntegrityStatus.Different => new SolidColorBrush(Color.Parse("#E0A23A")),
        IntegrityStatus.Disabled => new SolidColorBrush(Color.Parse("#9AA0AE")),
        _ => new SolidColorBrush(Color.Parse("#9AA0AE"))
    };

    public RelayCommand FixCommand { get; }
}
