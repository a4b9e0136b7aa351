/*
 * Drives the public lobby browser: it searches lobbies through the controller, filters and sorts
 * them for display, and joins the selected one. PublicLobbies holds the raw search results, and
 * FilteredPublicLobbies holds the visible subset. A change to the raw collection, the search text
 * or the ready-only flag rebuilds the visible list while trying to keep the selection. During a
 * bulk load, _updatingPublicLobbies suppresses per-item refiltering so the list is rebuilt once.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Rensania.UI;
using DD2CoopLauncher.App.Services;

namespace DD2CoopLauncher.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    public RelayCommand OpenPublicLobbiesCommand { get; private set; } = null!;
    public RelayCommand OpenPlayTabCommand { get; private set; } = null!;
    public RelayCommand BrowsePublicLobbiesCommand { get; private set; } = null!;
    public RelayCommand JoinPublicLobbyCommand { get; private set; } = null!;

    public ObservableCollection<PublicLobby> PublicLobbies { get; } = new();
    public ObservableCollection<PublicLobby> FilteredPublicLobbies { get; } = new();

    private bool _publicHosting;
    public bool PublicHosting { get => _publicHosting; set => SetField(ref _publicHosting, value); }

    private string _publicLobbyName = "";
    public string PublicLobbyName { get => _publicLobbyName; set => SetField(ref _publicLobbyName, value); }

    private bool _publicBrowserOpen;
    private bool _publicSearchBusy;
    private bool _publicJoining;

    public bool PublicBrowserOpen
    {
        get => _publicBrowserOpen;
        private set => SetField(ref _publicBrowserOpen, value);
    }

    private string _publicLobbyStatus = "";
    public string PublicLobbyStatus
    {
        get => _publicLobbyStatus;
        private set => SetField(ref _publicLobbyStatus, value);
    }

    public bool PublicSearchBusy => _publicSearchBusy;
    /// <summary>
    /// Browsing needs the same conditions as opening a lobby. It is therefore disabled while in a
    /// lobby, while joining, while campaigns can't be chosen, or before Steam is ready.
    /// </summary>
    public bool CanBrowsePublicLobbies => CanOpenLobby && !PublicSearchBusy;

    public bool CanJoinPublicLobby =>
        CanBrowsePublicLobbies && SelectedPublicLobby is not null;

    /// <summary>
    /// Compares the selected lobby with the local build version, and is empty when nothing is
    /// selected.
    /// </summary>
    public string PublicCompatibility => SelectedPublicLobby?.Compatibility(_localVersion) ?? "";

    private string _publicLobbySearch = "";
    public string PublicLobbySearch
    {
        get => _publicLobbySearch;
        set { if (SetField(ref _publicLobbySearch, value)) FilterPublicLobbies(); }
    }

    private bool _publicReadyOnly;
    public bool PublicReadyOnly
    {
        get => _publicReadyOnly;
        set { if (SetField(ref _publicReadyOnly, value)) FilterPublicLobbies(); }
    }

    /// <summary>
    /// For example, "3 of 8 lobbies" when filters hide five results.
    /// </summary>
    public string PublicLobbyCount => $"{FilteredPublicLobbies.Count} of {PublicLobbies.Count} lobbies";

    /// <summary>
    /// Reports empty only after a search has finished, so no empty message shows while results are
    /// loading.
    /// </summary>
    public bool PublicLobbyListEmpty => !PublicSearchBusy && FilteredPublicLobbies.Count == 0;

    public string PublicLobbyEmptyText =>
        !PublicBrowserOpen ? "Refresh to find public games." :
        PublicLobbies.Count == 0 ? "No public games found. Try refreshing or use a lobby code on Play." :
        "No lobbies match your filters.";

    public bool HasSelectedPublicLobby => SelectedPublicLobby is not null;

    private PublicLobby? _selectedPublicLobby;
    public PublicLobby? SelectedPublicLobby
    {
        get => _selectedPublicLobby;
        set { if (SetField(ref _selectedPublicLobby, value)) NotifyPublicLobbyAvailability(); }
    }

    /// <summary>
    /// Set while search results are being added, so each Add does not trigger a full refilter.
    /// </summary>
    bool _updatingPublicLobbies;

    private void InitializePublicLobbies()
    {
        // Switching to the lobbies tab through SelectedTabIndex starts a search the first time the
        // browser opens.
        OpenPublicLobbiesCommand = new(() => SelectedTabIndex = LobbiesTabIndex);
        OpenPlayTabCommand = new(() => SelectedTabIndex = PlayTabIndex);
        BrowsePublicLobbiesCommand = new(BrowsePublicLobbies, () => CanBrowsePublicLobbies);
        JoinPublicLobbyCommand = new(JoinSelectedPublicLobby, () => CanJoinPublicLobby);
        // Any change to the raw list refilters, except during a bulk load.
        PublicLobbies.CollectionChanged += (_, _) => FilterPublicLobbies();
    }

    private void FilterPublicLobbies()
    {
        if (_updatingPublicLobbies) return;
        // Remembered by Id so the selection survives the visible list being rebuilt from new
        // instances.
        ulong? selectedId = SelectedPublicLobby?.Id;
        string search = PublicLobbySearch?.Trim() ?? "";
        // Keeps lobbies that pass the ready-only filter and, when search text is given, contain it
        // in their name, host or campaign, ignoring case. Ready lobbies sort first, then by name.
        // For example, the search "ice" matches a campaign named "Ice caves".
        var visible = PublicLobbies
            .Where(lobby => (!PublicReadyOnly || lobby.State == "ready") &&
                (search.Length == 0 ||
                 lobby.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 lobby.Host.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 lobby.Campaign.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(lobby => lobby.State == "ready")
            .ThenBy(lobby => lobby.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        FilteredPublicLobbies.Clear();
        foreach (var lobby in visible) FilteredPublicLobbies.Add(lobby);
        // The selection is restored only if the same lobby is still visible. Otherwise it is
        // cleared, and the setter refreshes availability.
        SelectedPublicLobby = visible.FirstOrDefault(lobby => lobby.Id == selectedId);
        OnPropertyChanged(nameof(PublicLobbyCount));
        OnPropertyChanged(nameof(PublicLobbyListEmpty));
        OnPropertyChanged(nameof(PublicLobbyEmptyText));
    }

    private void NotifyPublicLobbyAvailability()
    {
        OnPropertyChanged(nameof(PublicSearchBusy));
        OnPropertyChanged(nameof(CanBrowsePublicLobbies));
        OnPropertyChanged(nameof(CanJoinPublicLobby));
        OnPropertyChanged(nameof(PublicCompatibility));
        OnPropertyChanged(nameof(HasSelectedPublicLobby));
        OnPropertyChanged(nameof(PublicLobbyListEmpty));
        OnPropertyChanged(nameof(PublicLobbyEmptyText));
        BrowsePublicLobbiesCommand?.RaiseCanExecuteChanged();
        JoinPublicLobbyCommand?.RaiseCanExecuteChanged();
    }

    private async void BrowsePublicLobbies()
    {
        if (!CanBrowsePublicLobbies) return;
        ulong? selectedId = SelectedPublicLobby?.Id;
        PublicBrowserOpen = true;
        _publicSearchBusy = true;
        // Clearing the raw list fires CollectionChanged, which empties the visible list before the
        // search runs.
        PublicLobbies.Clear();
        SelectedPublicLobby = null;
        PublicLobbyStatus = "Looking for public DD2gether games…";
        NotifyPublicLobbyAvailability();
        try
        {
            var lobbies = await _ctrl.FindPublicLobbiesAsync();
            // Per-item refilters are suppressed. The finally block clears the flag and refilters
            // once, even if adding throws.
            _updatingPublicLobbies = true;
            try { foreach (var lobby in lobbies) PublicLobbies.Add(lobby); }
            finally { _updatingPublicLobbies = false; FilterPublicLobbies(); }
            // The selection was cleared before the search, so the refilter could not keep it. The
            // Id saved at the start is re-applied here instead.
            SelectedPublicLobby = FilteredPublicLobbies.FirstOrDefault(lobby => lobby.Id == selectedId);
            // Counts all results, not only those that pass the current filters.
            PublicLobbyStatus = lobbies.Count == 0
                ? "No public games found. Try refreshing, or join with a lobby code."
                : $"Found {lobbies.Count} public game(s). Select one to join.";
        }
        catch (Exception ex)
        {
            PublicLobbyStatus = ex.Message;
            Log.Write("[lobbies] Search failed: " + ex.Message);
        }
        finally
        {
            _publicSearchBusy = false;
            NotifyPublicLobbyAvailability();
        }
    }

    private async void JoinSelectedPublicLobby()
    {
        if (!CanJoinPublicLobby) return;
        var selected = SelectedPublicLobby!;
        // _publicJoining makes CanOpenLobby false, which also disables browsing and joining until
        // the attempt ends.
        _publicJoining = true;
        PublicLobbyStatus = "Joining " + selected.Name + "…";
        NotifyCampaignAvailability();
        try
        {
            bool ok = await _ctrl.JoinPublicLobbyAsync(selected.Id);
            PublicLobbyStatus = ok
                ? "Joined " + selected.Name + "."
                : "This lobby could not be joined. Refresh and try again.";
            // After a successful join, the view moves to the Play tab.
            if (ok) SelectedTabIndex = PlayTabIndex;
        }
        catch (Exception ex)
        {
            PublicLobbyStatus = ex.Message;
            Log.Write("[lobbies] Join failed: " + ex.Message);
        }
        finally
        {
            _publicJoining = false;
            NotifyCampaignAvailability();
        }
    }
}
