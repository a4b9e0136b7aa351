using System.Collections.ObjectModel;
using System.Globalization;

namespace Rensania.UI;

/// <summary>
/// The Character Profiles panel of Save Management. Store work runs on a worker thread with a
/// fresh SaveProfiles over the game root read at that moment; the lists and properties change
/// after the await, on the thread that started the work (the UI thread).
/// </summary>
public sealed class SaveManagerViewModel : ViewModelBase
{
    readonly Func<string?> _gameRoot;

    public SaveManagerViewModel(Func<string?> gameRoot)
    {
        _gameRoot = gameRoot;
        RefreshCommand = new(() => Refresh(true), () => !Busy);
        FindSavesCommand = new(FindSaves, () => CanManage);
        ImportCommand = new(Import, () => CanManage && SelectedImportSlot is not null);
        RenameCommand = new(Rename, () => CanManage && SelectedProfile is not null);
        DeleteCommand = new(Delete, () => CanManage && SelectedProfile is not null);
        BackupCommand = new(Backup, () => CanManage && SelectedProfile is not null);
        RestoreBackupCommand = new(RestoreBackup, () => CanManage && SelectedBackup is not null);
        LaunchCommand = new(Launch, () => CanManage && SelectedProfile is not null);
    }

    /// <summary>Co-op use: an imported character must have its main pawn.</summary>
    public bool UsedForCoop { get; init; }
    public Action<string>? DiagnosticLog { get; init; }
    /// <summary>The Steam account an import is bound to; null lets the save folder decide.</summary>
    public Func<ulong?>? ImportSteamId { get; set; }
    /// <summary>The live Steam account that recovers a pending campaign session; null when none.</summary>
    public Func<ulong?>? RecoveryAccount { get; set; }
    public Func<SteamSaveLocation?>? FindOriginalSaves { get; set; }
    /// <summary>Plays a profile in singleplayer and completes when the game has closed.</summary>
    public Func<string, Task>? LaunchProfileAsync { get; set; }
    /// <summary>Asks the player a yes/no question (title, message) before a profile is deleted.</summary>
    public Func<string, string, Task<bool>>? ConfirmDeleteAsync { get; set; }
    /// <summary>Raised after Refresh moved old internal storage to the current layout.</summary>
    public event Action? StorageMigrationCompleted;

    public ObservableCollection<SaveProfile> Profiles { get; } = new();
    public bool HasProfiles => Profiles.Count > 0;
    public ObservableCollection<SaveBackup> Backups { get; } = new();

