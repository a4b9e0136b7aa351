using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Rensania;

public sealed partial class SaveProfiles
{
    /// <summary>
    /// Places one verified campaign package in a neutral receiving area. It
    /// activates neither its files nor daily use, and never writes a live save
    /// or Character Book. Only the matching managed successor may resume it.
    /// </summary>
    public CampaignCheckpointBundle PublishReceivedCampaignCheckpoint(byte[] manifestBytes, string expectedHash,
        IReadOnlyDictionary<string, byte[]> files)
    {
        using var lease = AcquireLaunchLease();
        if (manifestBytes == null) throw new ArgumentNullException(nameof(manifestBytes));
        var manifest = CampaignCheckpointBundle.InspectManifest(manifestBytes, expectedHash);
        var names = CampaignCheckpointBundle.ArtifactNames(manifest);
        // The received set must match the manifest's artifact names exactly, with none missing and
        // none extra.
        if (files == null || files.Count != names.Length || names.Any(name => !files.ContainsKey(name)))
            throw new InvalidDataException("Received campaign file set is incomplete.");
        // The upper-case hex SHA-256 of the manifest bytes names the published directory.
        var hash = Convert.ToHexString(SHA256.HashData(manifestBytes));
        // Concurrent announcements of one generation are complete writers of
        // the same manifest hash, so they must share one content address.
        var parent = CampaignIncomingDirectory;
        var received = Path.Combine(parent, hash);
        RejectLinks(received);
        // When the address already exists, the supplied files are neither written nor compared.
        if (Directory.Exists(received))
            // Exactly one canonical-hash directory can exist, so this coherent,
            // relationally verified driver flag is unambiguous.
            return CampaignCheckpointBundle.Open(received, hash);
        // A file at the content address blocks publication instead of being replaced.
        if (File.Exists(received)) throw new IOException("Received campaign directory is occupied by a file.");
        // Staging sits in the same parent as the final directory, so the move stays on one volume.
        var prepared = Path.Combine(parent, ".receive-" + Guid.NewGuid().ToString("N"));
        RejectLinks(prepared);
        Directory.CreateDirectory(Path.Combine(prepared, "save"));
        WriteAtomic(Path.Combine(prepared, "manifest.json"), manifestBytes);
        foreach (var name in names)
        {
            var bytes = files[name];
            var story = name == "story.json";
            var artifact = CampaignCheckpointBundle.ArtifactFingerprint(manifest, name);
            // The limit is 16 MiB (16,777,216 bytes) for story.json and 64 MiB (67,108,864 bytes)
            // for each save file.
            var maximum = story ? CampaignCheckpointBundle.MaximumStoryBytes : 64 * 1024 * 1024;
            if (bytes == null || bytes.Length > maximum) throw new InvalidDataException("Received campaign file exceeds bounds.");
            CaptureJson.Number(artifact, "Bytes", bytes.Length);
            RequireHash(Convert.ToHexString(SHA256.HashData(bytes)), CaptureJson.String(artifact, "Sha256"));
            // story.json sits at the staging root, and every other artifact goes under save.
            var target = story ? Path.Combine(prepared, name) : Path.Combine(prepared, "save", name);
            WriteAtomic(target, bytes);
            // The sealed Story snapshot keeps its own time; save files take the
            // source time verified by the manifest.
            if (!story) File.SetLastWriteTimeUtc(target, CampaignCheckpointBundle.Timestamp(CaptureJson.String(artifact, "LastWriteUtc")));
        }
        // Verify the custom Source and write-time identity before exposure.
        CampaignCheckpointBundle.Open(prepared, hash);
        // Commit by exclusive same-volume directory publication.
        _requireClosed();
        MovePreparedDirectory(prepared, received);
        // The bundle is reopened at its final path, so the returned object refers to the published
        // copy.
        return CampaignCheckpointBundle.Open(received, hash);
    }

    // Backup catalog

    string BackupDirectory(string id)
    {
        if (id == null || !IdPattern.IsMatch(id)) throw new InvalidDataException("Invalid backup ID.");
        var directory = Path.Combine(Root, "backups", id);
        RejectLinks(directory);
        return directory;
    }

