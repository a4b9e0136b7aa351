/*
 * Guards and publishes per-character personal checkpoints, runs the block-and-restore cycle for
 * launch routing around save migration, checks native save headers, and builds a prepared co-op
 * copy of a character's save. It also binds a locally owned campaign to a capture. Most state
 * lives in managed JSON artifacts that are pinned by SHA-256 of their on-disk bytes and rechecked
 * before they are used. Public entry points that change disk take the launch lease first.
 * _requireClosed is invoked again right before the durable writes.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rensania;

public sealed partial class SaveProfiles
{
    /// <summary>
    /// Compares the profile's current character source with what the adoption job recorded: the
    /// same file hashes and the same personal checkpoint id, where null means none. If the job
    /// named a checkpoint, it also rehashes that manifest's bytes against the recorded SHA-256. Any
    /// drift throws, so callers stop before composing from stale character data.
    /// </summary>
    private void RequireCurrentCharacterSource(CampaignAdoptionJob job)
    {
        var source = CurrentCharacterSource(job.GuestProfileId, null);
        if (!SameHashes(source.Hashes, job.GuestHashes)
            || (source.Checkpoint is { } checkpoint ? CaptureJson.String(checkpoint, "Id") : null) != job.GuestPersonalCheckpointId)
            throw new InvalidOperationException("This campaign was composed from older character data; prepare a fresh host join.");
        if (job.GuestPersonalCheckpointId is not null)
            RequireHash(job.GuestPersonalCheckpointSha256, Convert.ToHexString(SHA256.HashData(
                ReadManagedArtifact(CharacterCheckpointPath(job.GuestProfileId, job.GuestPersonalCheckpointId)).Bytes)));
    }

    /// <summary>
    /// Publishes the closed session as the profile's newest checkpoint, chained to its predecessor
    /// by id and SHA-256. The manifest is written before latest.json. If a crash happens between
    /// the two writes, the next call finds the manifest and resumes, but only if that manifest
    /// names the same predecessor.
    /// </summary>
    public JsonElement PublishManagedCharacterCheckpoint(string id)
    {
        using var lease = AcquireLaunchLease();
        var closed = ReadClosedCampaignCheckpoint(id);
        var request = closed.Request;
        string profileId = CaptureJson.String(request, "GuestProfileId");
        var source = CurrentCharacterSource(profileId, null);
        // A repeat call after a finished publish returns the stored manifest without writing
        // anything.
        if (source.Checkpoint is { } published && CaptureJson.String(published, "Id") == id) return published;
        var campaign = ReadManagedArtifact(Path.Combine(ManagedSessionDirectory(id), "campaign.json")).Value;
        var job = GetCampaignAdoption(CaptureJson.String(campaign, "CandidateId"));
        // This is the same source check as RequireCurrentCharacterSource, but the profile id comes
        // from the closed request, and the message reflects the refusal to overwrite newer
        // progression.
        if (!SameHashes(source.Hashes, job.GuestHashes)
            || (source.Checkpoint is { } current ? CaptureJson.String(current, "Id") : null) != job.GuestPersonalCheckpointId)
            throw new InvalidOperationException("Newer character progression already exists; this older session cannot replace it.");
        if (job.GuestPersonalCheckpointId is not null)
            RequireHash(job.GuestPersonalCheckpointSha256, Convert.ToHexString(SHA256.HashData(
                ReadManagedArtifact(CharacterCheckpointPath(profileId, job.GuestPersonalCheckpointId)).Bytes)));
        // The predecessor is whatever latest checkpoint exists now. On the first publish, both the
        // id and the hash are null, which starts the chain.
        string? previousId = source.Checkpoint is { } previous ? CaptureJson.String(previous, "Id") : null;
        string? previousSha256 = previousId is null ? null : Convert.ToHexString(SHA256.HashData(
            ReadManagedArtifact(CharacterCheckpointPath(profileId, previousId)).Bytes));
        var path = CharacterCheckpointPath(profileId, id);
        JsonElement checkpoint;
        // An existing manifest means an earlier attempt stopped before updating latest.json.
        if (File.Exists(path))
        {
            checkpoint = ReadManagedArtifact(path).Value;
            CheckCharacterCheckpoint(checkpoint, profileId, id, true, null);
            if (checkpoint.GetProperty("PreviousId").GetString() != previousId
                || checkpoint.GetProperty("PreviousSha256").GetString() != previousSha256)
                throw new InvalidOperationException("The interrupted personal publication has another predecessor.");
        }
        else
        {
            checkpoint = JsonSerializer.SerializeToElement(new
            {
                Schema = 1,
                State = "personal_checkpoint",
                Id = id,
                GuestProfileId = profileId,
                Nonce = CaptureJson.String(request, "Nonce"),
                CampaignId = CaptureJson.String(request, "CampaignId"),
                GuestSteamId = CaptureJson.String(request.GetProperty("Binding").GetProperty("Host"), "GuestSteamId"),
                CreatedUtc = DateTime.UtcNow.ToString("O"),
                PreviousId = previousId,
                PreviousSha256 = previousSha256,
                SourceHashes = job.GuestHashes,
                closed.Files,
                closed.Artifacts,
            });
            Directory.CreateDirectory(CharacterCheckpointDirectory(profileId));
            WriteAtomic(path, checkpoint);
        }
        // Both the resumed and the freshly built manifest pass the same check before latest.json
        // points at them.
        CheckCharacterCheckpoint(checkpoint, profileId, id, true, null);
        _requireClosed();
        WriteAtomic(Path.Combine(CharacterCheckpointDirectory(profileId), "latest.json"), new
        {
            Schema = 1,
            GuestProfileId = profileId,
            Id = id,
            ManifestSha256 = Convert.ToHexString(SHA256.HashData(ReadManagedArtifact(path).Bytes)),
        });
        return checkpoint;
    }

    private string MigrationRoutingPath => Path.Combine(RecoveryDirectory, "migration-routing.json");

    /// <summary>
    /// Snapshots the active session routing once, records the block, then blocks launches. The
    /// snapshot is copied only when routing is active and no snapshot exists yet, so a retry never
    /// replaces it with routing that is already blocked.
    /// </summary>
    private void BlockRoutingForMigration(string snapshot)
    {
        RejectLinks(snapshot);
        var active = ReadManagedRouting();
        if (active is not null && !File.Exists(snapshot)) CopyVerifiedFile(SessionFile, snapshot);
        var routing = MigrationRoutingPath;
        RejectLinks(routing);
        // The record is written only if it is not already blocked. This keeps the Routing captured
        // at the first block instead of the blocked routing seen on a retry.
        if (!File.Exists(routing) || CaptureJson.String(ReadManagedArtifact(routing).Value, "State") != "blocked")
        {
            _requireClosed();
            WriteAtomic(routing, new { Schema = 1, State = "blocked", Routing = active is null ? null : Convert.ToBase64String(active), UpdatedAt = DateTime.UtcNow.ToString("O") });
        }
        BlockLaunch();
    }

    /// <summary>
    /// The cheap check runs outside the lease. FinishMigrationRoutingUnderLease repeats it because
    /// the state can change before the lease is acquired.
    /// </summary>
    public string? FinishMigrationRouting()
    {
        // Do not take the launch lease when nothing is left to finish.
        if (!MigrationRoutingMayNeedFinish()) return null;
        using var lease = AcquireLaunchLease();
        return FinishMigrationRoutingUnderLease();
    }

    /// <summary>
    /// When a record exists, only the state "blocked" needs finishing. The outcomes written later
    /// ("superseded", "kept_blocked", "restored") all end the cycle. Without a record, any leftover
    /// snapshot counts.
    /// </summary>
    private bool MigrationRoutingMayNeedFinish()
    {
        var recorded = MigrationRoutingPath;
        RejectLinks(recorded);
        return File.Exists(recorded)
            ? CaptureJson.String(ReadManagedArtifact(recorded).Value, "State") == "blocked"
            : MigrationRoutingSnapshots().Length > 0;
    }

    /// <summary>
    /// Collects the save_session.json snapshots that exist in the two fixed recovery folders,
    /// checking each path for links first.
    /// </summary>
    private string[] MigrationRoutingSnapshots() =>
    [
        .. new[] { "storage-layout-v1", "character-layout-v1" }
            .Select(folder => Path.Combine(RecoveryDirectory, folder, "save_session.json")).Where(path =>
            {
                RejectLinks(path);
                return File.Exists(path);
            })
    ];

    private string? FinishMigrationRoutingUnderLease()
    {
        // Returns null while character migration is still needed, so the block stays in place
        // until migration is done.
        if (!MigrationRoutingMayNeedFinish() || NeedsCharacterMigration()) return null;
        var recorded = MigrationRoutingPath;
        byte[]? blocked = ReadManagedRouting();
        byte[]? source;
        string label;
        if (File.Exists(recorded))
        {
            var recordedRecord = ReadManagedArtifact(recorded).Value;
            CaptureJson.Number(recordedRecord, "Schema", 1);
            // A null Routing means no routing was active when the block was recorded. A null
            // source then restores plain solo routing.
            var encoded = recordedRecord.GetProperty("Routing").ValueKind == JsonValueKind.Null
                ? null : CaptureJson.String(recordedRecord, "Routing");
            source = encoded is null ? null : Convert.FromBase64String(encoded);
            label = "the route recorded when migration blocked launches";
        }
        else
        {
            // Without a durable record, restore only the newest launcher-owned
            // snapshot that is not itself blocked.
            var recoveredSnapshot = MigrationRoutingSnapshots()
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault(path => !IsBlockedRouting(File.ReadAllBytes(path)));
            if (recoveredSnapshot is null) return null;
            source = File.ReadAllBytes(recoveredSnapshot);
            label = Path.GetRelativePath(RecoveryDirectory, recoveredSnapshot).Replace('\\', '/');
        }
        // If the live routing is gone or no longer says "blocked", another action has replaced it,
        // so it is left alone and only the outcome is recorded.
        if (blocked is null || !IsBlockedRouting(blocked))
        {
            WriteMigrationRoutingRecord("superseded", source, null);
            return "Migration routing was already replaced by a later launcher action; left unchanged.";
        }
        var current = OrdinaryRoutingAfterMigration(source);
        if (current is null)
        {
            WriteMigrationRoutingRecord("kept_blocked", source, null);
            return "Kept launches blocked after migration: " + label + " was itself blocked or unrecognized.";
        }
        _requireClosed();
        // The new routing goes to a uniquely named temp file beside the session file. CreateNew
        // refuses to reuse an existing file, and the content is flushed to disk before the move
        // replaces the session file. A reader therefore sees either the old routing or the
        // complete new routing.
        var temporary = SessionFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { output.Write(current); output.Flush(true); }
        RejectLinks(SessionFile);
        File.Move(temporary, SessionFile, true);
        WriteMigrationRoutingRecord("restored", source, current);
        using var document = CaptureJson.Parse(current);
        return $"Restored {CaptureJson.String(document.RootElement, "mode")} routing after migration from {label}.";
    }

    // Keep only the decoded mode and profile id; everything else is discarded.
    private byte[]? OrdinaryRoutingAfterMigration(byte[]? original)
    {
        // Missing original routing maps to solo. For a parsed original: "solo" passes through, and
        // "profile" passes through only when profile_id matches IdPattern and its metadata state
        // is "ready". A bad id, a non-ready profile or a catalog read failure falls back to solo.
        // Any other mode, or malformed JSON, yields null, which keeps launches blocked.
        byte[] solo = JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, mode = "solo" });
        if (original is null) return solo;
        byte[] ordinaryCurrent = CampaignReturnRouting(original);
        try
        {
            using var document = CaptureJson.Parse(ordinaryCurrent);
            var root = document.RootElement;
            CaptureJson.Number(root, "schema", 1);
            string mode = CaptureJson.String(root, "mode");
            if (mode == "solo") return ordinaryCurrent;
            if (mode != "profile") return null;
            if (!root.TryGetProperty("profile_id", out var id) || id.ValueKind != JsonValueKind.String
                || !IdPattern.IsMatch(id.GetString()!)) return solo;
            try { return ReadProfileMetadata(id.GetString()!).State == "ready" ? ordinaryCurrent : solo; }
            catch (Exception exception) when (CatalogReadFailure(exception)) { return solo; }
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// Returns true only for a parseable document whose string mode is "blocked". Malformed input
    /// returns false instead of throwing.
    /// </summary>
    private static bool IsBlockedRouting(byte[] routing)
    {
        try
        {
            using var document = CaptureJson.Parse(routing);
            return document.RootElement.TryGetProperty("mode", out var mode)
                && mode.ValueKind == JsonValueKind.String && mode.GetString() == "blocked";
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException) { return false; }
    }

    /// <summary>
    /// Overwrites the migration record with an outcome state and the base64 of both routings.
    /// Because any state other than "blocked" ends MigrationRoutingMayNeedFinish, this write closes
    /// the cycle.
    /// </summary>
    private void WriteMigrationRoutingRecord(string state, byte[]? original, byte[]? restored)
    {
        _requireClosed();
        WriteAtomic(MigrationRoutingPath, new { Schema = 1, State = state,
            Original = original is null ? null : Convert.ToBase64String(original),
            Restored = restored is null ? null : Convert.ToBase64String(restored),
            UpdatedAt = DateTime.UtcNow.ToString("O") });
    }

    internal static string UpdatedSaveRequired(int sourceSlot) =>
        "This character still uses an older DD2 save format. Load this adventure in the current version of Dragon's Dogma 2, " +
        "choose Save and Continue once, then close the game and import the updated save folder again. Only one updated " +
        "autosave, inn save or manual save is needed, together with data00-1.bin (system data).";

    // Native saves expose the few header fields a gameplay file has: magic 0x53415644,
    // version 2, result size and reserved 0. System data has none of these at offset 12.
    private static bool IsLegacyGameplaySave(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[16];
        // A file shorter than 16 bytes is never reported as legacy, so SupportedCheckpoints treats
        // it as current-format.
        if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) != header.Length) return false;
        return BinaryPrimitives.ReadUInt32LittleEndian(header) == 0x53415644u
            && BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) == 2
            && BinaryPrimitives.ReadUInt32LittleEndian(header[8..]) == 16
            && BinaryPrimitives.ReadUInt32LittleEndian(header[12..]) == 0;
    }

    /// <summary>
    /// Source slot s owns native files (s-1)*5 plus 0, 1 or 4. For example, slot 2 maps to
    /// data005Slot.bin, data006Slot.bin and data009Slot.bin. It throws only when at least one of
    /// these is present and every present one is legacy. A folder with none of them passes.
    /// </summary>
    private static void RequireUpdatedCheckpoint(string directory, int sourceSlot)
    {
        var present = SaveFiles(directory).Select(Path.GetFileName)!.ToHashSet(StringComparer.Ordinal);
        string[] candidates = new[] { 0, 1, 4 }.Select(checkpoint => NativeSaveFile((sourceSlot - 1) * 5 + checkpoint)).Where(present.Contains).ToArray();
        if (candidates.Length > 0 && candidates.All(name => IsLegacyGameplaySave(Path.Combine(directory, name))))
            throw new InvalidDataException(UpdatedSaveRequired(sourceSlot));
    }

    /// <summary>
    /// Each candidate account, taken from the folder and from the argument and deduplicated, is
    /// tried in turn. A payload that fails to decode for one account moves on to the next. The
    /// first successful decode decides: no main pawn throws, and a pawn returns null. With no
    /// account, no current-format checkpoint, or every decode failing, the deferred message is
    /// returned.
    /// </summary>
    private static string? CheckImportMainPawn(string directory, string originalDirectory, int sourceSlot, ulong? sourceSteamId)
    {
        const string deferred = "Main-pawn check could not be completed. For a foreign save, make sure its owner created their main pawn " +
            "before saving. The game will check again during campaign preparation.";
        ulong[] accounts = new ulong?[] { SteamDiscovery.SaveFolderSteamId(originalDirectory), sourceSteamId }
            .Where(account => account.HasValue).Select(account => account!.Value).Distinct().ToArray();
        if (accounts.Length == 0) return deferred;
        var checkpoints = SupportedCheckpoints(directory, sourceSlot);
        if (checkpoints.Length == 0) return deferred;
        var system = File.ReadAllBytes(Path.Combine(directory, "data00-1.bin"));
        foreach (ulong steamId in accounts)
        {
            bool hasMainPawn;
            // Only the newest usable checkpoint's preview is checked, using the ordering from
            // SupportedCheckpoints.
            try { hasMainPawn = NativeSystemSave.Read(SaveAccountCodec.ReadValidatedPayload(system, steamId)).HasMainPawnPreview(sourceSlot, checkpoints[0]); }
            catch (Exception exception) when (exception is IOException or ArgumentException
                or InvalidDataException or InvalidOperationException
                or OverflowException or IndexOutOfRangeException) { continue; }
            if (!hasMainPawn) throw new InvalidDataException(MainPawnRequiredMessage);
            return null;
        }
        return deferred;
    }

    /// <summary>
    /// Index 0 maps to data000.bin. Any other index is zero-padded, for example 7 maps to
    /// data007Slot.bin.
    /// </summary>
    internal static string NativeSaveFile(int slot) => slot == 0 ? "data000.bin" : $"data{slot:000}Slot.bin";

    // Newest current-format checkpoint first; on equal times the manual save
    // (checkpoint 4) wins, then the lower checkpoint.
    private static int[] SupportedCheckpoints(string directory, int sourceSlot)
    {
        var files = SaveFiles(directory).Select(Path.GetFileName).ToHashSet(StringComparer.Ordinal);
        string CheckpointPath(int checkpoint) => Path.Combine(directory, NativeSaveFile((sourceSlot - 1) * 5 + checkpoint));
        // For example, if checkpoints 0 and 4 are both present and current with equal write times,
        // the result is [4, 0]. If 1 is newer than both, the result is [1, 4, 0].
        return new[] { 0, 1, 4 }
            .Where(checkpoint => files.Contains(NativeSaveFile((sourceSlot - 1) * 5 + checkpoint)))
            .Where(checkpoint => !IsLegacyGameplaySave(CheckpointPath(checkpoint)))
            .OrderByDescending(checkpoint => File.GetLastWriteTimeUtc(CheckpointPath(checkpoint)))
            .ThenByDescending(checkpoint => checkpoint == 4)
            .ThenBy(checkpoint => checkpoint)
            .ToArray();
    }

    /// <summary>
    /// Returns a save folder that presents the profile's source slot as slot 1 with all three
    /// checkpoints. The profile's own folder is returned directly when it already has that shape.
    /// Otherwise a copy is built under a cache directory named by the SHA-256 of the account, slot,
    /// fallback checkpoint and sorted file hashes. Any change to these produces a new directory,
    /// and an existing directory is reused only after its stored hashes.json still matches.
    /// </summary>
    private string CoopSourceDirectory(string profileId, string? steamId = null)
    {
        var profile = Get(profileId);
        if (profile.IsUnfinished)
            throw new InvalidOperationException("Finish creating this character and its main pawn in singleplayer first.");
        var source = Path.Combine(ProfileDirectory(profileId), "save");
        // The returned deferred message is ignored here. Only the exception for a missing main
        // pawn stops preparation.
        CheckImportMainPawn(source, source, profile.SourceSlot,
            ulong.TryParse(steamId, out var parsedSteamId) ? parsedSteamId : profile.SteamId);
        var hashes = ReadVerifiedHashes(source);
        int unit = profile.SourceSlot - 1;
        int[] checkpoints = [0, 1, 4];
        int[] available = SupportedCheckpoints(source, profile.SourceSlot);
        if (available.Length == 0)
            throw new InvalidDataException(UpdatedSaveRequired(profile.SourceSlot));
        if (profile.SourceSlot == 1 && hashes.Count == UnitZeroFiles.Length
            && UnitZeroFiles.All(hashes.ContainsKey) && available.Length == checkpoints.Length)
            return source;

        // Missing or outdated checkpoints are filled from the newest usable one.
        int fallback = available[0];
        // Keys are the slot-1 targets 0, 1 and 4, and values are source indices. For example, slot
        // 3 with only checkpoint 1 available gives unit 2 and fallback 1, so every target maps to
        // 11.
        var mapping = checkpoints.ToDictionary(
            checkpoint => checkpoint,
            checkpoint => unit * 5 + (available.Contains(checkpoint) ? checkpoint : fallback));
        var cache = Path.Combine(CacheDirectory, "slot-source", profileId);
        var accountFile = Path.Combine(cache, "account.json");
        RejectLinks(cache);
        RejectLinks(accountFile);
        // An explicit account id wins. Otherwise the id recorded by the last successful
        // preparation is used.
        if (steamId is null && File.Exists(accountFile))
            steamId = JsonSerializer.Deserialize<string>(File.ReadAllText(accountFile));
        if (steamId is null)
            throw new InvalidOperationException("Prepare this Character Profile from the DD2gether launcher first.");
        ulong ownerSteamId = ReadCampaignSteamId(steamId);
        var identity = "native-slot-v4-current-checkpoint\n" + steamId + "\n" + profile.SourceSlot + "\n" + fallback + "\n"
            + string.Join("\n", hashes.OrderBy(item => item.Key).Select(item => item.Key + ":" + item.Value));
        var prepared = Path.Combine(cache, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))));
        var preparedSave = Path.Combine(prepared, "save");
        RejectLinks(prepared);
        if (Directory.Exists(prepared))
        {
            var recordedHashes = Path.Combine(prepared, "hashes.json");
            RejectLinks(recordedHashes);
            var expected = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(recordedHashes));
            if (!SameHashes(ReadVerifiedHashes(preparedSave), expected!))
                throw new InvalidDataException("The prepared co-op save copy changed. Contact support for help rebuilding it before trying again.");
            return preparedSave;
        }

        _requireClosed();
        var systemBytes = ReadCampaignFile(Path.Combine(source, "data00-1.bin"), hashes["data00-1.bin"]);
        var system = NativeSystemSave.Read(SaveAccountCodec.ReadValidatedPayload(systemBytes, ownerSteamId));
        system.SelectForCoop(profile.SourceSlot);
        // Checkpoints with no current-format file get the fallback's preview in system data,
        // matching the gameplay files copied from the fallback below.
        foreach (int missing in checkpoints.Except(available))
            system.CopyCheckpointPreview(fallback, missing);
        var rewrittenSystem = SaveAccountCodec.ReplaceSystemPayload(systemBytes, ownerSteamId, system.Write());
        var staging = Path.Combine(cache, ".prepare-" + Guid.NewGuid().ToString("N"));
        var stagingSave = Path.Combine(staging, "save");
        Directory.CreateDirectory(stagingSave);
        File.WriteAllBytes(Path.Combine(stagingSave, "data00-1.bin"), rewrittenSystem);
        // Source write times are copied onto the staged files, so checkpoint ordering inside the
        // prepared copy follows the source.
        File.SetLastWriteTimeUtc(Path.Combine(stagingSave, "data00-1.bin"),
            File.GetLastWriteTimeUtc(Path.Combine(source, "data00-1.bin")));
        foreach (var (target, origin) in mapping)
        {
            string originName = NativeSaveFile(origin);
            string targetPath = Path.Combine(stagingSave, NativeSaveFile(target));
            byte[] gameplay = ReadCampaignFile(Path.Combine(source, originName), hashes[originName]);
            // Each gameplay file is rewritten from its source index to its slot-1 target index.
            File.WriteAllBytes(targetPath, SaveAccountCodec.RemapGameplaySlot(gameplay, ownerSteamId, origin, target));
            File.SetLastWriteTimeUtc(targetPath, File.GetLastWriteTimeUtc(Path.Combine(source, originName)));
        }
        // The source is rehashed after copying. If a file changed mid-copy, preparation stops
        // before the staging directory is moved under a name derived from the old hashes.
        if (!SameHashes(hashes, ReadVerifiedHashes(source)))
            throw new IOException("The source character changed during preparation. Close DD2 and try again.");
        // The hashes of the staged save are what the reuse check at the top compares against
        // later.
        WriteAtomic(Path.Combine(staging, "hashes.json"), ReadVerifiedHashes(stagingSave));
        _requireClosed();
        MovePreparedDirectory(staging, prepared);
        // The account id is recorded only after the prepared directory is in place.
        WriteAtomic(accountFile, steamId);
        return preparedSave;
    }

    public OwnedCampaignCaptureBinding PrepareOwnedCampaignCaptureBinding(string candidateId, string ownerSteamId)
    {
        using var lease = AcquireLaunchLease();
        return CurrentOwnedCampaignCaptureBinding(candidateId, ownerSteamId);
    }

    /// <summary>
    /// Compares the binding with the job's recorded host campaign, account, revision and snapshot
    /// hash without taking the lease. It then applies RequireOwnedCaptureSelection.
    /// </summary>
    public void RequireOwnedCampaignCaptureSelection(string candidateId, OwnedCampaignCaptureBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var job = ReadCampaignJob(ReadProfile(candidateId));
        if (binding.Kind != "local_owner"
            || binding.CampaignId != job.HostCampaignId
            || binding.OwnerSteamId != job.HostSteamId
            || binding.Revision != job.HostRevision
            || binding.SnapshotSha256 != job.HostSnapshotSha256)
            throw new InvalidDataException("Local composition no longer matches its selected sources.");
        RequireOwnedCaptureSelection(binding, job);
    }

    public JsonElement CompleteOwnedCampaignComposition(string candidateId, OwnedCampaignCaptureBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        using var lease = AcquireLaunchLease();
        return CompleteOwnedCampaignCompositionUnderLease(candidateId, binding);
    }

    /// <summary>
    /// Recomputes the binding and requires it to compare equal to the caller's binding. It then
    /// requires the capture launch to name this binding as local owner with no host session. The
    /// selection is checked against the adoption job before the verification result is returned.
    /// </summary>
    private JsonElement CompleteOwnedCampaignCompositionUnderLease(string candidateId, OwnedCampaignCaptureBinding binding)
    {
        _requireClosed();
        if (CurrentOwnedCampaignCaptureBinding(candidateId, binding.OwnerSteamId) != binding)
            throw new InvalidOperationException("The selected local world or character advanced during composition.");
        var captureLaunch = GetCampaignCaptureLaunch(candidateId);
        if (captureLaunch.LocalOwner != binding || captureLaunch.HostSession is not null)
            throw new InvalidDataException("The verified composition has a different capture authority.");
        var verification = GetCompletedCampaignVerification(candidateId);
        RequireOwnedCaptureSelection(binding, GetCampaignAdoption(candidateId));
        _requireClosed();
        return verification;
    }

    /// <summary>
    /// Builds the binding from current disk state. Host and guest accounts must both be the owner,
    /// the campaign's revision and snapshot hash must equal the job's, and the character source
    /// must still be current. The ownership file must match the campaign, and its byte hash is
    /// pinned into the binding together with the capture id.
    /// </summary>
    private OwnedCampaignCaptureBinding CurrentOwnedCampaignCaptureBinding(string candidateId, string ownerSteamId)
    {
        var capture = GetCampaignCapture(candidateId);
        var job = GetCampaignAdoption(candidateId);
        if (capture.HostSteamId != ownerSteamId || capture.GuestSteamId != ownerSteamId)
            throw new InvalidDataException("Local composition requires the owner's account on both source saves.");
        var campaign = GetOwnedCampaign(job.HostCampaignId, ownerSteamId);
        if (job.HostRevision != CaptureJson.Integer(campaign, "Revision")
            || job.HostSnapshotSha256 != CaptureJson.String(campaign, "SnapshotSha256"))
            throw new InvalidOperationException("The local world has advanced; stage its current campaign checkpoint.");
        RequireCurrentCharacterSource(job);
        var ownership = ReadManagedArtifact(Path.Combine(OwnedCampaignDirectory(job.HostCampaignId), "campaign.json"));
        CampaignColdComparison.Same(ownership.Value, campaign, "current local campaign ownership");
        return new OwnedCampaignCaptureBinding("local_owner", ownerSteamId, job.HostCampaignId,
            job.HostRevision!.Value, job.HostSnapshotSha256,
            Convert.ToHexString(SHA256.HashData(ownership.Bytes)), capture.Id);
    }

    /// <summary>
    /// Re-derives the binding and rehashes the ownership file, then copies those exact bytes into
    /// the candidate's capture folder. CreateNew makes a second bind throw instead of overwriting,
    /// and the content is flushed to disk before returning.
    /// </summary>
    private void BindOwnedCampaignCapture(string candidateId, OwnedCampaignCaptureBinding binding)
    {
        if (CurrentOwnedCampaignCaptureBinding(candidateId, binding.OwnerSteamId) != binding)
            throw new InvalidOperationException("The selected local world or character changed before capture.");
        var ownership = ReadManagedArtifact(Path.Combine(OwnedCampaignDirectory(binding.CampaignId), "campaign.json")).Bytes;
        RequireHash(binding.OwnershipSha256, Convert.ToHexString(SHA256.HashData(ownership)));
        var path = Path.Combine(ProfileDirectory(candidateId), "capture", "owned-campaign.json");
        RejectLinks(path);
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        output.Write(ownership);
        output.Flush(true);
    }
}