    private SaveProfile? _selectedProfile;
    /// <summary>The chosen profile, also the Play tab's character. A choice is saved in the store.</summary>
    public SaveProfile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            if (!SetField(ref _selectedProfile, value)) return;
            RenameText = value?.Name ?? "";
            RaiseCommands();
            _ = SelectAsync(value?.Id);
        }
    }

    async Task SelectAsync(string? id)
    {
        string? root = _gameRoot();
        try { if (id is not null) await Task.Run(() => new SaveProfiles(root).Select(id)); }
        catch (Exception ex) { Status = ex.Message; }
        await LoadBackupsAsync();
    }

    private SaveBackup? _selectedBackup;
    public SaveBackup? SelectedBackup { get => _selectedBackup; set { if (SetField(ref _selectedBackup, value)) RestoreBackupCommand.RaiseCanExecuteChanged(); } }

    private IReadOnlyList<NativeSaveSlot> _importSlots = [];
    /// <summary>The adventures found in the player's own saves.</summary>
    public IReadOnlyList<NativeSaveSlot> ImportSlots { get => _importSlots; private set => SetField(ref _importSlots, value); }
    private string? _importFolder;

    private NativeSaveSlot? _selectedImportSlot;
    public NativeSaveSlot? SelectedImportSlot
    {
        get => _selectedImportSlot;
        set
        {
            if (!SetField(ref _selectedImportSlot, value)) return;
            if (value is not null) ImportName = value.CharacterName ?? "Character " + value.Number;
            ImportCommand.RaiseCanExecuteChanged();
        }
    }

    private string _importName = "";
    public string ImportName { get => _importName; set => SetField(ref _importName, value); }
    private string _renameText = "";
    public string RenameText { get => _renameText; set => SetField(ref _renameText, value); }

    private bool _busy;
    /// <summary>Shared with the main view model, whose file and campaign work sets it too.</summary>
    public bool Busy
    {
        get => _busy;
        set { if (SetField(ref _busy, value)) RaiseCanManageChanged(); }
    }

    private string _status = "";
    public string Status { get => _status; set => SetField(ref _status, value); }
    private string _reportStatus = "";
    /// <summary>The result of the bug report that SaveReportCommand saves.</summary>
    public string ReportStatus { get => _reportStatus; set => SetField(ref _reportStatus, value); }

    private bool _gameRunning;
    public bool GameRunning
    {
        get => _gameRunning;
        set
        {
            if (!SetField(ref _gameRunning, value)) return;
            RaiseCanManageChanged();
            // A storage update waits for the game to close, and nothing else retries it then.
            if (!value && MigrationRequired) Refresh(false);
        }
    }

    private bool _migrationRequired;
    /// <summary>Storage needs an update (or a pending recovery) that could not run yet.</summary>
    public bool MigrationRequired
    {
        get => _migrationRequired;
        private set { if (SetField(ref _migrationRequired, value)) RaiseCanManageChanged(); }
    }

    public bool CanManage => !Busy && !GameRunning && !MigrationRequired;
    void RaiseCanManageChanged() { OnPropertyChanged(nameof(CanManage)); RaiseCommands(); }

    /// <summary>The latest refresh; it never faults.</summary>
    public Task RefreshTask { get; private set; } = Task.CompletedTask;

    public RelayCommand RefreshCommand { get; }
    public RelayCommand FindSavesCommand { get; }
    public RelayCommand ImportCommand { get; }
    public RelayCommand RenameCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand BackupCommand { get; }
    public RelayCommand RestoreBackupCommand { get; }
    public RelayCommand LaunchCommand { get; }

    private RelayCommand? _saveReportCommand;
    /// <summary>Set by the main view model, so this panel's button runs the same report flow.</summary>
    public RelayCommand? SaveReportCommand { get => _saveReportCommand; set => SetField(ref _saveReportCommand, value); }

    void RaiseCommands()
    {
        foreach (var command in new[] { RefreshCommand, FindSavesCommand, ImportCommand, RenameCommand, DeleteCommand, BackupCommand, RestoreBackupCommand, LaunchCommand })
            command.RaiseCanExecuteChanged();
    }

    void Log(string line) => DiagnosticLog?.Invoke("[profiles] " + line);

    /// <summary>
    /// Reloads the profiles after any refresh already running, doing the storage upkeep first.
    /// With updateStatus false, Status changes only for problems and storage messages.
    /// </summary>
    public void Refresh(bool updateStatus = true) => RefreshTask = RefreshAsync(RefreshTask, updateStatus);

    sealed record Listing(IReadOnlyList<SaveProfile> Profiles, string? SelectedId, bool MigrationRequired, bool Migrated, List<string> Notes);

    async Task RefreshAsync(Task previous, bool updateStatus)
    {
        await previous;
        // A caller holding Busy (a campaign operation) keeps it; only a flag set here is cleared.
        bool own = !Busy;
        if (own) Busy = true;
        try
        {
            string? root = _gameRoot();
            bool gameRunning = GameRunning;
            var recoveryAccount = RecoveryAccount;
            var listing = await Task.Run(() => Load(root, gameRunning, recoveryAccount));
            string? previousId = SelectedProfile?.Id;
            Profiles.Clear();
            foreach (var profile in listing.Profiles) Profiles.Add(profile);
            OnPropertyChanged(nameof(HasProfiles));
            // The store's saved selection wins, so a selection made by the store's caller shows.
            SetField(ref _selectedProfile, Profiles.FirstOrDefault(p => p.Id == listing.SelectedId)
                ?? Profiles.FirstOrDefault(p => p.Id == previousId) ?? Profiles.FirstOrDefault(), nameof(SelectedProfile));
            RenameText = SelectedProfile?.Name ?? "";
            MigrationRequired = listing.MigrationRequired;
            if (listing.Notes.Count > 0) Status = string.Join(Environment.NewLine, listing.Notes);
            else if (updateStatus) Status = Profiles.Count == 0 ? "No Character Profiles yet. Import one from your saves." : $"{Profiles.Count} Character Profile(s).";
            foreach (var note in listing.Notes) Log(note);
            await LoadBackupsAsync();
            if (listing.Migrated) StorageMigrationCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            Log("Refresh failed: " + ex.Message);
        }
        finally
        {
            if (own) Busy = false;
            RaiseCommands();
        }
    }

    static Listing Load(string? root, bool gameRunning, Func<ulong?>? recoveryAccount)
    {
        var store = new SaveProfiles(root);
        var notes = new List<string>();
        bool migrated = false;
        bool Pending() => store.HasPendingOwnedPublication || store.HasPendingCampaignSaveRecovery;
        // Nothing in storage moves while the game runs; the update runs once it has closed.
        if (!gameRunning)
        {
            if (Pending() && recoveryAccount?.Invoke() is { } account
                && store.RecoverCampaignSaves(account.ToString(CultureInfo.InvariantCulture)))
                notes.Add("Recovered the latest saved campaign and character progress.");
            if (!Pending())
            {
                if (store.NeedsInternalStorageMigration())
                {
                    int moved = store.MigrateInternalStorage();
                    migrated = true;
                    notes.Add($"Updated launcher storage ({moved} folder(s) moved).");
                }
                if (store.FinishMigrationRouting() is { } routing) notes.Add(routing);
            }
        }
        bool required = Pending() || store.NeedsInternalStorageMigration();
        if (required)
            notes.Add(gameRunning ? "Close Dragon's Dogma 2 to finish updating Character Profile storage."
                : Pending() ? "Sign in to Steam to recover the previous campaign session. Character Profiles are available after that."
                : "Launcher storage still needs an update. Use Refresh to retry.");
        var profiles = store.List();
        notes.AddRange(store.CatalogWarnings);
        return new Listing(profiles, store.SelectedId(), required, migrated, notes);
    }

    async Task LoadBackupsAsync()
    {
        string? id = SelectedProfile?.Id;
        string? root = _gameRoot();
        try
        {
            IReadOnlyList<SaveBackup> backups = id is null ? [] : await Task.Run(() => new SaveProfiles(root).Backups(id));
            // A later selection has its own load.
            if (id != SelectedProfile?.Id) return;
            Backups.Clear();
            foreach (var backup in backups) Backups.Add(backup);
            SelectedBackup = Backups.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Status = "Backups could not be read: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs one store job on a worker under Busy and shows its message, or the error's message,
    /// in Status. The list is reloaded before Busy is cleared.
    /// </summary>
    async void Run(string working, Func<SaveProfiles, string> job)
    {
        if (!CanManage) return;
        string? root = _gameRoot();
        Busy = true;
        Status = working;
        try
        {
            Status = await Task.Run(() => job(new SaveProfiles(root)));
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            Log(working + " stopped: " + ex.Message);
        }
        finally
        {
            Refresh(false);
            await RefreshTask;
            Busy = false;
        }
    }

    async void FindSaves()
    {
        if (!CanManage) return;
        Busy = true;
        try
        {
            var find = FindOriginalSaves;
            var location = await Task.Run(() => find?.Invoke());
            _importFolder = location?.DirectoryPath;
            ImportSlots = location?.Slots ?? [];
            SelectedImportSlot = ImportSlots.FirstOrDefault();
            Status = location is null
                ? "No Dragon's Dogma 2 save folder was found for this Steam account."
                : ImportSlots.Count == 0 ? "Your save folder holds no adventure to import."
                : "Choose an adventure and a name, then Import.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            Log("Save folder search failed: " + ex.Message);
        }
        finally { Busy = false; }
    }

    void Import()
    {
        if (SelectedImportSlot is not { } slot || _importFolder is not { } folder) return;
        string name = ImportName;
        var steamId = ImportSteamId;
        bool requireMainPawn = UsedForCoop;
        Run("Importing " + name + "…", store =>
        {
            var profile = store.Import(folder, name, slot.Number, steamId?.Invoke(), requireMainPawn);
            store.Select(profile.Id!);
            return profile.ImportWarning ?? "Imported " + profile.Name + ".";
        });
    }

    void Rename()
    {
        if (SelectedProfile?.Id is not { } id) return;
        string name = RenameText;
        Run("Renaming…", store =>
        {
            store.Rename(id, name);
            return "Renamed to " + name.Trim() + ".";
        });
    }

    async void Delete()
    {
        if (!CanManage || SelectedProfile is not { } profile || ConfirmDeleteAsync is null) return;
        bool confirmed = await ConfirmDeleteAsync("Delete Character Profile?",
            $"Delete \"{profile.Name}\"? Its saves, backups and co-op character progress are deleted too.\n\nThis cannot be undone.");
        // Run checks again, since other work may have started while the question was open.
        if (!confirmed) return;
        Run("Deleting " + profile.Name + "…", store =>
        {
            store.DeleteProfile(profile.Id!);
            return "Deleted " + profile.Name + ".";
        });
    }

    void Backup()
    {
        if (SelectedProfile?.Id is not { } id) return;
        Run("Backing up…", store => "Backup saved: " + store.CreateBackup(id).Name);
    }

    void RestoreBackup()
    {
        if (SelectedBackup is not { } backup || SelectedProfile is not { } profile) return;
        string name = profile.Name + " (restored)";
        Run("Restoring backup…", store =>
        {
            var restored = store.RestoreBackup(backup.Id!, name);
            store.Select(restored.Id!);
            return $"Backup restored as {restored.Name}. {profile.Name} is kept.";
        });
    }

    /// <summary>
    /// Plays the selected profile in singleplayer through LaunchProfileAsync, holding Busy until
    /// the game has closed, then reloads the list for the new save times.
    /// </summary>
    async void Launch()
    {
        // Checked again here: the Play tab executes this command directly.
        if (!CanManage || SelectedProfile is not { } profile || LaunchProfileAsync is null) return;
        Busy = true;
        Status = $"Playing {profile.Name} in singleplayer. Its saves stay in this profile.";
        try
        {
            await LaunchProfileAsync(profile.Id!);
            Status = $"Game closed. {profile.Name}'s saves are kept; your normal saves are used again.";
            Log("Singleplayer session of " + profile.Id + " ended.");
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            Log("Launch stopped: " + ex.Message);
        }
        finally
        {
            Refresh(false);
            await RefreshTask;
            Busy = false;
        }
    }
}
