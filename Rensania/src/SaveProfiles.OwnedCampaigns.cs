/*
 * Manages self-owned campaign seeds and the private sessions that launch them. Each is stored as
 * JSON records and save containers under the profile root, and every read checks them again by
 * hash and exact member count. A campaign is built from a verified source world in a ".create-"
 * staging folder, checked there, and moved into place. A session is staged the same way under
 * ".prepare-" once its owned composition is complete; launch preparation then arms it, and a
 * permit writer made for the same session publishes Guest permits and evidence. Creation,
 * renaming, character staging and session preparation hold the launch lease, and each calls
 * _requireClosed just before its final move.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace Rensania;

public sealed partial class SaveProfiles
{
    /// <summary>
    /// Revalidates both retained immutable capture selections immediately before
    /// private owned-session commitment. It never rereads live sources.
    /// </summary>
    private void CheckOwnedCampaignCapture(
        string candidateId, CampaignCapturePlan plan,
        OwnedCampaignCaptureBinding? binding)
    {
        // The receipt path is resolved and link-checked before branching, so both the unbound and
        // the bound case inspect the same location.
        var directory = ProfileDirectory(candidateId);
        var metadata = Path.Combine(directory, "capture", "owned-campaign.json");
        RejectLinks(metadata);
        // Without a binding, any file or directory at the receipt path is rejected, so an unbound
        // capture can carry no local ownership receipt.
        if (binding is null)
        {
            if (File.Exists(metadata) || Directory.Exists(metadata))
                throw new InvalidDataException("Capture has an unbound local ownership receipt.");
            return;
        }
        var job = GetCampaignAdoption(candidateId);
        // A local-owner binding must name one account on both sides: its owner must equal both the
        // plan's Host and Guest Steam IDs. Its campaign, revision and snapshot hash must also
        // match the Host selection recorded on the adoption job.
        if (binding.Kind != "local_owner" ||
            binding.CaptureId != plan.Id ||
            binding.OwnerSteamId != plan.HostSteamId ||
            binding.OwnerSteamId != plan.GuestSteamId ||
            binding.CampaignId != job.HostCampaignId ||
            binding.Revision != job.HostRevision ||
            binding.SnapshotSha256 != job.HostSnapshotSha256
        ) throw new InvalidDataException("Local capture differs from its selected sources.");
        // The receipt's raw bytes are hashed, so any rewrite, even whitespace only, breaks the
        // match with OwnershipSha256. RequireOwnedCaptureSelection hashes the live campaign.json
        // against the same value, so the receipt must be a byte-for-byte copy of that record.
        var read = ReadManagedArtifact(metadata);
        RequireHash(binding.OwnershipSha256, Convert.ToHexString(SHA256.HashData(read.Bytes)));
        var record = read.Value;
        // Nine members are exactly those CreateOwnedCampaign writes: Schema, Kind, Id, Name,
        // OwnerSteamId, SourceProfileId, CreatedUtc, Revision and SnapshotSha256. An extra or
        // missing member is rejected before any single value is checked.
        if (record.EnumerateObject().Count() != 9) throw new InvalidDataException("Unsupported frozen ownership record.");
        CaptureJson.Number(record, "Schema", 1);
        CaptureJson.Text(record, "Kind", "dd2gether.owned-campaign");
        CaptureJson.Text(record, "Id", binding.CampaignId);
        CaptureJson.Text(record, "OwnerSteamId", binding.OwnerSteamId);
        CaptureJson.Number(record, "Revision", binding.Revision);
        CaptureJson.Text(record, "SnapshotSha256", binding.SnapshotSha256);
        CampaignCheckpointBundle.Timestamp(CaptureJson.String(record, "CreatedUtc"));
        var name = CaptureJson.String(record, "Name");
        // The stored name is rejected rather than normalised if it has surrounding whitespace; "
        // Ada" fails, "Ada" passes, and an empty or 65-character name fails.
        if (name != name.Trim() || name.Length is < 1 or > 64)
            throw new InvalidDataException("Invalid frozen campaign name.");
        // SourceProfileId is compared not with the binding but with the manifest of the Host
        // checkpoint bound to this capture, tying the frozen record to the world the capture came
        // from.
        using var manifest = CaptureJson.Parse(ReadBoundHostCheckpoint(directory, job));
        CaptureJson.Text(record, "SourceProfileId", CaptureJson.String(manifest.RootElement, "SourceProfileId"));
    }

    /// <summary>
    /// Rechecks the immediately generated Host seed and pointer without rereading
    /// the complete stable Host campaign.
    /// </summary>
    private void RequireOwnedCaptureSelection(
        OwnedCampaignCaptureBinding binding, CampaignAdoptionJob job)
    {
        // The seed's campaign.json must still hash to the OwnershipSha256 taken when the binding
        // was made; RenameOwnedCampaign rewrites that file, so a binding taken before a rename
        // fails here.
        RequireNoOwnedPublication();
        var seed = ReadManagedArtifact(Path.Combine(
            OwnedCampaignDirectory(binding.CampaignId), "campaign.json"));
        RequireHash(binding.OwnershipSha256,
            Convert.ToHexString(SHA256.HashData(seed.Bytes)));
        // The Guest's latest.json pointer must describe exactly the personal checkpoint the
        // adoption job chose, or be absent when the job chose none.
        var pointerFile = Path.Combine(
            CharacterCheckpointDirectory(job.GuestProfileId), "latest.json");
        RejectLinks(pointerFile);
        if (job.GuestPersonalCheckpointId is null)
        {
            // A pointer that exists although the job recorded no personal checkpoint means the
            // character progressed after selection, so the composition is stale.
            if (File.Exists(pointerFile) || Directory.Exists(pointerFile))
                throw new InvalidOperationException("Newer personal progression exists; prepare a fresh local composition.");
        }
        else
        {
            var pointer = ReadManagedArtifact(pointerFile).Value;
            // Exactly four members are accepted: Schema, GuestProfileId, Id and ManifestSha256,
            // each compared with the job's recorded selection.
            if (pointer.EnumerateObject().Count() != 4)
                throw new InvalidDataException("Unsupported current character pointer.");
            CaptureJson.Number(pointer, "Schema", 1);
            CaptureJson.Text(pointer, "GuestProfileId", job.GuestProfileId);
            CaptureJson.Text(pointer, "Id", job.GuestPersonalCheckpointId);
            RequireHash(CaptureJson.String(pointer, "ManifestSha256"),
                job.GuestPersonalCheckpointSha256);
        }
    }

    /// <summary>
    /// Publishes Host and Guest permits through exclusive temporary names as one
    /// clearly non-playable pair, then atomically claims the pre-frozen native unit.
    /// The caller supplies the single close/mount authority before this is invoked.
    /// </summary>
    internal JsonElement PrepareOwnedCampaignLaunchUnderLease(
        string sessionId, OwnedCampaignPlayPermitWriter publisher,
        Func<OwnedCampaignPlayAuthorization> authorize, bool liveHandoff = false)
    {
        ArgumentNullException.ThrowIfNull(publisher);
        ArgumentNullException.ThrowIfNull(authorize);
        // Comparing full directory paths rejects a publisher created for a different session.
        var sessionDirectory = OwnedCampaignSessionDirectory(sessionId);
        if (publisher.SessionDirectory != sessionDirectory)
            throw new InvalidOperationException("The owner publisher belongs to another private session.");
        // Loading the session also requires the publisher's owner to be the session's original
        // owner and the prepared folder to be unattempted.
        var session = GetPreparedOwnedCampaignSession(
            sessionId, publisher.Binding.OwnerSteamId);
        var composition = GetOwnedComposition(CaptureJson.String(session, "CandidateId"));
        // Live compositions must use liveHandoff and others must not; a mismatch either way
        // throws, because liveHandoff also decides below whether the native process must be closed
        // and whether BlockLaunch runs on failure.
        if ((CaptureJson.String(composition, "State") == "live_composed") != liveHandoff)
            throw new InvalidOperationException(
                "Live composition must keep its original native process.");
        // The expected binding is rebuilt from the stored session nonce; both the authorization
        // returned by authorize and the publisher's own binding must equal it.
        var hostBinding = new OwnedCampaignPlaySession(
            sessionId, CaptureJson.String(session, "Nonce"),
            publisher.Binding.OwnerSteamId);
        var owner = authorize();
        if (owner is null ||
            owner.Binding != hostBinding ||
            publisher.Binding != hostBinding)
            throw new InvalidOperationException(
                "The local owner no longer authorizes this session.");
        // The owner's authorization is handed to the publisher only after it has been matched to
        // this session.
        publisher.Write(owner);

        // "checkpoint" is one of the attempt markers CheckPreparedOwnedCampaignSession rejects, so
        // creating it makes the session single-use: a later GetPreparedOwnedCampaignSession for
        // this id throws.
        var directory = Path.Combine(sessionDirectory, "checkpoint");
        RejectLinks(directory);
        if (Directory.Exists(directory) || File.Exists(directory))
            throw new InvalidOperationException("This owned session already has checkpoint work.");
        Directory.CreateDirectory(Path.Combine(directory, "save"));

        // FileMode.CreateNew throws if host_play_claim.json already exists, so the Host claim is
        // armed at most once per session; Flush(true) forces it to disk before launch.json is
        // written.
        var hostPermit = Path.Combine(sessionDirectory, "host_play_claim.json");
        RejectLinks(hostPermit);
        JsonElement policy;
        using (var file = new FileStream(
            hostPermit, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(file, new
            {
                Schema = 1,
                Outcome = "armed",
                CharacterId = CaptureJson.String(session, "CharacterId"),
                Nonce = hostBinding.Nonce
            });
            file.Flush(true);
        }
        // launch.json records the armed state with the whole session embedded; it is also an
        // attempt marker and is the value returned.
        policy = JsonSerializer.SerializeToElement(new
        {
            Schema = 1,
            State = "armed",
            Nonce = hostBinding.Nonce,
            Session = session
        });
        WriteAtomic(Path.Combine(sessionDirectory, "launch.json"), policy);
        // A live handoff keeps the running native process, so the closed check is skipped;
        // otherwise the game must be closed before the session file switches the mount.
        if (!liveHandoff)
            _requireClosed();
        // Owner authority is checked right before and right after the session file is written; if
        // the second check throws, the catch runs even though the session file was already
        // replaced.
        owner.RequireCurrent();
        try
        {
            // The session file selects owned_campaign mode with the session's character, nonce,
            // mount and the unit-zero file list.
            WriteAtomic(SessionFile, new
            {
                schema = 1,
                mode = "owned_campaign",
                profile_id = CaptureJson.String(session, "CharacterId"),
                session_id = sessionId,
                nonce = hostBinding.Nonce,
                mount = CaptureJson.String(session, "Mount"),
                files = UnitZeroFiles
            });
            owner.RequireCurrent();
            return policy;
        }
        catch
        {
            if (!liveHandoff)
                // A native-unit permit whose compatibility marker cannot publish
                // must never be launched as ordinary player progression.
                BlockLaunch();
            throw;
        }
    }
    /// <summary>
    /// Atomically publishes Host claim authority, then binds the new Guest permit
    /// to the exact Host authority and owner evidence being published.
    /// </summary>
    public OwnedCampaignPlayPermitWriter CreateOwnedCampaignPlayPermitWriter(
        string sessionId, string ownerSteamId)
    {
        // The request is validated, then its raw bytes are read and compared with that validated
        // value, so the publisher record hashes exactly the bytes that were checked.
        var request = GetPreparedOwnedCampaignSession(sessionId, ownerSteamId);
        var directory = OwnedCampaignSessionDirectory(sessionId);
        var requestPath = Path.Combine(directory, "session.json");
        var original = ReadManagedArtifact(requestPath);
        CampaignColdComparison.Same(original.Value, request, "owned play publisher session");
        var captureBinding = JsonSerializer.Deserialize<OwnedCampaignCaptureBinding>(
            request.GetProperty("Binding"));
        var job = GetCampaignAdoption(CaptureJson.String(request, "CandidateId"));
        var binding = new OwnedCampaignPlaySession(
            sessionId, CaptureJson.String(request, "Nonce"), ownerSteamId);
        var publisherPath = Path.Combine(directory, "play-publisher.json");
        RejectLinks(publisherPath);
        // An existing permit or backup means permission was already published for this session, so
        // a second writer is refused.
        foreach (var permit in new[] { "play-permit.json", "play-permit-backup.json" })
        {
            var path = Path.Combine(directory, permit);
            RejectLinks(path);
            if (File.Exists(path) || Directory.Exists(path))
                throw new InvalidOperationException(
                    "This owned session already has play permission evidence.");
        }
        // The publisher record binds session, nonce and the request bytes' SHA-256; because it is
        // created with CreateNew, a second writer for the same session throws, and its hash later
        // appears in play-evidence.json as PublisherSha256.
        var publisher = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1,
            SessionId = sessionId,
            Nonce = binding.Nonce,
            RequestSha256 = Convert.ToHexString(SHA256.HashData(original.Bytes))
        }, Json);
        using (var file = new FileStream(
            publisherPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            file.Write(publisher);
            file.Flush(true);
        }
        // The callback receives a sequence number, whether the permit is active, issue and expiry
        // times, and an optional authority check that may be null.
        return new OwnedCampaignPlayPermitWriter(
            directory, binding,
            (sequence, active, issued, expires, requireCurrent) =>
        {
            // Locking on Transaction serializes permit publication with any other code in this
            // class that locks the same object.
            lock (Transaction)
            {
                try
                {
                    // The request is reread on every call and compared byte for byte with the
                    // bytes seen at creation; any change, even reformatting, stops publication.
                    var current = ReadManagedArtifact(requestPath);
                    if (!current.Bytes.AsSpan().SequenceEqual(original.Bytes))
                        throw new InvalidOperationException("The private session changed before play permission.");
                    // Owner evidence comes from the campaign's ownership record for local-owner
                    // captures, otherwise from the bound Host checkpoint.
                    var ownerRecord = captureBinding!.Kind == "local_owner"
                        ? File.ReadAllBytes(Path.Combine(
                            OwnedCampaignDirectory(captureBinding.CampaignId),
                            "campaign.json"))
                        : ReadBoundHostCheckpoint(directory, job);
                    // The ownership record must still be the one the capture was bound to.
                    if (captureBinding.Kind == "local_owner")
                        RequireHash(captureBinding.OwnershipSha256,
                            Convert.ToHexString(SHA256.HashData(ownerRecord)));
                    // The authority is checked after all verification but before any permit file
                    // is written; a revocation carries none.
                    requireCurrent?.Invoke();
                    // The guest permit is the short record: state, character, session, nonce,
                    // sequence and validity window; active false writes it as "revoked".
                    var guest = new
                    {
                        Schema = 1,
                        State = active ? "active" : "revoked",
                        CharacterId = CaptureJson.String(current.Value, "CharacterId"),
                        SessionId = binding.SessionId,
                        Nonce = binding.Nonce,
                        Sequence = sequence,
                        IssuedAtUnixUtc = issued,
                        ExpiresAtUnixUtc = expires
                    };
                    // The backup permit repeats the guest identity and adds native slot and unit
                    // 0, the capture's ids and hashes, HostArmed and the full current request.
                    var permit = JsonSerializer.SerializeToElement(new
                    {
                        Schema = 1,
                        CharacterId = guest.CharacterId,
                        SessionId = guest.SessionId,
                        Nonce = guest.Nonce,
                        NativeSlot = 0,
                        NativeUnit = 0,
                        Kind = "owned_campaign",
                        OwnerSteamId = ownerSteamId,
                        CaptureId = captureBinding.CaptureId,
                        CampaignId = captureBinding.CampaignId,
                        Revision = captureBinding.Revision,
                        ProjectionSha256 = captureBinding.SnapshotSha256,
                        OwnershipSha256 = captureBinding.OwnershipSha256,
                        CandidateId = CaptureJson.String(current.Value, "CandidateId"),
                        HostArmed = active,
                        Request = current.Value
                    });
                    // The detailed backup permit is written first and play-permit.json last, so
                    // its presence implies the backup exists.
                    WriteCampaignPermit(Path.Combine(directory, "play-permit-backup.json"), permit, active, expires);
                    WriteCampaignPermit(Path.Combine(directory, "play-permit.json"), guest, active, expires);
                    // Evidence is written after both permits and records the publisher hash and
                    // the snapshot hash, the latter also as OriginalUnitSha256.
                    WriteAtomic(Path.Combine(directory, "play-evidence.json"), new
                    {
                        Schema = 1,
                        Kind = "owned_campaign_direct_unit",
                        OwnerSteamId = ownerSteamId,
                        CaptureId = captureBinding.CaptureId,
                        CampaignId = captureBinding.CampaignId,
                        ProjectionSha256 = captureBinding.SnapshotSha256,
                        OwnershipSha256 = captureBinding.OwnershipSha256,
                        CandidateId = CaptureJson.String(current.Value, "CandidateId"),
                        SessionId = binding.SessionId,
                        Nonce = binding.Nonce,
                        NativeUnit = 0,
                        HostArmed = active,
                        IssuedAtUnixUtc = issued,
                        ExpiresAtUnixUtc = expires,
                        PublisherSha256 = Convert.ToHexString(SHA256.HashData(publisher)),
                        OriginalUnitSha256 = captureBinding.SnapshotSha256
                    });
                }
                catch
                {
                    // The rollback removes permits and evidence so that a failed attempt leaves no
                    // permission behind.
                    if (File.Exists(Path.Combine(directory, "play-permit.json")))
                        File.Delete(Path.Combine(directory, "play-permit.json"));
                    if (File.Exists(Path.Combine(directory, "play-permit-backup.json")))
                        File.Delete(Path.Combine(directory, "play-permit-backup.json"));
                    // File.Delete does not throw for a missing file in an existing folder, so this
                    // line needs no existence check even when the evidence was never written.
                    File.Delete(Path.Combine(directory, "play-evidence.json"));
                    throw;
                }
            }
        });
    }

    /// <summary>Complete local seeds. This custom folder has no Steam cloud root.</summary>
    public string OwnedCampaignsDirectory => Path.Combine(Root, "owned_campaigns");

    /// <summary>
    /// The id is matched against IdPattern before it reaches Path.Combine, so null or
    /// pattern-breaking ids never form a path; the resulting folder is then link-checked.
    /// </summary>
    private string OwnedCampaignDirectory(string id)
    {
        if (id is null || !IdPattern.IsMatch(id))
            throw new InvalidDataException("Invalid owned campaign identity.");
        var directory = Path.Combine(OwnedCampaignsDirectory, id);
        RejectLinks(directory);
        return directory;
    }

    /// <summary>
    /// Requires one verified active world and the owner's account evidence
    /// before creating a self-owned campaign seed.
    /// </summary>
    public JsonElement CreateOwnedCampaign(
        string sourceProfileId, string ownerSteamId, int checkpoint, string name)
    {
        using var _ = AcquireLaunchLease();
        RequireNoOwnedPublication();
        // Input is trimmed before the length check, so "  Ada  " is stored as "Ada" and a name of
        // only spaces is rejected as empty.
        name = name?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > 64)
            throw new ArgumentException("Enter a campaign name between 1 and 64 characters.");
        // Get and ReadCampaignSteamId run only as validation; their results are discarded.
        Get(sourceProfileId);
        ReadCampaignSteamId(ownerSteamId);
        // A fresh GUID in "N" form, 32 hex digits, becomes the campaign id and the key for its
        // checkpoint export.
        var id = Guid.NewGuid().ToString("N");
        ValidateCampaignIdentity(id, ownerSteamId, checkpoint);
        var accountDirectory = CoopSourceDirectory(sourceProfileId, ownerSteamId);
        // The owner's account folder for this source profile must validate against its verified
        // hashes before anything is exported.
        ValidateOwnedCampaignAccount(
            accountDirectory, ReadVerifiedHashes(accountDirectory), ownerSteamId);
        // The record starts at Revision 0; CheckOwnedCampaign later loads the Host checkpoint for
        // that revision and requires its manifest hash to equal SnapshotSha256.
        var bundle = ExportHostCampaignCheckpointUnderLease(
            sourceProfileId, id, ownerSteamId, 0, checkpoint);
        var record = JsonSerializer.SerializeToElement(new
        {
            Schema = 1,
            Kind = "dd2gether.owned-campaign",
            Id = id,
            Name = name,
            OwnerSteamId = ownerSteamId,
            SourceProfileId = sourceProfileId,
            CreatedUtc = DateTime.UtcNow.ToString("O"),
            Revision = 0L,
            SnapshotSha256 = bundle.ManifestSha256
        });
        // The record is written and fully checked inside ".create-<id>" and only then moved, so
        // the final folder never holds an unchecked record.
        var destination = OwnedCampaignDirectory(id);
        var prepared = Path.Combine(
            OwnedCampaignsDirectory, ".create-" + id);
        RejectLinks(prepared);
        Directory.CreateDirectory(prepared);
        WriteAtomic(Path.Combine(prepared, "campaign.json"), record);
        CheckOwnedCampaign(prepared, id, ownerSteamId);
        // The closed check sits immediately before the move, after all verification.
        _requireClosed();
        MovePreparedDirectory(prepared, destination);
        // The record is reread and checked from its final folder rather than returned from memory.
        return GetOwnedCampaign(id, ownerSteamId);
    }

    public JsonElement GetOwnedCampaign(string id, string ownerSteamId)
    {
        // Checking for a pending publication before and after verification means a marker that
        // appears during the check still fails the call.
        RequireNoOwnedPublication();
        var campaign = CheckOwnedCampaign(OwnedCampaignDirectory(id), id, ownerSteamId);
        RequireNoOwnedPublication();
        return campaign;
    }

    public JsonElement RenameOwnedCampaign(string id, string ownerSteamId, string name)
    {
        using var _ = AcquireLaunchLease();
        // Renaming is refused while a campaign save recovery is pending.
        if (HasPendingCampaignSaveRecovery)
            throw new InvalidOperationException(
                "Recover the unfinished session before renaming a campaign.");
        name = name?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > 64)
            throw new ArgumentException("Enter a campaign name between 1 and 64 characters.");
        // The current record is fully verified first; only Name changes, and the other eight
        // members keep their values.
        var campaign = GetOwnedCampaign(id, ownerSteamId);
        var node = System.Text.Json.Nodes.JsonNode.Parse(campaign.GetRawText())!;
        node["Name"] = name;
        // Rewriting campaign.json changes its SHA-256, which capture bindings compare as
        // OwnershipSha256.
        WriteAtomic(Path.Combine(OwnedCampaignDirectory(id), "campaign.json"), node);
        // The edited node is returned, not a reread of the file.
        return JsonSerializer.SerializeToElement(node);
    }

    public IReadOnlyList<JsonElement> OwnedCampaigns(string ownerSteamId)
    {
        // The caller's Steam ID is validated although it serves only as a filter.
        ReadCampaignSteamId(ownerSteamId);
        RejectLinks(OwnedCampaignsDirectory);
        if (!Directory.Exists(OwnedCampaignsDirectory)) return Array.Empty<JsonElement>();
        // Each entry gets a lighter check than CheckOwnedCampaign: schema, kind, id, name and
        // owner format, with no member count or checkpoint hash. Other owners' records are
        // validated and then filtered out, and results sort by name ignoring case, so "alpha"
        // precedes "Beta".
        return ReadCatalog(OwnedCampaignsDirectory, id =>
            {
                var campaign = ReadManagedArtifact(
                    Path.Combine(OwnedCampaignDirectory(id), "campaign.json")).Value;
                CaptureJson.Number(campaign, "Schema", 1);
                CaptureJson.Text(campaign, "Kind", "dd2gether.owned-campaign");
                CaptureJson.Text(campaign, "Id", id);
                var campaignName = CaptureJson.String(campaign, "Name");
                if (string.IsNullOrWhiteSpace(campaignName) || campaignName.Length > 64)
                    throw new InvalidDataException("Invalid campaign name.");
                ReadCampaignSteamId(CaptureJson.String(campaign, "OwnerSteamId"));
                return campaign;
            })
            .Where(record => CaptureJson.String(record, "OwnerSteamId") == ownerSteamId)
            .OrderBy(record => CaptureJson.String(record, "Name"),
                StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private JsonElement CheckOwnedCampaign(string directory, string id, string ownerSteamId)
    {
        ReadCampaignSteamId(ownerSteamId);
        var campaign = ReadManagedArtifact(
            Path.Combine(directory, "campaign.json")).Value;
        // The same nine members as CreateOwnedCampaign writes; anything else is an unsupported
        // record.
        if (campaign.EnumerateObject().Count() != 9)
            throw new InvalidDataException("Unsupported owned campaign record.");
        CaptureJson.Number(campaign, "Schema", 1);
        CaptureJson.Text(campaign, "Kind", "dd2gether.owned-campaign");
        CaptureJson.Text(campaign, "Id", id);
        CaptureJson.Text(campaign, "OwnerSteamId", ownerSteamId);
        CampaignCheckpointBundle.Timestamp(
            CaptureJson.String(campaign, "CreatedUtc"));
        var name = CaptureJson.String(campaign, "Name");
        if (name != name.Trim() || name.Length is < 1 or > 64)
            throw new InvalidDataException("Invalid owned campaign name.");
        var sourceProfileId = CaptureJson.String(campaign, "SourceProfileId");
        if (!IdPattern.IsMatch(sourceProfileId))
            throw new InvalidDataException("Invalid owned campaign source Character Profile.");
        // Revision selects the Host checkpoint bundle, whose manifest hash must equal
        // SnapshotSha256 and whose manifest must name this owner as Host and this source profile.
        var revision = CaptureJson.Integer(campaign, "Revision");
        var bundle = GetHostCampaignCheckpoint(id, revision);
        RequireHash(CaptureJson.String(campaign, "SnapshotSha256"),
            bundle.ManifestSha256);
        CaptureJson.Text(bundle.Manifest, "HostSteamId", ownerSteamId);
        CaptureJson.Text(
            bundle.Manifest, "SourceProfileId", sourceProfileId);
        // The manifest's Files map gives each file name its Sha256, against which the bundle's
        // save folder is then validated.
        var hashes = bundle.Manifest.GetProperty("Files")
            .EnumerateObject()
            .ToDictionary(file => file.Name,
                file => CaptureJson.String(file.Value, "Sha256"));
        ValidateOwnedCampaignAccount(
            Path.Combine(bundle.DirectoryPath, "save"), hashes, ownerSteamId);
        return campaign;
    }

    private static void ValidateOwnedCampaignAccount(
        string directory, Dictionary<string, string> hashes, string ownerSteamId)
    {
        // hashes[file] throws KeyNotFoundException for any unit-zero file without a recorded hash.
        RequireUnitZero(hashes);
        var steamId = ReadCampaignSteamId(ownerSteamId);
        foreach (var file in UnitZeroFiles)
        {
            var bytes = ReadCampaignFile(Path.Combine(directory, file), hashes[file]);
            // The little-endian uint32 at byte offset 8 must be 16 for data00-1.bin and 24 for
            // each other unit-zero file; a file shorter than 16 bytes is rejected before the read.
            var expected = file == "data00-1.bin" ? 16u : 24u;
            if (bytes.Length < 16 ||
                BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8)) != expected)
                throw new InvalidDataException(
                    "Owned campaign save has the wrong native container type.");
            // The payload result is discarded; only whether it throws matters.
            SaveAccountCodec.ReadValidatedPayload(
                bytes, steamId);
        }
    }

    public SaveProfile StageOwnedCampaignCharacter(
        string characterProfileId, string campaignId, string ownerSteamId,
        string name)
    {
        using var _ = AcquireLaunchLease();
        // After the character is staged the campaign is read and verified again and must equal the
        // copy taken before staging, so a concurrent change fails the call.
        var campaign = GetOwnedCampaign(campaignId, ownerSteamId);
        var bundle = GetHostCampaignCheckpoint(
            campaignId, CaptureJson.Integer(campaign, "Revision"));
        RequireHash(CaptureJson.String(campaign, "SnapshotSha256"), bundle.ManifestSha256);
        var character = StageCampaignCheckpointUnderLease(
            characterProfileId, bundle, name, ownerSteamId);
        CampaignColdComparison.Same(
            GetOwnedCampaign(campaignId, ownerSteamId),
            campaign, "local campaign source");
        // The closed check comes last, after the character has been staged and compared.
        _requireClosed();
        return character;
    }

    public string OwnedCampaignSessionsDirectory => InternalStorageDirectory(
        "owned_sessions");

    private string OwnedCampaignSessionDirectory(string id)
    {
        // The same guard as OwnedCampaignDirectory: the id must match IdPattern before being
        // joined into a path.
        if (id is null || !IdPattern.IsMatch(id))
            throw new InvalidDataException("Invalid owned session identity.");
        var directory =
            Path.Combine(OwnedCampaignSessionsDirectory, id);
        RejectLinks(directory);
        return directory;
    }

    /// <summary>
    /// Publishes the verified complete unit of a finished owned composition. Later
    /// launches revalidate it and copy one disposable native save container.
    /// </summary>
    public JsonElement PrepareOwnedCampaignSession(
        string candidateId, OwnedCampaignCaptureBinding binding, string sessionId)
    {
        ArgumentNullException.ThrowIfNull(binding);
        using var _ = AcquireLaunchLease();
        var directory = OwnedCampaignSessionDirectory(sessionId);
        // Completion is computed under the lease and later recomputed before publication to detect
        // changes in between.
        var completed = CompleteOwnedCampaignCompositionUnderLease(candidateId, binding);
        var job = GetCampaignAdoption(candidateId);
        // Retrying with an existing folder returns the existing session unchanged, original nonce
        // included, provided it is unattempted, names this candidate and stores an equal Binding.
        if (Directory.Exists(directory))
        {
            var existing = CheckPreparedOwnedCampaignSession(
                directory, sessionId, completed);
            CaptureJson.Text(existing, "CandidateId", candidateId);
            CampaignColdComparison.Same(
                existing.GetProperty("Binding"),
                JsonSerializer.SerializeToElement(binding),
                "owned session preparation retry");
            return existing;
        }
        if (File.Exists(directory))
            throw new IOException("Owned session directory is occupied by a file.");
        // completion.json must equal the freshly computed completion; its raw bytes are copied
        // verbatim into composition.json and hashed as CompletionSha256.
        var read = ReadManagedArtifact(Path.Combine(ProfileDirectory(candidateId),
            "verification", "completion.json"));
        CampaignColdComparison.Same(read.Value, completed, "owned session completion source");
        var result = completed.GetProperty("Result");
        var files = result.GetProperty("Files");
        var hashes = files.EnumerateObject().ToDictionary(
            file => file.Name, file => CaptureJson.String(file.Value, "Sha256"));
        RequireUnitZero(hashes);
        // A fresh GUID in the staging name gives two preparations of one session id distinct
        // folders.
        var staging = Path.Combine(
            OwnedCampaignSessionsDirectory, ".prepare-" + sessionId + "-" +
            Guid.NewGuid().ToString("N"));
        RejectLinks(staging);
        Directory.CreateDirectory(staging);
        // The copy from handoff/save must produce exactly the recorded hashes, otherwise the
        // composition changed after completion.
        if (!SameHashes(
            CopyVerifiedSet(Path.Combine(ProfileDirectory(candidateId), "handoff", "save"),
            Path.Combine(staging, "save")), hashes))
            throw new InvalidDataException("Owned composition changed during session preparation.");
        using (var file = new FileStream(Path.Combine(staging, "composition.json"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            file.Write(read.Bytes);
            file.Flush(true);
        }
        // Mount points at the final folder's save, not staging; CheckOwnedCampaignSessionSource
        // derives the expected mount from the id the same way, so checking the staging copy
        // passes.
        var session = JsonSerializer.SerializeToElement(new
        {
            Schema = 1,
            Kind = "dd2gether.owned-session",
            State = "prepared",
            Id = sessionId,
            Nonce = Guid.NewGuid().ToString("N"),
            CandidateId = candidateId,
            CharacterId = job.GuestProfileId,
            Binding = binding,
            CreatedUtc = DateTime.UtcNow.ToString("O"),
            NativeUnit = 0,
            Checkpoint = 4,
            Mount = GameMount.ForGame(Path.Combine(directory, "save")),
            CompletionSha256 = Convert.ToHexString(
                SHA256.HashData(read.Bytes)),
            Files = files
        });
        WriteAtomic(Path.Combine(staging, "session.json"), session);
        // The staging copy is checked and the composition recomputed and compared before the
        // closed check and move.
        CheckPreparedOwnedCampaignSession(staging, sessionId, completed);
        CampaignColdComparison.Same(
            CompleteOwnedCampaignCompositionUnderLease(candidateId, binding),
            completed, "owned composition before session publication");
        _requireClosed();
        MovePreparedDirectory(staging, directory);
        return session;
    }

    public JsonElement GetPreparedOwnedCampaignSession(
        string sessionId, string ownerSteamId)
    {
        var directory = OwnedCampaignSessionDirectory(sessionId);
        var session = ReadManagedArtifact(
            Path.Combine(directory, "session.json")).Value;
        var requestedBinding = JsonSerializer.Deserialize<
            OwnedCampaignCaptureBinding>(CaptureJson.Member(
                session, "Binding", JsonValueKind.Object));
        // The owner must match the stored binding before anything else is verified.
        if (requestedBinding?.OwnerSteamId != ownerSteamId)
            throw new InvalidOperationException(
                "This private session requires its original Steam owner.");
        var composition = GetOwnedComposition(
            CaptureJson.String(session, "CandidateId"));
        var checkedSession = CheckPreparedOwnedCampaignSession(
            directory, sessionId, composition);
        var candidateId = CaptureJson.String(session, "CandidateId");
        // Live compositions go through RequireOwnedCampaignCaptureSelection; others recompute the
        // current binding, and any newer revision or checkpoint makes it unequal to the stored
        // one.
        if (CaptureJson.String(composition, "State") == "live_composed")
        {
            RequireOwnedCampaignCaptureSelection(candidateId, requestedBinding);
            return checkedSession;
        }
        var exactBinding = CurrentOwnedCampaignCaptureBinding(
            candidateId, ownerSteamId);
        if (exactBinding != requestedBinding)
            throw new InvalidOperationException(
                "The world or character advanced; prepare a fresh owned session.");
        return checkedSession;
    }

    private JsonElement CheckPreparedOwnedCampaignSession(
        string directory, string id, JsonElement completed)
    {
        var session = CheckOwnedCampaignSessionSource(
            directory, id, completed);
        // launch.json and checkpoint are created by PrepareOwnedCampaignLaunchUnderLease, so any
        // of these paths marks an attempted session.
        foreach (var file in new[] { "launch.json", "claim.json", "completion.json",
            "failure.json", "checkpoint" })
        {
            var path = Path.Combine(directory, file);
            RejectLinks(path);
            if (File.Exists(path) || Directory.Exists(path))
                throw new InvalidOperationException(
                    "This owned session was already attempted; prepare a fresh session.");
        }
        // Each unit-zero file in save must match both the recorded Sha256 and the recorded byte
        // length.
        var save = Path.Combine(directory, "save");
        var files = ReadVerifiedHashes(save);
        RequireUnitZero(files);
        var recorded = session.GetProperty("Files");
        foreach (var file in UnitZeroFiles)
        {
            var expected = recorded.GetProperty(file);
            RequireHash(CaptureJson.String(expected, "Sha256"), files[file]);
            CaptureJson.Number(expected, "Bytes", new FileInfo(
                Path.Combine(save, file)).Length);
        }
        return session;
    }
    private JsonElement CheckOwnedCampaignSessionSource(
        string directory, string id, JsonElement completed)
    {
        var session = ReadManagedArtifact(
            Path.Combine(directory, "session.json")).Value;
        // Fourteen members: Schema, Kind, State, Id, Nonce, CandidateId, CharacterId, Binding,
        // CreatedUtc, NativeUnit, Checkpoint, Mount, CompletionSha256 and Files.
        if (session.EnumerateObject().Count() != 14)
            throw new InvalidDataException("Unsupported owned session preparation.");
        CaptureJson.Number(session, "Schema", 1);
        CaptureJson.Text(session, "Kind", "dd2gether.owned-session");
        CaptureJson.Text(session, "State", "prepared");
        CaptureJson.Text(session, "Id", id);
        var nonce = CaptureJson.String(session, "Nonce");
        if (!IdPattern.IsMatch(nonce))
            throw new InvalidDataException("Invalid owned session nonce.");
        CampaignCheckpointBundle.Timestamp(CaptureJson.String(session, "CreatedUtc"));
        CaptureJson.Number(session, "NativeUnit", 0);
        CaptureJson.Number(session, "Checkpoint", 4);
        // The expected mount comes from the session id rather than directory, so staging and final
        // folders expect the same value.
        CheckHistoricalMount(
            session, "Mount", GameMount.ForGame(
                Path.Combine(OwnedCampaignSessionDirectory(id), "save")),
            Path.Combine(directory, "session.json"));
        var candidateId = CaptureJson.String(session, "CandidateId");
        CaptureJson.Text(completed, "CandidateId", candidateId);
        var state = CaptureJson.String(completed, "State");
        if (state != "verified_pending_promotion" && state != "live_composed")
            throw new InvalidDataException("Unsupported owned composition evidence.");
        var launch = GetCampaignCaptureLaunch(candidateId);
        var binding = CaptureJson.Member(
            session, "Binding", JsonValueKind.Object);
        var authority = JsonSerializer.Deserialize<OwnedCampaignCaptureBinding>(binding);
        // The binding must equal the launch's LocalOwner, and a launch that also has a HostSession
        // is rejected.
        if (authority is null || launch.LocalOwner != authority ||
            launch.HostSession is not null)
            throw new InvalidDataException(
                "Owned session differs from its verified local composition authority.");
        // Comparing the stored JSON with a reserialized copy rejects members the binding type does
        // not carry.
        CampaignColdComparison.Same(
            binding, JsonSerializer.SerializeToElement(authority), "owned session binding");
        CaptureJson.Text(session, "CharacterId", launch.Plan.GuestProfileId);
        var read = ReadManagedArtifact(Path.Combine(directory, "composition.json"));
        RequireHash(CaptureJson.String(session, "CompletionSha256"),
            Convert.ToHexString(SHA256.HashData(read.Bytes)));
        CampaignColdComparison.Same(
            read.Value, completed, "owned session composition receipt");
        // The session's Files must equal the completion result's Files exactly.
        CampaignColdComparison.Same(
            session.GetProperty("Files"), completed.GetProperty("Result").GetProperty("Files"),
            "owned session source files");
        return session;
    }

    private string OwnedPublicationPending => Path.Combine(Root, "owned-publication.json");
    /// <summary>True only for interrupted first owned publication before ordinary profiles load.</summary>
    public bool HasPendingOwnedPublication => File.Exists(OwnedPublicationPending);
    private void RequireNoOwnedPublication()
    {
        RejectLinks(OwnedPublicationPending);
        // Any file or directory at the marker path blocks the caller until the publication is
        // recovered.
        if (File.Exists(OwnedPublicationPending) || Directory.Exists(OwnedPublicationPending))
            throw new InvalidOperationException("An owned session has an unfinished progress update. Recover it before preparing another campaign.");
    }
}
