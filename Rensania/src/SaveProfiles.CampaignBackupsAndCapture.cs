/*
 * Keeps two kinds of campaign state on disk: per-publication backups of an owned campaign, and the
 * staged inputs and receipts of a capture launch. A backup is built in a temporary ".copy-" folder
 * from the host checkpoint's save set and the previous character save, recorded with per-file
 * hashes in backup.json, and then moved under the publication id. Listing, trimming and restoring
 * all re-read that record, and a restore also re-hashes the files. Capture runs in order:
 * PrepareCampaignCapture stages four save files and plan.json, PrepareCampaignCaptureLaunch writes
 * the launch.json receipt and the session request, and CreateCampaignCapturePermitWriter and
 * GetCapturedCampaignSources both start from that receipt. Every reader rebuilds the plan from the
 * prepared sources and rejects any mismatch rather than trusting stored JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rensania;

/// <summary>Owns Rensania profile files without exposing their storage layout to callers.</summary>
public sealed partial class SaveProfiles
{
    /// <summary>Lists the verified backups of one campaign, newest first.</summary>
    public IReadOnlyList<CampaignBackup> GetCampaignBackups(string campaignId)
    {
        // A null backup id gives the campaign's backup parent folder, which holds one folder per
        // backup id and also the temporary copy folders.
        string directory = CampaignBackupDirectory(campaignId, null);
        if (!Directory.Exists(directory))
        {
            // A missing parent folder means no backup was ever moved into place, so the list is
            // empty rather than an error.
            return Array.Empty<CampaignBackup>();
        }
        // ReadCatalog hands each entry id to this callback. CreatedUtc is written in round-trip
        // "O" form, which is fixed-width UTC, so a descending ordinal sort puts the newest backup
        // first.
        return ReadCatalog(directory, (id) =>
        {
            string path = Path.Combine(directory, id);
            JsonElement document = ReadManagedArtifact(Path.Combine(path, "backup.json")).Value;
            CaptureJson.Text(document, "CampaignId", campaignId);
            // The record's Id is held against the folder's own name, so a backup folder that was
            // renamed or copied under another id is not accepted as that id.
            CaptureJson.Text(document, "Id", Path.GetFileName(path));
            // The result of Timestamp is discarded; it is called only on the CreatedUtc text
            // before that text becomes the sort key.
            CampaignCheckpointBundle.Timestamp(CaptureJson.String(document, "CreatedUtc"));
            return new CampaignBackup(id, CaptureJson.String(document, "CreatedUtc"), path);
        }).OrderByDescending(b => b.CreatedUtc, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Records the campaign and character state before a publication, keyed by the publication id,
    /// so running it again for the same publication reuses the first backup instead of taking a new
    /// one.
    /// </summary>
    internal void BackupOwnedCampaignBeforePublication(string publicationId, JsonElement plan)
    {
        string campaignId = CaptureJson.String(plan, "CampaignId");
        string characterId = CaptureJson.String(plan, "CharacterId");
        string directory = CampaignBackupDirectory(campaignId, publicationId);
        // A folder for this publication already exists from an earlier run, so its record and file
        // hashes are rechecked and kept. Nothing is overwritten, which keeps the backup taken
        // before the first publication attempt.
        if (Directory.Exists(directory))
        {
            JsonElement existing = ReadManagedArtifact(Path.Combine(directory, "backup.json")).Value;
            CaptureJson.Text(existing, "Id", publicationId);
            CaptureJson.Text(existing, "CampaignId", campaignId);
            CaptureJson.Text(existing, "CharacterId", characterId);
            ValidateCampaignBackupFiles(directory, existing);
            return;
        }
        // The previous world's Revision selects the host checkpoint. Its SnapshotSha256 must equal
        // the checkpoint manifest hash, so the copied save set is the one the publication plan
        // described.
        JsonElement previousWorld = JsonSerializer.Deserialize<JsonElement>(DecodePublicationBytes(plan, "PreviousWorld"));
        CampaignCheckpointBundle checkpoint = GetHostCampaignCheckpoint(campaignId, CaptureJson.Integer(previousWorld, "Revision"));
        RequireHash(CaptureJson.String(previousWorld, "SnapshotSha256"), checkpoint.ManifestSha256);
        // The trailing true lets PreviousCharacter be absent, in which case character is null and
        // the character save comes from the coop source below.
        byte[] character = DecodePublicationBytes(plan, "PreviousCharacter", true);
        // Slot 4 is the default character checkpoint, used both when there is no previous
        // character and when its session has no saved-files.json.
        int characterCheckpoint = 4;
        string characterSave = null;
        if (character != null)
        {
            string previousCharacter = CaptureJson.String(JsonSerializer.Deserialize<JsonElement>(character), "Id");
            JsonElement sourceDocument = ReadManagedArtifact(CharacterCheckpointPath(characterId, previousCharacter)).Value;
            characterSave = CharacterSaveDirectory(sourceDocument);
            // Owned and managed character checkpoints keep their sessions in different roots, so
            // the checkpoint document decides where saved-files.json is looked up.
            string savedFiles = Path.Combine(IsOwnedCharacterCheckpoint(sourceDocument) ? OwnedCampaignSessionDirectory(previousCharacter) : ManagedSessionDirectory(previousCharacter), "saved-files.json");
            if (File.Exists(savedFiles))
            {
                (byte[] _, JsonElement state) = ReadManagedArtifact(savedFiles);
                characterCheckpoint = state.GetProperty("Checkpoint").GetInt32();
            }
        }
        else
        {
            characterSave = CoopSourceDirectory(characterId, CaptureJson.String(plan, "OwnerSteamId"));
        }

        // The copy is assembled under a fresh ".copy-" folder beside the final backups and moved
        // only once it is complete, so the publication-id folder never holds a half-written set.
        string temporary = Path.Combine(CampaignBackupDirectory(campaignId, null), ".copy-" + Guid.NewGuid().ToString("N"));
        RejectLinks(temporary);
        _requireClosed();
        // The file-to-hash maps returned here are stored as WorldFiles and CharacterFiles, and
        // ValidateCampaignBackupFiles later compares them with a fresh hash of the same
        // subfolders.
        Dictionary<string, string> copiedWorld = CopyVerifiedSet(Path.Combine(checkpoint.DirectoryPath, "save"), Path.Combine(temporary, "campaign-save"));
        Dictionary<string, string> copiedCharacter = CopyVerifiedSet(characterSave, Path.Combine(temporary, "character-save"));
        // backup.json is written after both copies, so the record only exists next to complete
        // copies. CampaignCheckpoint and CharacterCheckpoint tell a restore which slot file to
        // remap.
        WriteAtomic(Path.Combine(temporary, "backup.json"), new
        {
            Schema = 1,
            Id = publicationId,
            CampaignId = campaignId,
            CharacterId = characterId,
            OwnerSteamId = CaptureJson.String(plan, "OwnerSteamId"),
            CreatedUtc = DateTime.UtcNow.ToString("O"),
            World = previousWorld,
            CharacterBytes = character,
            CampaignCheckpoint = checkpoint.Manifest.GetProperty("Checkpoint").GetInt32(),
            CharacterCheckpoint = characterCheckpoint,
            WorldFiles = copiedWorld,
            CharacterFiles = copiedCharacter
        });
        _requireClosed();
        // This move is the final step. Once it has happened, a repeat call takes the early-return
        // path above.
        MovePreparedDirectory(temporary, directory);
    }

    /// <summary>
    /// Re-hashes both copied subfolders and compares each with the map stored in the record. Any
    /// added, missing or changed file throws, so neither restore nor reuse proceeds on altered
    /// copies.
    /// </summary>
    private static void ValidateCampaignBackupFiles(string directory, JsonElement record)
    {
        foreach ((string key, string property) in new[] { ("campaign-save", "WorldFiles"), ("character-save", "CharacterFiles") })
        {
            Dictionary<string, string> expected = JsonSerializer.Deserialize<Dictionary<string, string>>(record.GetProperty(property));
            if (!SameHashes(ReadVerifiedHashes(Path.Combine(directory, key)), expected))
            {
                throw new InvalidDataException("Campaign backup files have changed: " + directory);
            }
        }
    }

    /// <summary>Restores a verified backup as a new owned campaign and its character profile.</summary>
    public RestoredCampaignBackup RestoreCampaignBackup(string campaignId, string backupId, string account)
    {
        _requireClosed();
        // A restore is refused while an unfinished campaign session is pending recovery.
        if (HasPendingCampaignSaveRecovery)
        {
            throw new InvalidOperationException("Recover the unfinished session before restoring a backup.");
        }
        string directory = CampaignBackupDirectory(campaignId, backupId);
        JsonElement record = ReadManagedArtifact(Path.Combine(directory, "backup.json")).Value;
        CaptureJson.Text(record, "CampaignId", campaignId);
        CaptureJson.Text(record, "Id", backupId);
        // The backup's OwnerSteamId must be the restoring account, so one account cannot restore
        // another account's backup.
        CaptureJson.Text(record, "OwnerSteamId", account);
        ValidateCampaignBackupFiles(directory, record);
        string campaignName = CaptureJson.String(record.GetProperty("World"), "Name");
        // The campaign name is cut to its first 40 characters before the suffixes are added. For
        // example, a 55-character name keeps 40 characters and then gains " restored world".
        if (campaignName.Length > 40)
        {
            campaignName = campaignName.Substring(0, 40);
        }
        // Each restore stages under its own GUID folder below Root/backup_restores, so concurrent
        // or repeated restores do not share staging paths.
        string temporaryRoot = Path.Combine(Root, "backup_restores", Guid.NewGuid().ToString("N"));
        // Copies one backed-up folder into staging under the launch lease, moves its checkpoint
        // into slot 4 when needed, checks the account, and turns the staged set into a ready
        // profile.
        SaveProfile RestoreProfile(string folder, int checkpoint, string profileName)
        {
            string staging = Path.Combine(temporaryRoot, folder);
            using (AcquireLaunchLease())
            {
                CopyVerifiedSet(Path.Combine(directory, folder), staging);
                string fileName = CaptureCheckpointFile(checkpoint);
                // Restored profiles always start from slot 4. For example, a checkpoint of 1 reads
                // data001Slot.bin, remaps it for the account's Steam id from slot 1 to 4, and
                // writes it as data004Slot.bin, replacing any file of that name. A checkpoint of 4
                // needs no remap.
                if (checkpoint != 4)
                {
                    File.WriteAllBytes(Path.Combine(staging, "data004Slot.bin"), SaveAccountCodec.RemapGameplaySlot(File.ReadAllBytes(Path.Combine(staging, fileName)), ReadCampaignSteamId(account), checkpoint, 4));
                }
                // Hashes are taken again after the remap, so the account check sees the rewritten
                // slot file.
                ValidateOwnedCampaignAccount(staging, ReadVerifiedHashes(staging), account);
                return CopyProfile(staging, profileName, "ready");
            }
        }
        SaveProfile world = RestoreProfile("campaign-save", record.GetProperty("CampaignCheckpoint").GetInt32(), campaignName + " restored world");
        SaveProfile character = RestoreProfile("character-save", record.GetProperty("CharacterCheckpoint").GetInt32(), campaignName + " restored character");
        // The new owned campaign points at the restored world profile with checkpoint 4, the slot
        // that RestoreProfile guarantees.
        JsonElement campaign = CreateOwnedCampaign(world.Id, account, 4, campaignName + " (restored)");
        return new RestoredCampaignBackup(character, campaign);
    }

    internal void TrimCampaignBackups(string campaignId)
    {
        // GetCampaignBackups returns the newest first, so skipping CampaignBackupLimit entries
        // leaves only older ones to delete. For example, a limit of 3 with 5 backups deletes the
        // two oldest.
        foreach (CampaignBackup backup in GetCampaignBackups(campaignId).Skip(CampaignBackupLimit))
        {
            string directory = CampaignBackupDirectory(campaignId, backup.Id);
            _requireClosed();
            Directory.Delete(directory, true);
        }
    }

    /// <summary>Validates immutable captured exports and returns their verified payloads.</summary>
    public CampaignCapturedSources GetCapturedCampaignSources(string candidateId)
    {
        // The launch is read once up front; its serialized form is compared with a fresh read at
        // the end to detect any change made during validation.
        CampaignCaptureLaunch launch = GetCampaignCaptureLaunch(candidateId);
        CampaignCapturePlan plan = launch.Plan;
        // Every artifact opened by Read is added here and stays open with FileShare.Read until the
        // finally block. Other processes can then read these files but not open them for writing
        // while the checks run.
        List<FileStream> handles;
        string capture = Path.Combine(ProfileDirectory(candidateId), "capture");
        string failure = Path.Combine(capture, "failure.json");
        // A failure.json in either form, file or folder, marks the capture as failed or reset. It
        // is checked before any artifact is read and again just before returning.
        void RequireNoFailure()
        {
            RejectLinks(failure);
            if (File.Exists(failure) || Directory.Exists(failure))
            {
                throw new InvalidDataException("Capture failed or was reset. Recover a fresh adoption job.");
            }
        }
        byte[] Read(string name, int maximum)
        {
            string path = Path.Combine(capture, name);
            RejectLinks(path);
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            handles.Add(stream);
            // Artifacts shorter than 2 bytes or longer than the given maximum are rejected before
            // reading. The checked cast throws instead of wrapping if a length ever exceeded int
            // range.
            if (stream.Length < 2 || stream.Length > maximum)
            {
                throw new InvalidDataException("Capture artifact exceeds supported bounds: " + name);
            }
            byte[] bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            return bytes;
        }
        RequireNoFailure();
        handles = new List<FileStream>();
        try
        {
            byte[] claim = Read("claim.json", 65536);
            using (JsonDocument doc = CaptureJson.Parse(claim))
            {
                CheckCaptureIdentity(doc.RootElement, launch);
                // The claim must carry the same identity as the launch and be in state "claimed".
                // It is only checked, never returned, so its document is disposed at once.
                CaptureJson.Text(doc.RootElement, "State", "claimed");
            }
            byte[] completionBytes = Read("completion.json", 65536);
            using JsonDocument completion = CaptureJson.Parse(completionBytes);
            JsonElement root = completion.RootElement;
            CheckCaptureIdentity(root, launch);
            CaptureJson.Text(root, "State", "captured");
            JsonElement records = CaptureJson.Member(root, "Files", JsonValueKind.Array);
            // Exactly four rows are required, one per plan file, and they are matched to
            // plan.Files by position rather than by name.
            if (records.GetArrayLength() != 4)
            {
                throw new InvalidDataException("Capture completion must contain all four source exports.");
            }
            List<CampaignCapturedSource> captured = new List<CampaignCapturedSource>();
            for (int index = 0; index < 4; index++)
            {
                CampaignCaptureFile expected = plan.Files[index];
                // The export name is role and kind, such as "host-game.json" or
                // "guest-system.json", and the row's File must equal it.
                string file = expected.Role + "-" + expected.Kind + ".json";
                // Host rows belong to the host campaign and every other role to the guest profile.
                // Neither source may be the candidate itself.
                string sourceId = expected.Role == "host" ? plan.HostCampaignId : plan.GuestProfileId;
                if (sourceId == candidateId)
                {
                    throw new InvalidDataException("Capture destination is also a logical source.");
                }
                JsonElement row = records[index];
                CaptureJson.Text(row, "File", file);
                CaptureJson.Text(row, "SourceId", sourceId);
                CheckCaptureSource(row, expected);
                long expectedBytes = CaptureJson.Integer(row, "Bytes");
                string expectedHash = CaptureJson.String(row, "Sha256");
                byte[] bytes = Read(file, 64 * 1024 * 1024);
                string actualHash = Convert.ToHexString(SHA256.HashData(bytes));
                // Both the byte count and the SHA-256 from the completion row must match the file
                // actually read. The hex comparison ignores case because Convert.ToHexString
                // produces upper case.
                if (expectedBytes != bytes.Length || !actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Captured source bytes differ from completion: " + file);
                }
                using JsonDocument export = CaptureJson.Parse(bytes);
                JsonElement value = export.RootElement;
                // The export's own identity and source fields are checked too, not just the
                // completion row that lists it.
                CheckCaptureIdentity(value, launch);
                CaptureJson.Text(value, "SourceId", sourceId);
                CheckCaptureSource(value, expected);
                JsonElement payload = CaptureJson.Member(value, "Payload", JsonValueKind.Object);
                CampaignCapturePayload.Validate(payload, expected.Kind, sourceId);
                captured.Add(new CampaignCapturedSource(file, expected, sourceId, actualHash, bytes.Length, payload));
            }
            // The receipt and plan are re-read and compared as serialized JSON, so a launch
            // rewritten during validation fails instead of pairing old payloads with a new plan.
            if (JsonSerializer.Serialize(GetCampaignCaptureLaunch(candidateId)) != JsonSerializer.Serialize(launch))
            {
                throw new InvalidDataException("Capture source plan changed during artifact validation.");
            }
            RequireNoFailure();
            // The returned completion hash is the uppercase SHA-256 of the exact completion bytes
            // that were validated.
            return new CampaignCapturedSources(launch, Convert.ToHexString(SHA256.HashData(completionBytes)), captured);
        }
        finally
        {
            // All opened artifacts are released, whether validation returned or threw.
            foreach (FileStream handle in handles)
            {
                handle.Dispose();
            }
        }
    }

    /// <summary>
    /// Ties a capture document to this launch: schema 1, the launch nonce, and the plan's job,
    /// candidate and capture ids.
    /// </summary>
    private static void CheckCaptureIdentity(JsonElement document, CampaignCaptureLaunch launch)
    {
        CaptureJson.Number(document, "Schema", 1);
        CaptureJson.Text(document, "Nonce", launch.Nonce);
        CaptureJson.Text(document, "JobId", launch.Plan.JobId);
        CaptureJson.Text(document, "CandidateId", launch.Plan.CandidateId);
        CaptureJson.Text(document, "CaptureId", launch.Plan.Id);
    }
    /// <summary>
    /// Requires the document's Source object to repeat every field of the expected plan entry, so
    /// an export cannot describe a different slot, file or hash.
    /// </summary>
    private static void CheckCaptureSource(JsonElement document, CampaignCaptureFile expected)
    {
        JsonElement source = CaptureJson.Member(document, "Source", JsonValueKind.Object);
        CaptureJson.Text(source, "Role", expected.Role);
        CaptureJson.Text(source, "Kind", expected.Kind);
        CaptureJson.Number(source, "SourceSlot", expected.SourceSlot);
        CaptureJson.Text(source, "SourceFile", expected.SourceFile);
        CaptureJson.Text(source, "SourceHash", expected.SourceHash);
        CaptureJson.Text(source, "ReadableHash", expected.ReadableHash);
        CaptureJson.Number(source, "CaptureSlot", expected.CaptureSlot);
        CaptureJson.Text(source, "CaptureFile", expected.CaptureFile);
    }

    /// <summary>Arms the capture launch under the launch lease and returns its receipt.</summary>
    public CampaignCaptureLaunch PrepareCampaignCaptureLaunch(string candidateId, CampaignHostSession hostSession = null)
    {
        // The return routing, BlockLaunch and arming all happen under one lease, so no launch can
        // start in between.
        using (AcquireLaunchLease())
        {
            CampaignWorkflowRouting returnRouting = CaptureCampaignWorkflowRoutingUnderLease(candidateId);
            BlockLaunch();
            return PrepareCampaignCaptureLaunchUnderLease(candidateId, hostSession, null, false, returnRouting);
        }
    }

    /// <summary>Arms the capture launch while the caller already holds the launch lease.</summary>
    internal CampaignCaptureLaunch PrepareCampaignCaptureLaunchUnderLease(
        string candidateId,
        CampaignHostSession hostSession = null,
        OwnedCampaignCaptureBinding localOwner = null,
        bool manualEntry = false,
        CampaignWorkflowRouting returnRouting = null)
    {
        // A capture is bound either to a remote host session or to a local owner, never both.
        if (hostSession != null && localOwner != null)
        {
            throw new InvalidOperationException("Capture cannot combine local ownership and remote guest admission.");
        }
        CampaignCapturePlan plan = GetCampaignCapture(candidateId);
        CheckCaptureHostSession(candidateId, hostSession);
        string capture = Path.Combine(ProfileDirectory(candidateId), "capture");
        // A receipt or claim that already exists means a launch was attempted. Each capture allows
        // only one, so retrying requires a fresh adoption job.
        foreach (string name in new[] { "launch.json", "claim.json" })
        {
            string path = Path.Combine(capture, name);
            RejectLinks(path);
            if (File.Exists(path) || Directory.Exists(path))
            {
                throw new InvalidOperationException("This capture already has a launch attempt. Recover a fresh adoption job before retrying.");
            }
        }
        if (localOwner != null)
        {
            BindOwnedCampaignCapture(candidateId, localOwner);
        }
        CampaignCaptureLaunch receipt = new CampaignCaptureLaunch { Nonce = Guid.NewGuid().ToString("N"), Plan = plan, HostSession = hostSession, LocalOwner = localOwner };
        // The receipt is written and then read back through GetCampaignCaptureLaunch, so the value
        // used below has passed the same checks every later reader applies.
        WriteAtomic(Path.Combine(capture, "launch.json"), receipt);
        CampaignCaptureLaunch armed = GetCampaignCaptureLaunch(candidateId);
        _requireClosed();
        // The session request names where the profile lives: "operations" when an operations
        // folder exists for the candidate, otherwise "profiles".
        var request = new Dictionary<string, object>
        {
            ["schema"] = 1,
            ["mode"] = "capture",
            ["return_session"] = CaptureReturnRouting(returnRouting),
            ["manual_entry"] = manualEntry,
            ["profile_id"] = plan.CandidateId,
            ["storage"] = Directory.Exists(Path.Combine(OperationsDirectory, candidateId)) ? "operations" : "profiles",
            ["job_id"] = plan.JobId,
            ["capture_id"] = plan.Id,
            ["nonce"] = armed.Nonce,
            ["mount"] = GameMount.ForGame(Path.Combine(capture, "save")),
            ["files"] = plan.Files.Select(entry => entry.CaptureFile).ToArray()
        };
        if (armed.HostSession != null)
        {
            request["host_session"] = armed.HostSession;
        }
        if (armed.LocalOwner != null)
        {
            request["local_owner"] = armed.LocalOwner;
        }
        // The session file is written last, after the armed receipt it refers to is already on
        // disk.
        WriteAtomic(SessionFile, request);
        return armed;
    }

    /// <summary>Reads the armed launch receipt and checks it against the verified capture plan.</summary>
    public CampaignCaptureLaunch GetCampaignCaptureLaunch(string candidateId)
    {
        CampaignCapturePlan plan = GetCampaignCapture(candidateId);
        string path = Path.Combine(ProfileDirectory(candidateId), "capture", "launch.json");
        RejectLinks(path);
        using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Receipts over 64 KiB are refused before they are deserialized.
        if (stream.Length > 65536)
        {
            throw new InvalidDataException("Capture launch receipt exceeds supported bounds.");
        }
        CampaignCaptureLaunch launch = JsonSerializer.Deserialize<CampaignCaptureLaunch>(stream);
        // The receipt must be schema 1, in state "armed", with an id-shaped nonce, and its
        // embedded plan must serialize exactly like the plan rebuilt from the current sources.
        if (launch == null || launch.Schema != 1 || launch.State != "armed" || launch.Nonce == null || !IdPattern.IsMatch(launch.Nonce)
            || launch.Plan == null
            || JsonSerializer.Serialize(launch.Plan) != JsonSerializer.Serialize(plan))
        {
            throw new InvalidDataException("Capture launch receipt differs from the verified source plan.");
        }
        CheckCaptureHostSession(candidateId, launch.HostSession);
        if (launch.HostSession != null && launch.LocalOwner != null)
        {
            throw new InvalidDataException("Capture contains conflicting local and remote authority.");
        }
        CheckOwnedCampaignCapture(candidateId, plan, launch.LocalOwner);
        return launch;
    }

    /// <summary>Creates the host-owned writer for this armed capture.</summary>
    public CampaignCapturePermitWriter CreateCampaignCapturePermitWriter(string candidateId)
    {
        CampaignCaptureLaunch launch = GetCampaignCaptureLaunch(candidateId);
        // The host session is preferred as the binding, and the local owner is used otherwise.
        // With neither present, no permit can be issued.
        object binding = launch.HostSession ?? (object)launch.LocalOwner;
        if (binding == null)
        {
            throw new InvalidOperationException("This capture has no campaign authority binding.");
        }
        CampaignAdoptionJob localJob = launch.LocalOwner == null ? null : GetCampaignAdoption(candidateId);
        if (localJob != null)
        {
            RequireOwnedCaptureSelection(launch.LocalOwner, localJob);
        }
        string captureDirectory = Path.Combine(ProfileDirectory(candidateId), "capture");
        string receipt = Path.Combine(captureDirectory, "launch.json");
        // The exact receipt bytes are kept so that each later permit write can confirm that
        // launch.json is unchanged.
        byte[] original = File.ReadAllBytes(receipt);
        string permit = Path.Combine(captureDirectory, "session-permit.json");
        string backup = Path.Combine(captureDirectory, "session-permit-backup.json");
        RejectLinks(permit);
        RejectLinks(backup);
        // An existing permit or backup permit means a writer was already created for this capture.
        if (File.Exists(permit) || File.Exists(backup))
        {
            throw new InvalidOperationException("This capture already has a permit publisher.");
        }
        string publisherLease = Path.Combine(captureDirectory, "session-publisher.json");
        RejectLinks(publisherLease);
        // CreateNew throws if session-publisher.json already exists, so only one writer can be
        // created per capture. The file holds the launch nonce and is flushed to disk.
        using (FileStream stream = new FileStream(publisherLease, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(Encoding.UTF8.GetBytes(launch.Nonce));
            stream.Flush(true);
        }
        return new CampaignCapturePermitWriter((sequence, active, issued, expires) =>
        {
            RejectLinks(receipt);
            // Each write first compares the current receipt with the saved bytes, checking the
            // length first and then the full content.
            if (new FileInfo(receipt).Length != original.Length || !File.ReadAllBytes(receipt).SequenceEqual(original))
            {
                throw new InvalidDataException("Capture launch changed during campaign authorization.");
            }
            // The local owner's selection is rechecked only when a permit is issued as active;
            // revocations are written without that check.
            if (active && localJob != null)
            {
                RequireOwnedCaptureSelection(launch.LocalOwner, localJob);
            }
            var document = new { Schema = 1, LaunchNonce = launch.Nonce, Binding = binding, Sequence = sequence, State = active ? "active" : "revoked", IssuedUtcMs = issued, ExpiresUtcMs = expires };
            // The same document goes to both the permit and its backup, with the permit written
            // first.
            WriteCampaignPermit(permit, document, active, expires);
            WriteCampaignPermit(backup, document, active, expires);
        });
    }

    /// <summary>Returns the checkpoint of the guest's retained personal progression, or the fallback when none is retained.</summary>
    public int CharacterSourceCheckpoint(string candidateId, int fallback)
    {
        CampaignAdoptionJob job = GetCampaignAdoption(candidateId);
        // Without a retained personal checkpoint, the caller's fallback is returned unchanged.
        if (job.GuestPersonalCheckpointId == null)
        {
            return fallback;
        }
        JsonElement characterCheckpoint = ReadManagedArtifact(CharacterCheckpointPath(job.GuestProfileId, job.GuestPersonalCheckpointId)).Value;
        string savedFiles = Path.Combine(IsOwnedCharacterCheckpoint(characterCheckpoint) ? OwnedCampaignSessionDirectory(job.GuestPersonalCheckpointId) : ManagedSessionDirectory(job.GuestPersonalCheckpointId), "saved-files.json");
        if (!File.Exists(savedFiles))
        {
            // A retained checkpoint whose session has no saved-files.json counts as slot 4.
            return 4;
        }
        (byte[] _, JsonElement state) = ReadManagedArtifact(savedFiles);
        int checkpoint = state.GetProperty("Checkpoint").GetInt32();
        // Only slots 0, 1 and 4 are accepted here; any other saved value throws.
        CaptureCheckpointFile(checkpoint);
        return checkpoint;
    }

    /// <summary>Stages the host and guest checkpoint and system files for capture.</summary>
    public CampaignCapturePlan PrepareCampaignCapture(string candidateId, int guestCheckpoint)
    {
        // The whole preparation runs under the launch lease, so no launch can observe a half-built
        // capture.
        using (AcquireLaunchLease())
        {
        CampaignSourcePreparation source = GetPreparedCampaignSources(candidateId);
        CaptureCheckpointFile(guestCheckpoint);
        string directory = ProfileDirectory(candidateId);
        string capture = Path.Combine(directory, "capture");
        RejectLinks(capture);
        // A "capture" entry that is a file, or any leftover ".capture-*" folder, means an earlier
        // preparation stopped partway, and it is refused rather than cleaned up.
        if (File.Exists(capture) || Directory.GetDirectories(directory, ".capture-*").Length != 0)
        {
            throw new InvalidOperationException("An interrupted capture preparation exists. Restart adoption from its retained sources.");
        }
        // An existing capture is reused only after it passes full plan validation and was prepared
        // for the same guest checkpoint.
        if (Directory.Exists(capture))
        {
            CampaignCapturePlan existingPlan = ReadCampaignCapture(capture, source);
            if (existingPlan.GuestCheckpoint != guestCheckpoint)
            {
                throw new InvalidOperationException("Capture was prepared from another guest checkpoint. Restart this adoption.");
            }
            return existingPlan;
        }

        // A fresh id names both the plan and its temporary ".capture-<id>" folder.
        CampaignCapturePlan plan = MakeCapturePlan(source, guestCheckpoint, Guid.NewGuid().ToString("N"));
        string temporary = Path.Combine(directory, ".capture-" + plan.Id);
        string save = Path.Combine(temporary, "save");
        Directory.CreateDirectory(save);
        foreach (CampaignCaptureFile entry in plan.Files)
        {
            // Host files are read from prepared/host and guest files from template.
            // ReadCampaignFile is given the hash the readable bytes must have.
            string sourcePath = Path.Combine(entry.Role == "host" ? Path.Combine(directory, "prepared", "host") : Path.Combine(directory, "template"), entry.SourceFile);
            byte[] readable = ReadCampaignFile(sourcePath, entry.ReadableHash);
            string destination = Path.Combine(save, entry.CaptureFile);
            // CreateNew refuses to overwrite, and Flush(true) forces each staged file to disk
            // before the plan is written.
            using (FileStream stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(readable);
                stream.Flush(true);
            }
            // Each staged file keeps the last-write time of its source.
            File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(sourcePath));
        }
        WriteAtomic(Path.Combine(temporary, "plan.json"), plan);
        // The finished temporary folder goes through the same validation as a resumed capture,
        // against freshly read sources, before it is moved into place.
        ReadCampaignCapture(temporary, GetPreparedCampaignSources(candidateId));
        _requireClosed();
        MovePreparedDirectory(temporary, capture);
        return plan;
        }
    }

    /// <summary>Returns the immutable capture plan after rebinding it to the same prepared source pair.</summary>
    public CampaignCapturePlan GetCampaignCapture(string candidateId)
    {
        CampaignSourcePreparation source = GetPreparedCampaignSources(candidateId);
        return ReadCampaignCapture(Path.Combine(ProfileDirectory(candidateId), "capture"), source);
    }

    /// <summary>
    /// Maps checkpoint slots 0, 1 and 4 to their file names; any other slot throws.
    /// </summary>
    private static string CaptureCheckpointFile(int slot)
    {
        return slot switch
        {
            0 => "data000.bin",
            1 => "data001Slot.bin",
            4 => "data004Slot.bin",
            _ => throw new InvalidDataException("Choose an explicit unit-zero autosave, inn or Continue checkpoint.")
        };
    }

    private CampaignCapturePlan MakeCapturePlan(CampaignSourcePreparation source, int guestCheckpoint, string id)
    {
        // Slot -1 selects data00-1.bin and otherwise the checkpoint file for the slot. The source
        // slot picks the hashes and the capture slot picks the staged name.
        CampaignCaptureFile FileEntry(string role, string kind, int sourceSlot, int captureSlot)
        {
            string sourceFile = sourceSlot == -1 ? "data00-1.bin" : CaptureCheckpointFile(sourceSlot);
            bool host = role == "host";
            return new CampaignCaptureFile
            {
                Role = role,
                Kind = kind,
                SourceSlot = sourceSlot,
                SourceFile = sourceFile,
                SourceHash = (host ? source.HostHashes : source.GuestHashes)[sourceFile],
                ReadableHash = (host ? source.PreparedHostHashes : source.GuestHashes)[sourceFile],
                CaptureSlot = captureSlot,
                CaptureFile = captureSlot == -1 ? "data00-1.bin" : CaptureCheckpointFile(captureSlot)
            };
        }
        // When personal progression is retained, the guest checkpoint must equal the one its
        // saved-files.json records, with 4 used when that file is absent.
        if (GetCampaignAdoption(source.CandidateId).GuestPersonalCheckpointId != null
            && guestCheckpoint != CharacterSourceCheckpoint(source.CandidateId, 4))
        {
            throw new InvalidOperationException("Retained personal progression must use its latest saved checkpoint.");
        }
        return new CampaignCapturePlan
        {
            Id = id,
            JobId = source.JobId,
            CandidateId = source.CandidateId,
            GuestProfileId = source.GuestProfileId,
            HostCampaignId = source.HostCampaignId,
            GuestSteamId = source.GuestSteamId,
            HostSteamId = source.HostSteamId,
            HostCheckpoint = source.Checkpoint,
            GuestCheckpoint = guestCheckpoint,
            Files = new[]
            {
                FileEntry("host", "game", source.Checkpoint, 4),
                FileEntry("guest", "game", guestCheckpoint, 0),
                FileEntry("guest", "system", -1, -1),
                FileEntry("host", "system", -1, 1)
            }
        };
    }

    private CampaignCapturePlan ReadCampaignCapture(string directory, CampaignSourcePreparation source)
    {
        string path = Path.Combine(directory, "plan.json");
        RejectLinks(path);
        using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 65536)
        {
            throw new InvalidDataException("Capture plan exceeds supported bounds.");
        }
        CampaignCapturePlan restored = JsonSerializer.Deserialize<CampaignCapturePlan>(stream);
        // The stored plan must be schema 1, in state "prepared", with an id-shaped id distinct
        // from the job and candidate ids, and it must name exactly the prepared source pair, the
        // host checkpoint and four files.
        if (restored == null || restored.Schema != 1 || restored.State != "prepared" || restored.Id == null || !IdPattern.IsMatch(restored.Id)
            || restored.Id == source.JobId || restored.Id == source.CandidateId
            || restored.JobId != source.JobId || restored.CandidateId != source.CandidateId
            || restored.GuestProfileId != source.GuestProfileId || restored.HostCampaignId != source.HostCampaignId
            || restored.GuestSteamId != source.GuestSteamId || restored.HostSteamId != source.HostSteamId || restored.HostCheckpoint != source.Checkpoint
            || restored.Files == null || restored.Files.Length != 4)
        {
            throw new InvalidDataException("Capture plan does not belong to the prepared campaign source pair.");
        }
        CampaignCapturePlan expected = MakeCapturePlan(source, restored.GuestCheckpoint, restored.Id);
        // Identity decides whether one immutable staging plan may be resumed, so every derived mapping
        // field must still agree instead of treating a same-id JSON edit as crash recovery.
        for (int index = 0; index < expected.Files.Length; index++)
        {
            CampaignCaptureFile actualEntry = restored.Files[index];
            CampaignCaptureFile expectedEntry = expected.Files[index];
            if (actualEntry == null || actualEntry.Role != expectedEntry.Role || actualEntry.Kind != expectedEntry.Kind
                || actualEntry.SourceSlot != expectedEntry.SourceSlot || actualEntry.SourceFile != expectedEntry.SourceFile
                || !string.Equals(actualEntry.SourceHash, expectedEntry.SourceHash, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(actualEntry.ReadableHash, expectedEntry.ReadableHash, StringComparison.OrdinalIgnoreCase)
                || actualEntry.CaptureSlot != expectedEntry.CaptureSlot || actualEntry.CaptureFile != expectedEntry.CaptureFile)
            {
                throw new InvalidDataException("Capture file mapping differs from the verified campaign sources.");
            }
        }
        // The staged save folder must contain exactly the four capture files with their readable
        // hashes, keyed by capture file name.
        Dictionary<string, string> captureHashes = expected.Files.ToDictionary(entry => entry.CaptureFile, entry => entry.ReadableHash);
        if (!SameHashes(ReadVerifiedHashes(Path.Combine(directory, "save")), captureHashes))
        {
            throw new InvalidDataException("Capture inputs changed or contain a different checkpoint. Restart adoption.");
        }
        return restored;
    }

    /// <summary>Stages the guest profile and campaign checkpoint as one set under the launch lease.</summary>
    public SaveProfile StageCampaignCheckpoint(string guestProfileId, CampaignCheckpointBundle bundle, string name, string guestSteamId = null)
    {
        // Holds the launch lease around the lease-bound staging call.
        using (AcquireLaunchLease())
        {
        return StageCampaignCheckpointUnderLease(guestProfileId, bundle, name, guestSteamId);
        }
    }

}