    public IReadOnlyList<SaveBackup> Backups(string profileId)
    {
        Get(profileId);
        var directory = Path.Combine(Root, "backups");
        RejectLinks(directory);
        return !Directory.Exists(directory) ? Array.Empty<SaveBackup>() :
            ReadCatalog(directory, ReadBackup).Where(b => b.ProfileId == profileId)
                .OrderByDescending(b => b.CreatedUtc, StringComparer.Ordinal).ToArray();
    }

    SaveBackup ReadBackup(string id)
    {
        var path = Path.Combine(BackupDirectory(id), "backup.json");
        RejectLinks(path);
        var backup = JsonSerializer.Deserialize<SaveBackup>(File.ReadAllText(path));
        // Id must equal the folder name, so a copied backup.json cannot claim another backup.
        if (backup == null || backup.Schema != 1 || backup.Id != id || backup.ProfileId == null || !IdPattern.IsMatch(backup.ProfileId) || string.IsNullOrWhiteSpace(backup.Name) ||
            backup.SourceSlot is < 1 or > 3 || backup.Hashes == null || backup.Hashes.Count < 2)
            throw new InvalidDataException("Backup metadata is invalid.");
        return backup;
    }

    /// <summary>
    /// Captures a complete world state. When its source restores, the game owns
    /// every continuation slot; choosing a Steam ID in Steam's UI is immaterial.
    /// </summary>
    public SaveBackup CreateBackup(string profileId)
    {
        using var lease = AcquireLaunchLease();
        var profile = Get(profileId);
        // Profiles that never reached a gameplay save cannot be backed up.
        if (profile.IsUnfinished) throw new InvalidOperationException("Finish the first gameplay save before creating a backup.");
        var backup = new SaveBackup
        {
            Id = Guid.NewGuid().ToString("N"), ProfileId = profileId, SourceSlot = profile.SourceSlot,
            SteamId = profile.SteamId, Name = $"{profile.Name} — {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            CreatedUtc = DateTime.UtcNow.ToString("O")
        };
        var target = BackupDirectory(backup.Id);
        var stage = Path.Combine(Root, "backups", ".backup-" + backup.Id);
        RejectLinks(stage);
        // The files are copied before the closed check. The check then gates only the metadata
        // write and the publish.
        backup.Hashes = CopyVerifiedSet(Path.Combine(ProfileDirectory(profileId), "save"), Path.Combine(stage, "save"));
        _requireClosed();
        // Metadata goes into staging after the hashes are known, so a published backup always has
        // its backup.json.
        WriteAtomic(Path.Combine(stage, "backup.json"), backup);
        MovePreparedDirectory(stage, target);
        return backup;
    }

    public SaveProfile RestoreBackup(string backupId, string name)
    {
        using var lease = AcquireLaunchLease();
        var backup = ReadBackup(backupId);
        // A restore always creates a new ready profile, taking the slot and Steam ID from the
        // backup rather than from the save files.
        return CopyProfile(Path.Combine(BackupDirectory(backupId), "save"), name, "ready", backup.Hashes, null,
            (_, profile) =>
            {
                // A restored save is a normal, non-default profile. Keep the
                // source slot and optional registration only as credentials
                // native DD2 already owns; never choose the newest timestamp.
                profile.SourceSlot = backup.SourceSlot;
                profile.SteamId = backup.SteamId;
            });
    }

    public void Rename(string profileId, string name)
    {
        using var lease = AcquireLaunchLease();
        name = name?.Trim();
        // The 1 to 64 limit applies after trimming and counts UTF-16 code units. Null input also
        // fails here.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64)
            throw new ArgumentException("Enter a name between 1 and 64 characters.");
        var profile = Get(profileId);
        profile.Name = name;
        WriteAtomic(Path.Combine(ProfileDirectory(profileId), "profile.json"), profile);
    }

    /// <summary>Warnings for unreadable profiles, backups, or campaigns.</summary>
    public IReadOnlyList<string> CatalogWarnings => _catalogWarnings;

    readonly List<string> _catalogWarnings = new();
    void CatalogWarning(string path, Exception error)
    {
        var warning = $"Could not read {path}: {error.Message} Its files were kept; other saves are available.";
        // Identical messages are kept once, so repeated listings do not pile up duplicates.
        // Distinct messages accumulate for the life of this instance.
        if (!_catalogWarnings.Contains(warning)) _catalogWarnings.Add(warning);
        Trace.TraceWarning(warning);
    }

