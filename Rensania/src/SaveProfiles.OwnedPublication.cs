/*
 * Publishes a closed owned-campaign checkpoint by moving two pointer files: the campaign's
 * campaign.json and the character's latest.json. PublishOwnedCampaignCheckpoint first stages a
 * world checkpoint and a character checkpoint. It then writes publication.json, a plan that holds
 * the previous and next bytes of both pointers. FinishOwnedPublication, which
 * RecoverOwnedCampaignPublication also reaches, re-validates that plan through
 * ReadOwnedPublicationPlan and writes the OwnedPublicationPending fence. It then promotes the
 * world pointer and the character pointer, in that order, records publication-complete.json and
 * deletes the fence last. Between writes it calls _requireClosed and checks that every pointer
 * still holds either its old or its new bytes; the live-host checks at the end also refuse owned
 * sessions while a publication is pending.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rensania;

public sealed partial class SaveProfiles
{
    /// <summary>
    /// Returns the uppercase hex SHA-256 of the raw bytes. RequireHash compares these strings for
    /// the plan, the pointers and the character manifests.
    /// </summary>
    private static string PublicationHash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Returns null when nothing is at the path and the managed artifact's bytes otherwise. A
    /// directory at the path throws instead of reading as absent, so the pointer comparisons below
    /// never treat an occupied path as an unwritten pointer.
    /// </summary>
    private static byte[]? OptionalPublicationBytes(string path)
    {
        RejectLinks(path);
        if (Directory.Exists(path))
            throw new InvalidDataException("Progress record is occupied by a directory.");
        return File.Exists(path) ? ReadManagedArtifact(path).Bytes : null;
    }

    /// <summary>
    /// Compares two optional byte arrays. Two nulls are equal, meaning both pointers are absent;
    /// exactly one null is unequal; otherwise the bytes are compared in order. This is how a
    /// missing previous character pointer can match the "old" state.
    /// </summary>
    private static bool SamePublicationBytes(byte[]? first, byte[]? second) =>
        first is null ? second is null : second is not null && first.SequenceEqual(second);

    /// <summary>
    /// Turns a base64 plan field back into JSON bytes. Only an optional field may be JSON null,
    /// which yields null. A non-null result must be 2 to 32768 bytes long and must parse as JSON;
    /// "{}" at 2 bytes is the smallest value accepted.
    /// </summary>
    private static byte[]? DecodePublicationBytes(JsonElement plan, string field, bool optional = false)
    {
        // GetProperty throws when the field is missing, so even an optional field must be present
        // with a null value.
        if (optional && plan.GetProperty(field).ValueKind == JsonValueKind.Null)
            return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(CaptureJson.String(plan, field)); }
        catch (FormatException exception)
        { throw new InvalidDataException("Invalid publication record encoding.", exception); }
        // Undecodable base64 and out-of-range lengths both surface as InvalidDataException, like
        // every other plan defect.
        if (bytes.Length < 2 || bytes.Length > 32768)
            throw new InvalidDataException("Publication record exceeds bounds.");
        // The bytes are parsed only to prove they are well-formed JSON; the parsed document is
        // disposed at once and the raw bytes are returned.
        using var ignored = CaptureJson.Parse(bytes);
        return bytes;
    }

    /// <summary>
    /// Writes the bytes to a unique sibling temp file, which CreateNew never lets collide with an
    /// existing file, and flushes it to disk. File.Move with overwrite then replaces the target, so
    /// readers see either the old pointer or the complete new one.
    /// </summary>
    private static void WritePublicationBytes(string path, byte[] bytes)
    {
        RejectLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(
            temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        // The link check is repeated because the temp write may take time after the first check.
        RejectLinks(path);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Returns the host world checkpoint bundle for the next revision, under the live-host export
    /// lease. If that revision's directory is absent, it builds it in a ".owned-" stage beside the
    /// target and moves it into place. In every case the bundle is then re-read and its host,
    /// source profile, checkpoint number and file hashes must match this checkpoint. An existing
    /// revision made from different data is therefore rejected rather than reused.
    /// </summary>
    private CampaignCheckpointBundle PrepareOwnedWorldCheckpoint(
        ClosedCampaignCheckpoint checkpoint, JsonElement previous)
    {
        using var ignored = AcquireLiveHostExportLease();
        var id = CaptureJson.String(previous, "Id");
        var revision = NextLiveHostCheckpointRevision(
            id, CaptureJson.Integer(previous, "Revision"));
        var directory = HostCheckpointDirectory(id, revision);
        if (!Directory.Exists(directory))
        {
            if (File.Exists(directory))
                throw new InvalidDataException("Owned world checkpoint is occupied.");
            var stage = Path.Combine(Path.GetDirectoryName(directory)!, ".owned-" + Guid.NewGuid().ToString("N"));
            RejectLinks(stage);
            Directory.CreateDirectory(stage);
            // The save set is copied into the stage and the copy is hashed. If the save changed
            // after the checkpoint was closed, the copied hashes differ from the recorded ones and
            // the next check throws.
            var copied = CopyVerifiedSet(checkpoint.SaveDirectory, Path.Combine(stage, "save"));
            if (!SameHashes(copied, CheckpointHashes(checkpoint.Files)))
                throw new InvalidDataException("Owned checkpoint changed during world preparation.");
            // Each manifest file entry takes its hash from the copy, and its size and write time
            // from the staged file rather than the source.
            var files = UnitZeroFiles.ToDictionary(name => name, name => (object)new
            {
                Sha256 = copied[name],
                Bytes = new FileInfo(Path.Combine(stage, "save", name)).Length,
                LastWriteUtc = File.GetLastWriteTimeUtc(Path.Combine(stage, "save", name)).ToString("O")
            });
            WriteAtomic(Path.Combine(stage, "manifest.json"), new
            {
                Schema = 1, Kind = "dd2gether.campaign-checkpoint", Id = Guid.NewGuid().ToString("N"),
                CampaignId = id, SourceProfileId = CaptureJson.String(previous, "SourceProfileId"),
                HostSteamId = CaptureJson.String(previous, "OwnerSteamId"), Revision = revision,
                Checkpoint = checkpoint.Checkpoint, CreatedUtc = DateTime.UtcNow.ToString("O"), Files = files
            });
            // The staged directory is read back through CampaignCheckpointBundle.Read before the
            // move, so a bad manifest fails in the stage instead of at the published revision
            // path.
            CampaignCheckpointBundle.Read(stage, null);
            _requireClosed();
            MovePreparedDirectory(stage, directory);
        }
        // This path runs for both a fresh and a pre-existing directory. The three field checks and
        // the hash comparison are what bind an already-present revision to this checkpoint.
        var result = GetHostCampaignCheckpoint(id, revision);
        CaptureJson.Text(result.Manifest, "HostSteamId", CaptureJson.String(previous, "OwnerSteamId"));
        CaptureJson.Text(result.Manifest, "SourceProfileId", CaptureJson.String(previous, "SourceProfileId"));
        CaptureJson.Number(result.Manifest, "Checkpoint", checkpoint.Checkpoint);
        if (!SameHashes(CheckpointHashes(result.Manifest.GetProperty("Files")),
            CheckpointHashes(checkpoint.Files)))
            throw new InvalidDataException("Existing world revision belongs to another checkpoint.");
        return result;
    }

    /// <summary>
    /// Writes the owned character checkpoint manifest only when no file exists at its path. It then
    /// validates whatever file is there, so a repeated call reuses an earlier write. The Previous*
    /// fields and SourceHashes come from the adoption record, which chains the new checkpoint to
    /// the guest's last personal checkpoint, if there is one.
    /// </summary>
    private JsonElement PrepareOwnedCharacterCheckpoint(
        string id, ClosedCampaignCheckpoint checkpoint)
    {
        var request = checkpoint.Request;
        var character = CaptureJson.String(request, "CharacterId");
        var adoption = GetCampaignAdoption(CaptureJson.String(request, "CandidateId"));
        var path = CharacterCheckpointPath(character, id);
        if (!File.Exists(path))
            WriteAtomic(path, new
            {
                Schema = 2, Kind = "dd2gether.owned-character-checkpoint", State = "personal_checkpoint",
                Id = id, GuestProfileId = character, Nonce = CaptureJson.String(request, "Nonce"),
                CampaignId = CaptureJson.String(request.GetProperty("Binding"), "CampaignId"),
                GuestSteamId = CaptureJson.String(request.GetProperty("Binding"), "OwnerSteamId"),
                CreatedUtc = DateTime.UtcNow.ToString("O"),
                PreviousId = adoption.GuestPersonalCheckpointId,
                PreviousSha256 = adoption.GuestPersonalCheckpointSha256,
                SourceHashes = adoption.GuestHashes,
                Files = checkpoint.Files, Artifacts = checkpoint.Artifacts
            });
        var manifest = ReadManagedArtifact(path).Value;
        // A file already at this path that is not an owned character checkpoint is rejected
        // instead of being overwritten.
        if (!IsOwnedCharacterCheckpoint(manifest))
            throw new InvalidDataException("Owned publication collides with a guest checkpoint.");
        CheckCharacterCheckpoint(manifest, character, id, false, checkpoint);
        return manifest;
    }

    /// <summary>
    /// Re-derives every field of the stored plan from independent sources and throws on any
    /// mismatch. It returns the parsed plan together with its exact bytes so that callers can later
    /// detect a rewrite by comparing bytes. The plan written by PublishOwnedCampaignCheckpoint has
    /// exactly 11 properties, so any extra or missing field fails here.
    /// </summary>
    private (JsonElement Plan, byte[] Bytes) ReadOwnedPublicationPlan(
        string id, ClosedCampaignCheckpoint checkpoint)
    {
        var artifact = ReadManagedArtifact(Path.Combine(OwnedCampaignSessionDirectory(id), "publication.json"));
        var plan = artifact.Value;
        if (plan.EnumerateObject().Count() != 11)
            throw new InvalidDataException("Unsupported owned publication plan.");
        CaptureJson.Number(plan, "Schema", 1);
        CaptureJson.Text(plan, "Kind", "dd2gether.owned-publication");
        CaptureJson.Text(plan, "Id", id);
        // The timestamp is parsed only for validation; an unparsable CreatedUtc throws.
        CampaignCheckpointBundle.Timestamp(CaptureJson.String(plan, "CreatedUtc"));
        var request = checkpoint.Request; var binding = request.GetProperty("Binding");
        var owner = CaptureJson.String(binding, "OwnerSteamId");
        var character = CaptureJson.String(request, "CharacterId");
        var campaign = CaptureJson.String(binding, "CampaignId");
        CaptureJson.Text(plan, "OwnerSteamId", owner); CaptureJson.Text(plan, "CharacterId", character);
        CaptureJson.Text(plan, "CampaignId", campaign);
        var previousWorld = DecodePublicationBytes(plan, "PreviousWorld")!;
        // PreviousWorld must hash to the binding's OwnershipSha256. It must also equal, byte for
        // byte, the owned-campaign.json captured in the candidate profile.
        RequireHash(CaptureJson.String(binding, "OwnershipSha256"), PublicationHash(previousWorld));
        var observed = ReadManagedArtifact(Path.Combine(ProfileDirectory(CaptureJson.String(request, "CandidateId")), "capture", "owned-campaign.json"));
        if (!observed.Bytes.SequenceEqual(previousWorld))
            throw new InvalidDataException("Publication changed its original owned world.");
        var previousManifest = observed.Value;
        var nextWorld = JsonSerializer.Deserialize<JsonElement>(DecodePublicationBytes(plan, "NextWorld")!);
        var nextRevision = CaptureJson.Integer(nextWorld, "Revision");
        // The revision must advance past the previous manifest and must stay at or below 2^53−1,
        // the largest integer a JSON double holds exactly.
        if (nextRevision <= CaptureJson.Integer(previousManifest, "Revision") ||
            nextRevision > 9007199254740991L)
            throw new InvalidDataException("Owned publication did not advance its world revision.");
        // The next-revision host bundle must already exist and must describe this closed
        // checkpoint's files.
        var bundle = GetHostCampaignCheckpoint(campaign, nextRevision);
        CaptureJson.Number(bundle.Manifest, "Checkpoint", checkpoint.Checkpoint);
        CaptureJson.Text(bundle.Manifest, "HostSteamId", owner);
        CaptureJson.Text(bundle.Manifest, "SourceProfileId", CaptureJson.String(previousManifest, "SourceProfileId"));
        if (!SameHashes(CheckpointHashes(bundle.Manifest.GetProperty("Files")),
            CheckpointHashes(checkpoint.Files)))
            throw new InvalidDataException("Publication world differs from the closed native checkpoint.");
        // The expected world is the previous manifest with only Revision and SnapshotSha256
        // replaced, built the same way as in PublishOwnedCampaignCheckpoint. For example, previous
        // Revision 7 and bundle Revision 8 give an expected manifest that is identical apart from
        // Revision 8 and the bundle's hash.
        var expectedWorld = JsonSerializer.SerializeToNode(previousManifest)!.AsObject();
        expectedWorld["Revision"] = CaptureJson.Integer(bundle.Manifest, "Revision");
        expectedWorld["SnapshotSha256"] = bundle.ManifestSha256;
        CampaignColdComparison.Same(nextWorld, JsonSerializer.SerializeToElement(expectedWorld), "owned publication world");
        // The NextCharacter pointer is checked against the hash of the owned character checkpoint
        // as it is on disk now.
        var nextCharacter = ReadManagedArtifact(CharacterCheckpointPath(character, id));
        if (!IsOwnedCharacterCheckpoint(nextCharacter.Value))
            throw new InvalidDataException("Publication requires an owned character checkpoint.");
        CheckCharacterCheckpoint(nextCharacter.Value, character, id, false, checkpoint);
        CampaignColdComparison.Same(
            JsonSerializer.Deserialize<JsonElement>(DecodePublicationBytes(plan, "NextCharacter")!),
            JsonSerializer.SerializeToElement(new { Schema = 1, GuestProfileId = character, Id = id, ManifestSha256 = PublicationHash(nextCharacter.Bytes) }),
            "owned publication character pointer");
        // Predecessor rule: with no personal checkpoint in the adoption, PreviousCharacter must be
        // null. Otherwise it must be a pointer carrying exactly that checkpoint id and SHA-256.
        var adoption = GetCampaignAdoption(CaptureJson.String(request, "CandidateId"));
        var previousCharacter = DecodePublicationBytes(plan, "PreviousCharacter", true);
        if (adoption.GuestPersonalCheckpointId is null)
        {
            if (previousCharacter is not null) throw new InvalidDataException("Publication invented a previous character pointer.");
        }
        else
        {
            if (previousCharacter is null) throw new InvalidDataException("Publication omitted its previous character pointer.");
            CampaignColdComparison.Same(JsonSerializer.Deserialize<JsonElement>(previousCharacter),
                JsonSerializer.SerializeToElement(new { Schema = 1, GuestProfileId = character,
                    Id = adoption.GuestPersonalCheckpointId, ManifestSha256 = adoption.GuestPersonalCheckpointSha256 }),
                "owned publication predecessor pointer");
        }
        return (plan, artifact.Bytes);
    }

    /// <summary>
    /// Confirms that a publication was committed. The plan must still validate and the completion
    /// record must match the plan bytes. The NextCharacter pointer must name this id and the
    /// manifest's guest profile, and its hash must equal that of the character checkpoint file now
    /// on disk.
    /// </summary>
    private void RequireOwnedPublicationCompleted(
        string id, JsonElement manifest, ClosedCampaignCheckpoint checkpoint)
    {
        var directory = OwnedCampaignSessionDirectory(id);
        var plan = ReadOwnedPublicationPlan(id, checkpoint);
        CheckOwnedPublicationCompletion(directory, id, plan.Bytes);
        var nextCharacter = JsonSerializer.Deserialize<JsonElement>(
            DecodePublicationBytes(plan.Plan, "NextCharacter")!);
        CaptureJson.Text(nextCharacter, "Id", id);
        CaptureJson.Text(nextCharacter, "GuestProfileId", CaptureJson.String(manifest, "GuestProfileId"));
        RequireHash(CaptureJson.String(nextCharacter, "ManifestSha256"),
            PublicationHash(ReadManagedArtifact(CharacterCheckpointPath(
                CaptureJson.String(manifest, "GuestProfileId"), id)).Bytes));
    }

    /// <summary>
    /// Accepts only a completion record with exactly 5 properties, State "committed", this id, and
    /// PlanSha256 equal to the hash of the plan bytes. CompletedUtc must not be earlier than the
    /// plan's CreatedUtc; equal times pass. It returns the parsed completion record.
    /// </summary>
    private static JsonElement CheckOwnedPublicationCompletion(
        string directory, string id, byte[] plan)
    {
        var completion =
            ReadManagedArtifact(Path.Combine(directory, "publication-complete.json")).Value;
        if (completion.EnumerateObject().Count() != 5)
            throw new InvalidDataException("Unsupported owned publication completion.");
        CaptureJson.Number(completion, "Schema", 1);
        CaptureJson.Text(completion, "State", "committed");
        CaptureJson.Text(completion, "Id", id);
        RequireHash(CaptureJson.String(completion, "PlanSha256"), PublicationHash(plan));
        var parsed = JsonSerializer.Deserialize<JsonElement>(plan);
        if (CampaignCheckpointBundle.Timestamp(CaptureJson.String(completion, "CompletedUtc")) <
            CampaignCheckpointBundle.Timestamp(CaptureJson.String(parsed, "CreatedUtc")))
            throw new InvalidDataException("Owned publication completion predates its plan.");
        return completion;
    }

    /// <summary>
    /// Runs under the launch lease and requires the checkpoint's binding owner to be the caller. A
    /// plan is built only when none exists yet; otherwise control goes straight to
    /// FinishOwnedPublication, which re-validates the stored plan, so a repeated call resumes
    /// instead of re-planning.
    /// </summary>
    public JsonElement PublishOwnedCampaignCheckpoint(string id, string ownerSteamId)
    {
        using var ignored = AcquireLaunchLease();
        var checkpoint = ReadClosedOwnedCampaignCheckpoint(id);
        var request = checkpoint.Request;
        CaptureJson.Text(request.GetProperty("Binding"), "OwnerSteamId", ownerSteamId);
        var planPath = Path.Combine(OwnedCampaignSessionDirectory(id), "publication.json");
        if (OptionalPublicationBytes(planPath) is null)
        {
            // The fence must cover adoption because the predecessor guest's
            // personal pointer is part of the produced owned-host character.
            RequireNoOwnedPublication();
            // The candidate's adoption must still describe the current character source and this
            // capture selection before anything is staged.
            var candidateId = CaptureJson.String(request, "CandidateId");
            RequireCurrentCharacterSource(GetCampaignAdoption(candidateId));
            var binding = JsonSerializer.Deserialize<OwnedCampaignCaptureBinding>(
                request.GetProperty("Binding"))!;
            RequireOwnedCaptureSelection(binding, GetCampaignAdoption(candidateId));
            var previousWorld = ReadManagedArtifact(Path.Combine(
                OwnedCampaignDirectory(binding.CampaignId), "campaign.json")).Bytes;
            var previousManifest = JsonSerializer.Deserialize<JsonElement>(previousWorld);
            // The world checkpoint and the character checkpoint are both prepared before the plan
            // is written, because the plan embeds their hashes.
            var nextWorld = PrepareOwnedWorldCheckpoint(checkpoint, previousManifest);
            _requireClosed();
            var character = CaptureJson.String(request, "CharacterId");
            PrepareOwnedCharacterCheckpoint(id, checkpoint);
            // The current latest.json bytes become PreviousCharacter, or null when the character
            // has no latest pointer yet. ReadOwnedPublicationPlan later requires this to agree
            // with the adoption's personal checkpoint.
            var previousLatest = OptionalPublicationBytes(Path.Combine(
                CharacterCheckpointDirectory(character), "latest.json"));
            // This is the same expected-world construction that ReadOwnedPublicationPlan rebuilds
            // and compares against NextWorld.
            var expectedWorld = JsonSerializer.SerializeToNode(previousManifest)!.AsObject();
            expectedWorld["Revision"] = CaptureJson.Integer(nextWorld.Manifest, "Revision");
            expectedWorld["SnapshotSha256"] = nextWorld.ManifestSha256;
            var nextCharacter = ReadManagedArtifact(CharacterCheckpointPath(character, id));
            // Each pointer is stored as base64 of its exact bytes, so FinishOwnedPublication can
            // write and compare the bytes without re-serializing them.
            WriteAtomic(planPath, new
            {
                Schema = 1,
                Kind = "dd2gether.owned-publication",
                Id = id,
                OwnerSteamId = ownerSteamId,
                CampaignId = binding.CampaignId,
                CharacterId = character,
                CreatedUtc = DateTime.UtcNow.ToString("O"),
                PreviousWorld = Convert.ToBase64String(previousWorld),
                NextWorld = Convert.ToBase64String(
                    JsonSerializer.SerializeToUtf8Bytes(expectedWorld, Json)),
                PreviousCharacter = previousLatest is null ? null
                    : Convert.ToBase64String(previousLatest),
                NextCharacter = Convert.ToBase64String(
                    JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        Schema = 1,
                        GuestProfileId = character,
                        Id = id,
                        ManifestSha256 = PublicationHash(nextCharacter.Bytes)
                    }, Json))
            });
        }
        return FinishOwnedPublication(id, ownerSteamId, checkpoint);
    }

    /// <summary>
    /// Resumes whatever publication the pending fence names. The fence supplies the id, and the
    /// closed checkpoint is read again for it.
    /// </summary>
    public JsonElement RecoverOwnedCampaignPublication(string ownerSteamId)
    {
        using var ignored = AcquireLaunchLease();
        var pending = ReadManagedArtifact(OwnedPublicationPending).Value;
        var id = CaptureJson.String(pending, "Id");
        return FinishOwnedPublication(id, ownerSteamId,
            ReadClosedOwnedCampaignCheckpoint(id));
    }

    /// <summary>
    /// Drives a validated plan to completion. If a fence exists, it must reference this plan's
    /// hash. With no fence but a completion record, the verified completion is returned without
    /// writing anything. With neither, both pointers must still hold their old bytes and a fence is
    /// written first. After that, world, character, completion and fence release follow in a fixed
    /// order, with _requireClosed and CheckPointers between each write.
    /// </summary>
    private JsonElement FinishOwnedPublication(string id, string ownerSteamId,
        ClosedCampaignCheckpoint checkpoint)
    {
        var pair = ReadOwnedPublicationPlan(id, checkpoint);
        var plan = pair.Plan;
        var bytes = pair.Bytes;
        CaptureJson.Text(plan, "OwnerSteamId", ownerSteamId);
        var directory = OwnedCampaignSessionDirectory(id);
        var pendingBytes = OptionalPublicationBytes(OwnedPublicationPending);
        if (pendingBytes is not null)
        {
            var pending = JsonSerializer.Deserialize<JsonElement>(pendingBytes);
            // A fence must have exactly 3 properties and must carry this id and this plan's hash;
            // otherwise it belongs to another publication.
            if (pending.EnumerateObject().Count() != 3)
                throw new InvalidDataException("Unsupported pending publication.");
            CaptureJson.Number(pending, "Schema", 1);
            CaptureJson.Text(pending, "Id", id);
            RequireHash(CaptureJson.String(pending, "PlanSha256"), PublicationHash(bytes));
        }
        else if (OptionalPublicationBytes(Path.Combine(directory, "publication-complete.json")) is not null)
        {
            return CheckOwnedPublicationCompletion(directory, id, bytes);
        }
        // The character source must be unchanged since adoption. With a personal checkpoint, its
        // manifest hash is verified and its save directory is the source; otherwise the co-op
        // source directory is used.
        var adoption = GetCampaignAdoption(CaptureJson.String(checkpoint.Request, "CandidateId"));
        string characterSource;
        if (adoption.GuestPersonalCheckpointId is not null)
        {
            var artifact = ReadManagedArtifact(CharacterCheckpointPath(
                adoption.GuestProfileId, adoption.GuestPersonalCheckpointId));
            RequireHash(adoption.GuestPersonalCheckpointSha256, PublicationHash(artifact.Bytes));
            CheckCharacterCheckpoint(artifact.Value, adoption.GuestProfileId,
                adoption.GuestPersonalCheckpointId, true, null);
            characterSource = CharacterSaveDirectory(artifact.Value);
        }
        else
        {
            characterSource = CoopSourceDirectory(adoption.GuestProfileId, null);
        }
        if (!SameHashes(ReadVerifiedHashes(characterSource), adoption.GuestHashes))
            throw new InvalidOperationException(
                "The character source changed while its owned publication was pending.");
        var worldPath = Path.Combine(OwnedCampaignDirectory(CaptureJson.String(plan, "CampaignId")), "campaign.json");
        var characterPath = Path.Combine(CharacterCheckpointDirectory(CaptureJson.String(plan, "CharacterId")), "latest.json");
        var oldWorld = DecodePublicationBytes(plan, "PreviousWorld")!;
        var newWorld = DecodePublicationBytes(plan, "NextWorld")!;
        var oldCharacter = DecodePublicationBytes(plan, "PreviousCharacter", true);
        var newCharacter = DecodePublicationBytes(plan, "NextCharacter")!;
        var fenced = pendingBytes is not null;
        // Re-reads the disk state before each step. The plan bytes must be unchanged, the fence
        // must still match once it exists, and each pointer must equal its old or its new bytes.
        // For example, a promoted world with an unpromoted character passes, which is what lets a
        // fenced recovery continue.
        void CheckPointers()
        {
            if (!ReadManagedArtifact(Path.Combine(directory, "publication.json")).Bytes
                .SequenceEqual(bytes))
                throw new InvalidDataException(
                    "Owned publication plan changed during recovery.");
            if (fenced)
            {
                var prepared = ReadManagedArtifact(OwnedPublicationPending).Value;
                if (prepared.EnumerateObject().Count() != 3)
                    throw new InvalidDataException("Pending publication changed.");
                CaptureJson.Number(prepared, "Schema", 1);
                CaptureJson.Text(prepared, "Id", id);
                RequireHash(CaptureJson.String(prepared, "PlanSha256"), PublicationHash(bytes));
            }
            foreach (var pointer in new[]
            {
                (Path: worldPath, Old: oldWorld, New: newWorld),
                (Path: characterPath, Old: oldCharacter, New: newCharacter)
            })
            {
                var current = OptionalPublicationBytes(pointer.Path);
                if (!SamePublicationBytes(current, pointer.Old) &&
                    !SamePublicationBytes(current, pointer.New))
                    throw new InvalidOperationException(
                        "Progress changed outside this publication; refusing to overwrite it.");
            }
        }
        CheckPointers();
        // Without a fence, only the untouched state can be resumed. A pointer already at its new
        // bytes means a write happened outside the fence, and this throws.
        if (pendingBytes is null)
        {
            if (!SamePublicationBytes(OptionalPublicationBytes(worldPath), oldWorld) ||
                !SamePublicationBytes(OptionalPublicationBytes(characterPath), oldCharacter))
                throw new InvalidDataException(
                    "Unfenced partial publication cannot be resumed automatically.");
            RequireCurrentCharacterSource(GetCampaignAdoption(CaptureJson.String(checkpoint.Request, "CandidateId")));
            // The fence is written before any pointer changes, so every later partial state is
            // recoverable through RecoverOwnedCampaignPublication.
            WriteAtomic(OwnedPublicationPending,
                new { Schema = 1, Id = id, PlanSha256 = PublicationHash(bytes) });
            fenced = true;
        }
        _requireClosed();
        CheckPointers();
        // The backup is taken before the first pointer write.
        BackupOwnedCampaignBeforePublication(id, plan);
        // The world pointer is written before the character pointer. A crash between the two
        // leaves world-new and character-old, which CheckPointers accepts on resume.
        WritePublicationBytes(worldPath, newWorld);
        _requireClosed();
        CheckPointers();
        WritePublicationBytes(characterPath, newCharacter);
        _requireClosed();
        CheckPointers();
        // Both pointers are read back and must equal the planned new bytes.
        if (!SamePublicationBytes(OptionalPublicationBytes(worldPath), newWorld) ||
            !SamePublicationBytes(OptionalPublicationBytes(characterPath), newCharacter))
            throw new InvalidDataException("Owned publication readback differs.");
        // Recovery is the same validator, never a parallel reconstruction.
        if (!ReadOwnedPublicationPlan(id, ReadClosedOwnedCampaignCheckpoint(id)).Bytes.SequenceEqual(bytes))
            throw new InvalidDataException("Owned publication plan changed.");
        // The prepared fence is released only after a durable
        // completion proves the full pointer pair has been promoted.
        var completionPath = Path.Combine(directory, "publication-complete.json");
        // An existing completion record is kept rather than rewritten. A rerun after a crash
        // between writing the completion and deleting the fence therefore keeps the original
        // CompletedUtc, and the record is still validated below.
        if (OptionalPublicationBytes(completionPath) is null)
            WriteAtomic(completionPath, new { Schema = 1, State = "committed", Id = id,
                PlanSha256 = PublicationHash(bytes), CompletedUtc = DateTime.UtcNow.ToString("O") });
        var completion = CheckOwnedPublicationCompletion(directory, id, bytes);
        _requireClosed();
        CheckPointers();
        if (!SamePublicationBytes(OptionalPublicationBytes(worldPath), newWorld) ||
            !SamePublicationBytes(OptionalPublicationBytes(characterPath), newCharacter))
            throw new InvalidDataException(
                "Owned progress changed before releasing its publication fence.");
        // The fence is deleted only after the final checks. Backups are trimmed only after the
        // fence is released.
        File.Delete(OwnedPublicationPending);
        TrimCampaignBackups(CaptureJson.String(plan, "CampaignId"));
        return completion;
    }

    /// <summary>
    /// Validates the owned session behind a live-host export. The request must carry the hashes of
    /// session.json and launch.json. The session must be a prepared owned session with exactly 14
    /// fields and a local_owner binding, and the authority revision must pass the binding revision.
    /// It returns launch.json, which must be armed, have exactly 4 fields, and embed the same
    /// session.
    /// </summary>
    private JsonElement CheckOwnedLiveHostSource(JsonElement request)
    {
        var id = CaptureJson.String(request, "OwnedSessionId");
        var directory = OwnedCampaignSessionDirectory(id);
        var session = ReadManagedArtifact(Path.Combine(directory, "session.json"));
        var launch = ReadManagedArtifact(Path.Combine(directory, "launch.json"));
        RequireHash(CaptureJson.String(request, "OwnedSessionSha256"), LiveHostHash(session.Bytes));
        RequireHash(CaptureJson.String(request, "OwnedLaunchSha256"), LiveHostHash(launch.Bytes));
        var source = session.Value;
        CaptureJson.Number(source, "Schema", 1);
        CaptureJson.Text(source, "Kind", "dd2gether.owned-session");
        CaptureJson.Text(source, "State", "prepared");
        CaptureJson.Text(source, "Id", id);
        CaptureJson.Text(source, "Nonce", CaptureJson.String(request, "Nonce"));
        CaptureJson.Text(source, "CharacterId", CaptureJson.String(request, "ProfileId"));
        // The mount is derived from the session's own save directory. Both the session and the
        // export request's recorded mount are checked against it.
        var mount = GameMount.ForGame(Path.Combine(directory, "save"));
        CheckHistoricalMount(source, "Mount", mount, Path.Combine(directory, "session.json"));
        CheckHistoricalMount(
            request, "Mount", mount, Path.Combine(LiveHostExportDirectory(
                CaptureJson.String(request, "Id")), "request.json"));
        CaptureJson.Number(source, "NativeUnit", 0);
        CaptureJson.Number(source, "Checkpoint", 4);
        // Reject any smuggled duplicate/substituted path or helper field.
        if (source.EnumerateObject().Count() != 14)
            throw new InvalidDataException("Owned export source fields differ.");
        var binding = JsonSerializer.Deserialize<OwnedCampaignCaptureBinding>(source.GetProperty("Binding"));
        if (binding?.Kind != "local_owner")
            throw new InvalidDataException("Live export requires a local owner source.");
        var authority = request.GetProperty("Authority");
        CaptureJson.Text(authority, "HostSteamId", binding.OwnerSteamId);
        CaptureJson.Text(authority, "CampaignId", binding.CampaignId);
        // The authority revision must be strictly greater than the binding revision: binding
        // Revision 5 with authority Revision 5 fails, while 6 passes.
        if (CaptureJson.Integer(authority, "Revision") <= binding.Revision)
            throw new InvalidDataException(
                "An owned live export must advance beyond its source revision.");
        CaptureJson.Number(launch.Value, "Schema", 1);
        CaptureJson.Text(launch.Value, "State", "armed");
        CaptureJson.Text(launch.Value, "Nonce", CaptureJson.String(request, "Nonce"));
        // The field count is checked after the individual fields, so an extra property fails even
        // when every known field matches.
        if (launch.Value.EnumerateObject().Count() != 4)
            throw new InvalidDataException("Owned launch fields differ.");
        CampaignColdComparison.Same(
            launch.Value.GetProperty("Session"), source, "owned live export launch");
        return launch.Value;
    }

    /// <summary>
    /// Only schemas 2 and 3 are admitted; any other schema value throws.
    /// </summary>
    private static void RequireBoundLiveHostRequest(JsonElement request)
    {
        // Accept only post-gameplay-load native-save authorities.
        var schema = CaptureJson.Integer(request, "Schema");
        if (schema is not (2 or 3))
            throw new InvalidDataException(
                "Live host admission requires a gameplay-load binding.");
    }

    /// <summary>
    /// Schema 3 selects owned_campaign routing and any other schema selects coop. The routing file
    /// uses snake_case keys that mirror the request's PascalCase fields. Owned routing also
    /// requires that no publication is pending, that the session id matches, that the source
    /// validates, and that the runtime observes the state "playing".
    /// </summary>
    private void CheckLiveHostRouting(JsonElement request, JsonElement routing)
    {
        var owned = CaptureJson.Integer(request, "Schema") == 3;
        CaptureJson.Number(routing, "schema", 1);
        CaptureJson.Text(routing, "mode", owned ? "owned_campaign" : "coop");
        CaptureJson.Text(routing, "profile_id", CaptureJson.String(request, "ProfileId"));
        CaptureJson.Text(routing, "nonce", CaptureJson.String(request, "Nonce"));
        CaptureJson.Text(routing, "mount", CaptureJson.String(request, "Mount"));
        if (owned)
        {
            // An owned host cannot be admitted while an owned publication is still pending.
            RequireNoOwnedPublication();
            CaptureJson.Text(routing, "session_id", CaptureJson.String(request, "OwnedSessionId"));
            var source = CheckOwnedLiveHostSource(request);
            // The runtime is built over the validated launch record, so the state observed next
            // comes from the same session that was just checked.
            var live = new ManagedCampaignRuntime(
                this, source, null, true, null);
            if (live.Observe().State != "playing")
                throw new InvalidOperationException(
                    "The owned host left its private gameplay session.");
        }
    }
}