    static bool CatalogReadFailure(Exception error) => error is IOException or InvalidDataException or UnauthorizedAccessException
        or JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException;

    /// <summary>
    /// This is a lazy iterator. The link and existence checks run on first enumeration, not when it
    /// is called.
    /// </summary>
    IEnumerable<T> ReadCatalog<T>(string directory, Func<string, T> read)
    {
        RejectLinks(directory);
        if (!Directory.Exists(directory)) yield break;
        foreach (var child in Directory.GetDirectories(directory))
        {
            var id = Path.GetFileName(child);
            if (!IdPattern.IsMatch(id)) continue;
            T value;
            try { value = read(id); }
            catch (Exception error) when (CatalogReadFailure(error)) { CatalogWarning(child, error); continue; }
            yield return value;
        }
    }
    /// <summary>
    /// Waits for every DD2 process instead of the Steam launcher parent. The
    /// launcher may exit while the game continues running, so requiring Process.
    /// Start to outlive its handle returned before retained saves were captured.
    /// Launch jobs receive a bounded timeout so a missed exit callback cannot
    /// wedge automatic uploads forever.
    /// </summary>
    internal async Task WaitUntilGameClosedAsync(TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            try { _requireClosed(); return; }
            catch (InvalidOperationException) when (watch.Elapsed < timeout) { await Task.Delay(100).ConfigureAwait(false); }
        }
    }

    /// <summary>
    /// Retains a finished session's save files once under a fresh identity and
    /// records them in a receipt. Sessions that never entered gameplay keep no save.
    /// </summary>
    internal void RetainSavedCampaignFiles(string directory, bool owned)
    {
        _requireClosed();
        var receipt = Path.Combine(directory, "saved-files.json");
        // A receipt that already exists makes this call a no-op.
        if (File.Exists(receipt)) return;
        var session = ReadManagedArtifact(Path.Combine(directory, "session.json"));
        var closed = ReadManagedArtifact(Path.Combine(directory, "closed.json")).Value;
        // The closed record must report ContractsUnchanged as true, and its Id and Nonce must
        // match the session.
        CaptureJson.Member(closed, "ContractsUnchanged", JsonValueKind.True);
        var id = CaptureJson.String(session.Value, "Id");
        CaptureJson.Text(closed, "Id", id);
        CaptureJson.Text(closed, "Nonce", CaptureJson.String(session.Value, "Nonce"));
        var runtime = ReadManagedArtifact(Path.Combine(directory, "runtime.json")).Value;
        CaptureJson.Text(runtime, "Id", id);
        // Returning here writes no receipt, so every later call repeats the closed and runtime
        // checks and returns here again.
        if (!runtime.TryGetProperty("EnteredGameplay", out var entered) || entered.ValueKind != JsonValueKind.True) return;
        // Without a recorded Checkpoint, kind 4 is the starting pick.
        var checkpoint = runtime.TryGetProperty("Checkpoint", out var checkpointProperty) ? checkpointProperty.GetInt32() : 4;
        CaptureCheckpointFile(checkpoint);
        var startedTime = CampaignCheckpointBundle.Timestamp(CaptureJson.String(session.Value, "CreatedUtc"));
        // A missing file reports the fixed earliest file time rather than throwing, so it loses
        // every comparison below.
        var savedTime = File.GetLastWriteTimeUtc(Path.Combine(directory, "save", CaptureCheckpointFile(checkpoint)));
        // Native DD2 restart selection and latest-save promotion can move the
        // newer file among last_safe/checkpoint/last_visited. Retain whichever
        // continuation was written last after the session started.
        foreach (var candidate in new[] { 0, 1, 4 })
        {
            var time = File.GetLastWriteTimeUtc(Path.Combine(directory, "save", CaptureCheckpointFile(candidate)));
            // A candidate replaces the current pick only if it was written strictly after both the
            // session start and the current pick; ties keep the earlier choice. The starting
            // checkpoint itself is never required to be newer than the start. Example: session
            // starts at T, file 4 is written at T+5 min and file 1 at T+7 min, so checkpoint
            // becomes 1.
            if (time > startedTime && time > savedTime) { checkpoint = candidate; savedTime = time; }
        }
        // A fresh identity per retention means copying never lands in an earlier retained folder.
        var retainedId = Guid.NewGuid().ToString("N");
        var saved = Path.Combine(directory, "retained", retainedId, "save");
        var retainedHashes = CopyVerifiedSet(Path.Combine(directory, "save"), saved);
        RequireUnitZero(retainedHashes);
        var retainedFiles = retainedHashes.ToDictionary(static pair => pair.Key,
            pair => new { Bytes = new FileInfo(Path.Combine(saved, pair.Key)).Length, Sha256 = pair.Value });
        // The receipt is written last, so its presence at the early return above means the
        // retained copy was finished.
        WriteAtomic(receipt, new
        {
            Schema = 1, Kind = "dd2gether.saved-files", State = "saved",
            Id = id, Checkpoint = checkpoint, RetainedId = retainedId,
            Nonce = CaptureJson.String(session.Value, "Nonce"),
            SessionSha256 = Convert.ToHexString(SHA256.HashData(session.Bytes)),
            LaunchSha256 = Convert.ToHexString(SHA256.HashData(ReadManagedArtifact(Path.Combine(directory, "launch.json")).Bytes)),
            Files = retainedFiles
        });
    }

    internal static string RetainedCampaignSaveDirectory(string directory, bool owned, JsonElement receipt)
    {
        // A receipt without RetainedId falls back to the checkpoint or personal folder, depending
        // on owned.
        if (!receipt.TryGetProperty("RetainedId", out var property)) return Path.Combine(directory, owned ? "checkpoint" : "personal", "save");
        var retainedId = property.GetString();
        if (retainedId == null || !IdPattern.IsMatch(retainedId)) throw new InvalidDataException("Invalid retained save identity.");
        var path = Path.Combine(directory, "retained", retainedId, "save");
        RejectLinks(path);
        return path;
    }

    public void DeleteProfile(string profileId)
    {
        using var lease = AcquireLaunchLease();
        RequireNoOwnedPublication();
        Get(profileId);
        // The backup list is taken while the profile still exists, because Backups calls Get and
        // would throw once the profile is gone.
        var roots = Backups(profileId).Select(b => BackupDirectory(b.Id))
            .Append(CharacterCheckpointDirectory(profileId)).Append(ProfileDirectory(profileId)).ToArray();
        // Every tree is validated before any is deleted, so one link or escaping path aborts the
        // whole deletion with nothing removed.
        foreach (var root in roots) ValidateDeletionTree(root);
        var selection = Path.Combine(Root, "selected.json");
        var clearSelection = SelectedId() == profileId;
        // Routing and the selection are cleared before any folder is removed, so a deletion that
        // fails partway leaves no launch pointing at the profile. SelectedId is read first, before
        // routing changes.
        ClearDeletedProfileRouting(profileId);
        if (clearSelection) File.Delete(selection);
        foreach (var root in roots) if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>Deletes a recovered campaign only while its daemon is quiescent and recovery was inactive.</summary>
    public void DeleteOwnedCampaign(string campaignId, string ownerSteamId)
    {
        using var lease = AcquireLaunchLease();
        RequireNoOwnedPublication();
        GetOwnedCampaign(campaignId, ownerSteamId);
        var root = OwnedCampaignDirectory(campaignId);
        ValidateDeletionTree(root);
        Directory.Delete(root, true);
    }

    /// <summary>Forgets stale launch/catch-up routing for a deleted profile before its record disappears.</summary>
    void ClearDeletedProfileRouting(string profileId)
    {
        RejectLinks(SessionFile);
        if (!File.Exists(SessionFile)) return;
        using var document = JsonDocument.Parse(File.ReadAllText(SessionFile));
        if (document.RootElement.TryGetProperty("profile_id", out var chosen) && chosen.GetString() == profileId)
            PrepareSolo();
    }

    /// <summary>Rejects traversal/links before destructive deletion.</summary>
    void ValidateDeletionTree(string directory)
    {
        var full = Path.GetFullPath(directory);
        // The trailing separator stops a sibling folder that merely starts with the same name from
        // passing. Root itself never passes, so it cannot be deleted this way.
        if (!full.StartsWith(Path.GetFullPath(Root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Deletion target is outside the save manager's storage.");
        RejectLinks(full);
        if (!Directory.Exists(full)) return;
        foreach (var entry in Directory.EnumerateFileSystemEntries(full))
        {
            RejectLinks(entry);
            // Links are rejected before recursing, so a linked folder is never followed into.
            if (Directory.Exists(entry)) ValidateDeletionTree(entry);
        }
    }

    // The game never stores a "profile saved at" time: its save descriptor keeps
    // the user name and character summary (which Get() already reads), and the
    // rest — the adventure's level and the in-game clock — lives inside the save
    // bytes where they cannot be read without hard-coding the engine's layout.
    // The file write time is the one trustworthy number, and it needs no format
    // knowledge at all.
    static DateTime? ReadDisplayTime(Func<DateTime?> read)
    {
        try { return read(); }
        // A catalog is a listing, not a section: one profile whose save files
        // were denied or changed under us must not blank every other profile
        // out of existence. Note that its timestamp is unknown instead.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or ArgumentException or FormatException) { return null; }
    }
    static DateTime? GameplaySaveTime(string directory, int slot)
    {
        RejectLinks(directory);
        DateTime? newest = null;
        foreach (var kind in new[] { 0, 1, 4 })
        {
            // The file index is (slot - 1) * 5 + kind. Slot 2, kind 4 gives 9, and slots 1 to 3
            // span indices 0 to 14.
            var path = Path.Combine(directory, NativeSaveFile((slot - 1) * 5 + kind));
            RejectLinks(path);
            var file = new FileInfo(path);
            // Empty files are ignored. If no kind has a non-empty file, the result is null.
            if (file.Exists && file.Length > 0 && (newest == null || file.LastWriteTimeUtc > newest))
                newest = file.LastWriteTimeUtc;
        }
        return newest;
    }
    void PopulateSaveDisplayTimes(SaveProfile profile)
    {
        // Solo is native slot-to-slot. Co-op is a private generation-scoped DD2
        // session that host/client publication explicitly moves across Steam
        // machines. Neither writes a compatibility save at profile export.
        profile.LastSavedUtc = ReadDisplayTime(() => GameplaySaveTime(
            Path.Combine(ProfileDirectory(profile.Id), "save"), profile.SourceSlot));
        profile.CoopLastSavedUtc = ReadDisplayTime(() =>
        {
            var latest = Path.Combine(CharacterCheckpointDirectory(profile.Id), "latest.json");
            // HasCoopSave is set before the receipt reads, so it stays true with a null time if
            // those reads fail.
            profile.HasCoopSave = File.Exists(latest);
            if (!profile.HasCoopSave) return null;
            var id = CaptureJson.String(ReadManagedArtifact(latest).Value, "Id");
            var receipt = ReadManagedArtifact(CharacterCheckpointPath(profile.Id, id)).Value;
            // Co-op saves are always read as slot 1.
            return GameplaySaveTime(CharacterSaveDirectory(receipt), 1);
        });
    }
    /// <summary>Newest in-game save for a campaign's active Character profile.</summary>
    public DateTime? CampaignLastSavedUtc(JsonElement campaign)
        => ReadDisplayTime(() => GameplaySaveTime(Path.Combine(
            HostCheckpointDirectory(CaptureJson.String(campaign, "Id"), CaptureJson.Integer(campaign, "Revision")), "save"), 1));

    public string Root { get; }
    public string ProfilesDirectory => Path.Combine(Root, "profiles");
    public SaveProfiles(string gameRoot, Action? requireClosed = null)
    {
        if (!GamePaths.IsGameRoot(gameRoot)) throw new InvalidOperationException("Choose your DD2 game folder first.");
        Root = Path.Combine(GamePaths.ResolveDirectory(gameRoot, 40), "reframework", "data", "dd2gether");
        // When no check is passed, the process scan in RequireGameClosed is used.
        _requireClosed = requireClosed ?? RequireGameClosed;
        RejectLinks(Root);
    }
    // Product selection and Steam-account binding, separately.
    // The first listed process may be the Steam launcher; every DD2 executable
    // must be closed before local player files change.
    public string SessionFile => Path.Combine(Root, "save_session.json");
    public string StatusFile => Path.Combine(Root, "save_status.json");
    public static bool GameRunning()
    {
        var processes = GameProcesses();
        try { return AnyProcessRunning(processes); }
        finally { foreach (var process in processes) process.Dispose(); }
    }
    // Two-target sweep: the
    // name comparison is case-preserving under Linux mono, and a launch under a
    // .exe-suffixed name must not broadcast an edit-block-false window.
    internal static Process[] GameProcesses()
    {
        var list = new List<Process>();
        var seen = new HashSet<int>();
        // Both names are queried. A process found under both is kept once, and the extra handle is
        // disposed.
        foreach (var name in new[] { "DD2", "DD2.exe" })
            foreach (var process in Process.GetProcessesByName(name))
                if (seen.Add(process.Id)) list.Add(process);
                else process.Dispose();
        return list.ToArray();
    }
    internal static bool AnyProcessRunning(IEnumerable<Process> processes)
    {
        foreach (var process in processes)
        {
            // A process whose state cannot be queried counts as running, so uncertainty blocks
            // changes.
            try { if (!process.HasExited) return true; }
            catch (System.ComponentModel.Win32Exception) { return true; }
            catch (InvalidOperationException) { return true; }
        }
        return false;
    }

    public static void RequireGameClosed()
    { if (GameRunning()) throw new InvalidOperationException("Close Dragon's Dogma 2 before changing Character Profiles or launch mode."); }

    internal static void RejectLinks(string path)
    {
        // Every ancestor up to the volume root is checked, so a junction anywhere above the path
        // also rejects it. Components that do not exist are skipped.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Save folders must not contain symbolic links or junctions: " + current);
        }
    }

    string ProfileDirectory(string id)
    {
        if (id == null || !IdPattern.IsMatch(id)) throw new InvalidDataException("Invalid Character Profile ID.");
        var stored = Path.Combine(ProfilesDirectory, id);
        var operation = Path.Combine(OperationsDirectory, id);
        RejectLinks(stored);
        RejectLinks(operation);
        // If both copies exist, neither is chosen. Otherwise the operations copy wins, and the
        // stored path is returned even when neither exists.
        if (Directory.Exists(stored) && Directory.Exists(operation))
            throw new InvalidDataException("Ambiguous Character Profile storage: " + id);
        return Directory.Exists(operation) ? operation : stored;
    }

    public string GetProfileDirectory(string id) => ProfileDirectory(id);

    static string[] SaveFiles(string directory)
    {
        RejectLinks(directory);
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Save folder not found: " + directory);
        var all = Directory.GetFiles(directory);
        // Any data*.bin file outside the known naming aborts the import instead of being silently
        // left out.
        if (all.Any(f => Path.GetFileName(f).StartsWith("data", StringComparison.OrdinalIgnoreCase) &&
                         Path.GetExtension(f).Equals(".bin", StringComparison.OrdinalIgnoreCase) &&
                         !SaveName.IsMatch(Path.GetFileName(f))))
            throw new InvalidDataException("This folder contains an unrecognized DD2 save filename. Import stopped to avoid dropping save data.");
        var files = all.Where(f => SaveName.IsMatch(Path.GetFileName(f))).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        // The set needs data00-1.bin plus at least one other save file.
        if (!files.Any(f => Path.GetFileName(f) == "data00-1.bin") || files.Length < 2)
            throw new InvalidDataException("Choose a complete DD2 save folder containing system data and at least one gameplay save.");
        foreach (var file in files)
        {
            RejectLinks(file);
            if (new FileInfo(file).Length == 0) throw new InvalidDataException("Save file is empty: " + Path.GetFileName(file));
        }
        return files;
    }

    IReadOnlyList<SaveProfile> ListByState(string state, bool includePreviews = true)
    {
        RejectLinks(ProfilesDirectory);
        Func<string, SaveProfile> read = includePreviews ? ReadProfile : ReadProfileMetadata;
        // A profile present in both folders makes ProfileDirectory throw, which ReadCatalog turns
        // into a warning and skips, so neither copy is listed.
        return ReadCatalog(ProfilesDirectory, read).Concat(ReadCatalog(OperationsDirectory, read))
            .Where(p => p.State == state || (state == "ready" && p.State == "unfinished_character"))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public IReadOnlyList<SaveProfile> List() => ListByState("ready");

    public IReadOnlyList<SaveProfile> PendingAdoptions() => ListByState("pending_adoption");

    SaveProfile ReadProfileMetadata(string id)
    {
        var path = Path.Combine(ProfileDirectory(id), "profile.json");
        RejectLinks(path);
        var profile = JsonSerializer.Deserialize<SaveProfile>(File.ReadAllText(path));
        if (profile == null || profile.Schema != 1 || profile.Id != id || string.IsNullOrWhiteSpace(profile.Name) ||
            profile.SourceSlot is < 1 or > 3 || profile.CharacterLayout is < 0 or > 1 ||
            profile.State is not "ready" and not "pending_adoption" and not "unfinished_character")
            throw new InvalidDataException("Character Profile metadata is invalid: " + id);
        if (profile.RecoveredFromId != null && (!IdPattern.IsMatch(profile.RecoveredFromId) || profile.RecoveredFromId == id))
            throw new InvalidDataException("Character Profile recovery identity is invalid: " + id);
        if (profile.ExtractedFromId != null)
        {
            if (!IdPattern.IsMatch(profile.ExtractedFromId) || profile.ExtractedFromId == id)
                throw new InvalidDataException("Recovered character source identity is invalid: " + id);
            // A missing source name is filled in on a best-effort basis. A failure leaves it null
            // and does not fail the profile.
            if (profile.ExtractedFromName == null)
            {
                try
                {
                    var source = Path.Combine(ProfileDirectory(profile.ExtractedFromId), "profile.json");
                    RejectLinks(source);
                    using var document = JsonDocument.Parse(File.ReadAllText(source));
                    profile.ExtractedFromName = document.RootElement.GetProperty("Name").GetString();
                }
                catch (Exception error) when (CatalogReadFailure(error)) { /* the source name is display-only */ }
            }
        }
        if (profile.AdoptionJobId != null && !IdPattern.IsMatch(profile.AdoptionJobId))
            throw new InvalidDataException("Character Profile adoption identity is invalid: " + id);
        return profile;
    }

    SaveProfile ReadProfile(string id)
    {
        var profile = ReadProfileMetadata(id);
        // A readable profile remains selectable if its character can no longer
        // be summarized; import preflight has already established the file set.
        PopulateSaveDisplayTimes(profile);
        if (profile.State == "ready" && profile.SteamId is { } sourceSteamId)
            try
            {
                var slot = InspectNativeSlots(Path.Combine(ProfileDirectory(id), "save"), sourceSteamId)
                    .FirstOrDefault(native => native.Number == profile.SourceSlot);
                profile.CharacterSummary = slot?.Name;
                profile.HasMainPawn = slot?.HasMainPawn;
            }
            catch (Exception error) when (CatalogReadFailure(error)) { /* listing survives an unreadable summary */ }
        return profile;
    }
    public SaveProfile Get(string id)
    {
        // Profiles still pending adoption are readable but cannot be returned here.
        var profile = ReadProfile(id); if (profile.State is not "ready" and not "unfinished_character") throw new InvalidOperationException("This campaign adoption is unfinished and cannot be selected or launched."); return profile;
    }

    /// <summary>
    /// Copies one game-native save folder into managed profile storage. The
    /// source character is untouched.
    /// </summary>
    public SaveProfile Import(string sourceDirectory, string name, int sourceSlot = 1, ulong? sourceSteamId = null, bool requireMainPawn = true)
    {
        using var lease = AcquireLaunchLease();
        var originalDirectory = sourceDirectory;
        sourceDirectory = GamePaths.ResolveDirectory(sourceDirectory, 40);
        // This preflight reads the live folder. The same checkpoint check is repeated on the
        // copied stage below.
        if (!InspectNativeSlots(sourceDirectory).Any(slot => slot.Number == sourceSlot))
            throw new InvalidDataException("The selected adventure is not present in this save folder.");
        RequireUpdatedCheckpoint(sourceDirectory, sourceSlot);
        // A warning-only preflight read races with the live game and Steam
        // auto-cloud. Re-validate the bounded snapshot the profile actually
        // copies, preventing a file-probe half snapshot from overriding the
        // checkpoint precondition.
        return CopyProfile(sourceDirectory, name, "ready", null, null, (stage, profile) =>
        {
            RequireUpdatedCheckpoint(Path.Combine(stage, "save"), sourceSlot);
            if (requireMainPawn)
                profile.ImportWarning = CheckImportMainPawn(Path.Combine(stage, "save"), originalDirectory, sourceSlot, sourceSteamId);
            profile.SourceSlot = sourceSlot;
            // Steam ID discovery uses the path as given, not the resolved one.
            profile.SteamId = sourceSteamId ?? SteamDiscovery.SaveFolderSteamId(originalDirectory);
        });
    }
}
