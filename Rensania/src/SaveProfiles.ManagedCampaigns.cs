/*
 * Publishes an adopted co-op composition as a managed campaign, prepares one session folder per
 * play attempt from it, and reads and verifies a guest's chain of personal character checkpoints.
 * Every artifact is re-read from disk and cross-checked against the composition, adoption and
 * hashes it was built from, so the getters double as full validators and throw on any mismatch.
 * Publication and preparation both stage a folder under a random name, write and verify it there,
 * and only then move it into its id-named place. A retry that finds the destination returns the
 * existing record after checking that it matches. Checkpoints are reached through a latest.json
 * pointer and linked through PreviousId and PreviousSha256.
 */
using System.Globalization;
using System.Formats.Tar;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rensania;

public sealed partial class SaveProfiles
{
    /// <summary>
    /// Maps a campaign id to its folder under CampaignsDirectory. A null id, or one IdPattern
    /// rejects, throws before any path is built, and RejectLinks runs on the result before it is
    /// returned.
    /// </summary>
    private string ManagedCampaignDirectory(string id)
    {
        if (id is null || !IdPattern.IsMatch(id))
            throw new InvalidDataException("Invalid managed campaign ID.");
        var root = Path.Combine(CampaignsDirectory, id);
        RejectLinks(root);
        return root;
    }

    /// <summary>
    /// Lists published campaigns sorted by Name, ignoring case; a missing campaigns folder gives an
    /// empty list. Folder names IdPattern rejects are passed over. Every other folder is fully
    /// checked through GetManagedCampaign, so one damaged campaign makes the whole listing throw
    /// instead of being skipped.
    /// </summary>
    public IReadOnlyList<JsonElement> ManagedCampaigns()
    {
        RejectLinks(CampaignsDirectory);
        if (!Directory.Exists(CampaignsDirectory))
            return [];
        return Directory.GetDirectories(CampaignsDirectory)
            .Select(Path.GetFileName)
            .Where(id => IdPattern.IsMatch(id!))
            .Select(GetManagedCampaign)
            .OrderBy(value => value.GetProperty("Name").GetString(), StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Cold publication: the launch lease is held for the whole call and false is passed, so only a
    /// composition whose State is not live_composed can be published this way.
    /// </summary>
    public JsonElement PublishCampaignAdoption(string candidateId, string name)
    {
        using var _ = AcquireLaunchLease();
        return PublishCampaignAdoptionUnderLease(candidateId, name, false);
    }

    private JsonElement PublishCampaignAdoptionUnderLease(string candidateId, string name, bool liveHandoff)
    {
        // The name is trimmed before the 1–64 check, so "  Run  " is stored as "Run"; a null name
        // stays null and is rejected.
        name = name?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > 64)
            throw new ArgumentException("Enter a campaign name between 1 and 64 characters.");
        var composition = GetOwnedComposition(candidateId);
        var liveComposition = CaptureJson.String(composition, "State") == "live_composed";
        // The flag must agree with the composition's State: a live_composed composition with
        // liveHandoff false, or any other state with true, throws.
        if (liveComposition != liveHandoff)
            throw new InvalidOperationException("Composition requires its matching live or cold publication path.");
        var adoption = GetCampaignAdoption(candidateId);
        var campaignId = CaptureJson.String(composition, "Id");
        var destination = ManagedCampaignDirectory(campaignId);
        // Retry: an already published campaign is re-verified by GetManagedCampaign and checked to
        // name this candidate, then returned without copying anything again.
        if (Directory.Exists(destination))
        {
            var existing = GetManagedCampaign(campaignId);
            CaptureJson.Text(existing, "CandidateId", candidateId);
            return existing;
        }
        if (File.Exists(destination))
            throw new IOException("Managed campaign directory is occupied by a file.");

        // Live compositions keep their completion packet at live-completion.json in the profile
        // folder, cold ones at verification/completion.json; whichever is read must match the
        // composition.
        var completionPath = liveComposition
            ? Path.Combine(ProfileDirectory(candidateId), "live-completion.json")
            : Path.Combine(ProfileDirectory(candidateId), "verification", "completion.json");
        var completionPacket = ReadManagedArtifact(completionPath);
        CampaignColdComparison.Same(completionPacket.Value, composition, "publication completion");
        // The expected set is the composition's Result.Files reduced to file name → Sha256, and
        // RequireUnitZero runs on it before anything is copied.
        var completionFiles = composition.GetProperty("Result").GetProperty("Files");
        var files = completionFiles.EnumerateObject().ToDictionary(
            item => item.Name,
            item => CaptureJson.String(item.Value, "Sha256"));
        RequireUnitZero(files);
        // The staging folder sits beside the published ones under .publish-<id>- plus 32 hex
        // digits, so two attempts for the same id do not share a folder.
        var temporaryRoot = Path.Combine(CampaignsDirectory, ".publish-" + campaignId + "-" + Guid.NewGuid().ToString("N"));
        RejectLinks(temporaryRoot);
        Directory.CreateDirectory(temporaryRoot);
        // Two copies, each checked against the expected hashes: handoff/save into template, then
        // template into save. The first catches an arrival that changed since composition, the
        // second a faulty working copy, so template and save start out identical.
        if (!SameHashes(CopyVerifiedSet(Path.Combine(ProfileDirectory(candidateId), "handoff", "save"), Path.Combine(temporaryRoot, "template")), files))
            throw new InvalidDataException("Campaign arrival changed during publication.");
        if (!SameHashes(CopyVerifiedSet(Path.Combine(temporaryRoot, "template"), Path.Combine(temporaryRoot, "save")), files))
            throw new InvalidDataException("Campaign working copy differs from verified arrival.");
        // The completion is written byte for byte as read, with CreateNew and a flush to disk, so
        // CompletionSha256 below, hashed from the same bytes, matches the file
        // CheckManagedCampaign hashes later.
        using (var output = new FileStream(Path.Combine(temporaryRoot, "completion.json"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            output.Write(completionPacket.Bytes);
            output.Flush(true);
        }
        // CheckManagedCampaign expects these fixed values back: Schema 1, State awaiting_host,
        // HostRequired true and QuestAuthority host. For a live composition VerificationId is null
        // and ArrivalId is Arrival.CommandId; for a cold one both come from Result.
        var campaign = JsonSerializer.SerializeToElement(new
        {
            Schema = 1,
            Id = campaignId,
            State = "awaiting_host",
            Name = name,
            CreatedUtc = DateTime.UtcNow.ToString("O"),
            CandidateId = candidateId,
            GuestProfileId = adoption.GuestProfileId,
            HostCampaignId = adoption.HostCampaignId,
            HostSteamId = adoption.HostSteamId,
            JobId = adoption.Id,
            HostRequired = true,
            QuestAuthority = "host",
            VerificationId = liveComposition ? null : CaptureJson.String(composition.GetProperty("Result"), "VerificationId"),
            ArrivalId = liveComposition
                ? CaptureJson.String(composition.GetProperty("Arrival"), "CommandId")
                : CaptureJson.String(composition.GetProperty("Result"), "ArrivalId"),
            CompletionSha256 = Convert.ToHexString(SHA256.HashData(completionPacket.Bytes)),
            Files = completionFiles
        });
        WriteAtomic(Path.Combine(temporaryRoot, "campaign.json"), campaign);
        // The staged folder is verified as a whole before the move, so a folder that fails the
        // check is not moved under the campaign id.
        CheckManagedCampaign(temporaryRoot, campaignId);
        // Only the cold path calls _requireClosed, and it does so after all copying and
        // verification, immediately before the move.
        if (!liveHandoff)
            _requireClosed();
        MovePreparedDirectory(temporaryRoot, destination);
        return campaign;
    }

    public JsonElement GetManagedCampaign(string id) =>
        CheckManagedCampaign(ManagedCampaignDirectory(id), id);

    /// <summary>
    /// Reads one JSON artifact whole and returns both its exact bytes, for hashing, and a cloned
    /// root element that outlives the disposed document. Files under 2 bytes or over 131072 bytes
    /// (128 × 1024) throw; a 131073-byte file is rejected before any byte is read.
    /// </summary>
    private static (byte[] Bytes, JsonElement Value) ReadManagedArtifact(string path)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is < 2 or > 128 * 1024)
            throw new InvalidDataException("Managed campaign artifact exceeds supported bounds.");
        // The length is already at most 131072, so the checked cast always fits an int.
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        using var document = CaptureJson.Parse(bytes);
        return (bytes, document.RootElement.Clone());
    }

    /// <summary>
    /// Verifies a campaign folder against everything it was derived from: the campaign.json fields,
    /// the owning composition and adoption, the completion packet by SHA-256 and content, the Files
    /// manifest against Result.Files, and both the template and save sets file by file. The folder
    /// may be a staging folder while id is the final id; the parsed campaign.json is returned.
    /// </summary>
    private JsonElement CheckManagedCampaign(string directory, string id)
    {
        var campaign = ReadManagedArtifact(Path.Combine(directory, "campaign.json")).Value;
        CaptureJson.Number(campaign, "Schema", 1);
        CaptureJson.Text(campaign, "Id", id);
        CaptureJson.Text(campaign, "State", "awaiting_host");
        CaptureJson.Member(campaign, "HostRequired", JsonValueKind.True);
        CaptureJson.Text(campaign, "QuestAuthority", "host");
        var name = CaptureJson.String(campaign, "Name");
        // These are the same rules as at publication: a blank Name, one over 64 characters, or a
        // CreatedUtc that is not a round-trip "O" timestamp throws.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64 ||
            !DateTime.TryParseExact(CaptureJson.String(campaign, "CreatedUtc"), "O",
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
            throw new InvalidDataException("Managed campaign description is invalid.");
        var candidateId = CaptureJson.String(campaign, "CandidateId");
        var composition = GetOwnedComposition(candidateId);
        CaptureJson.Text(composition, "Id", id);
        var adoption = GetCampaignAdoption(candidateId);
        CaptureJson.Text(campaign, "GuestProfileId", adoption.GuestProfileId);
        CaptureJson.Text(campaign, "HostCampaignId", adoption.HostCampaignId);
        CaptureJson.Text(campaign, "HostSteamId", adoption.HostSteamId);
        CaptureJson.Text(campaign, "JobId", adoption.Id);
        var composed = composition.GetProperty("Result");
        var liveComposition = CaptureJson.String(composition, "State") == "live_composed";
        // This mirrors the live/cold split at publication: a live campaign must carry a null
        // VerificationId and an ArrivalId equal to the arrival's CommandId.
        if (liveComposition)
        {
            CaptureJson.Member(campaign, "VerificationId", JsonValueKind.Null);
            CaptureJson.Text(campaign, "ArrivalId",
                CaptureJson.String(composition.GetProperty("Arrival"), "CommandId"));
        }
        else
        {
            foreach (var field in new[] { "VerificationId", "ArrivalId" })
                CaptureJson.Text(campaign, field, CaptureJson.String(composed, field));
        }
        var completion = ReadManagedArtifact(Path.Combine(directory, "completion.json"));
        RequireHash(CaptureJson.String(campaign, "CompletionSha256"),
            Convert.ToHexString(SHA256.HashData(completion.Bytes)));
        CampaignColdComparison.Same(completion.Value, composition, "published completion");
        var files = CaptureJson.Member(campaign, "Files", JsonValueKind.Object);
        CampaignColdComparison.Same(files, composed.GetProperty("Files"), "published file manifest");
        foreach (var setName in new[] { "template", "save" })
        {
            var root = Path.Combine(directory, setName);
            var hashes = ReadVerifiedHashes(root);
            RequireUnitZero(hashes);
            // For each unit file, the hash read from disk must equal the manifest entry's Sha256,
            // and the file's actual length must equal its Bytes.
            foreach (var fileName in UnitZeroFiles)
            {
                var entry = files.GetProperty(fileName);
                RequireHash(hashes[fileName], CaptureJson.String(entry, "Sha256"));
                CaptureJson.Number(entry, "Bytes", new FileInfo(Path.Combine(root, fileName)).Length);
            }
        }
        return campaign;
    }

    public string CampaignSessionsDirectory => InternalStorageDirectory("campaign_sessions");

    /// <summary>
    /// Session ids must be exactly 32 characters and match IdPattern, which is the length of a Guid
    /// in "N" form, like the nonces made during preparation.
    /// </summary>
    private string ManagedSessionDirectory(string id)
    {
        if (id is null || id.Length != 32 || !IdPattern.IsMatch(id))
            throw new InvalidDataException("Invalid managed session identity.");
        var root = Path.Combine(CampaignSessionsDirectory, id);
        RejectLinks(root);
        return root;
    }

    /// <summary>
    /// Checks a play binding before it is stored or reused. A Host is required and is checked by
    /// CheckCaptureHostSession. The five ids must each be 32 characters and match IdPattern.
    /// Host.SnapshotSha256 must be 64 characters, the length of a hex SHA-256; a null hash also
    /// fails, since null?.Length is unequal to 64.
    /// </summary>
    private void CheckManagedPlayBinding(string candidateId, CampaignPlaySession binding)
    {
        if (binding?.Host is null)
            throw new InvalidDataException("Managed play requires its original host binding.");
        CheckCaptureHostSession(candidateId, binding.Host);
        foreach (var value in new[] { binding.PlayId, binding.GameId, binding.Host.SessionId,
                                      binding.Host.JoinId, binding.Host.CampaignId })
        {
            if (value is null || value.Length != 32 || !IdPattern.IsMatch(value))
                throw new InvalidDataException("Invalid managed play binding identity.");
        }
        if (binding.Host.SnapshotSha256?.Length != 64)
            throw new InvalidDataException("Invalid managed play snapshot hash.");
    }

    /// <summary>
    /// Cold preparation under the launch lease: a null live nonce makes a fresh nonce and calls
    /// _requireClosed before the move.
    /// </summary>
    public JsonElement PrepareManagedCampaignSession(string campaignId, CampaignPlaySession binding)
    {
        using var _ = AcquireLaunchLease();
        return PrepareManagedCampaignSessionUnderLease(campaignId, binding, null);
    }

    private JsonElement PrepareManagedCampaignSessionUnderLease(
        string campaignId, CampaignPlaySession binding, string? liveNonce)
    {
        // The campaign is fully re-verified and its character source required before the binding
        // is checked against the campaign's candidate.
        var campaign = GetManagedCampaign(campaignId);
        RequireManagedCharacterSource(campaign);
        var candidateId = CaptureJson.String(campaign, "CandidateId");
        CheckManagedPlayBinding(candidateId, binding);
        var destination = ManagedSessionDirectory(binding.PlayId);
        // A retry with the same PlayId returns the prepared session only if it is for this
        // campaign and its stored Binding matches this binding once serialized; a different
        // binding for the same PlayId fails the comparison.
        if (Directory.Exists(destination))
        {
            var existing = GetPreparedManagedCampaignSession(binding.PlayId);
            CaptureJson.Text(existing, "CampaignId", campaignId);
            CampaignColdComparison.Same(existing.GetProperty("Binding"),
                JsonSerializer.SerializeToElement(binding), "managed play retry binding");
            return existing;
        }
        if (File.Exists(destination))
            throw new IOException("Managed session directory is occupied by a file.");
        // campaign.json is read as raw bytes and compared with the verified campaign, so the copy
        // placed in the session is that exact file and CampaignSha256 hashes those bytes.
        var campaignPacket = ReadManagedArtifact(Path.Combine(
            ManagedCampaignDirectory(campaignId), "campaign.json"));
        CampaignColdComparison.Same(campaignPacket.Value, campaign, "managed session campaign source");
        var temporary = Path.Combine(CampaignSessionsDirectory,
            ".prepare-" + binding.PlayId + "-" + Guid.NewGuid().ToString("N"));
        RejectLinks(temporary);
        Directory.CreateDirectory(temporary);
        // Only the campaign's save set is copied, not template, and the copy must hash to the
        // campaign's Files.
        var files = campaign.GetProperty("Files").EnumerateObject()
            .ToDictionary(entry => entry.Name, entry => CaptureJson.String(entry.Value, "Sha256"));
        if (!SameHashes(CopyVerifiedSet(
                Path.Combine(ManagedCampaignDirectory(campaignId), "save"),
                Path.Combine(temporary, "save")), files))
            throw new InvalidDataException("Campaign changed while preparing its session.");
        using (var output = new FileStream(Path.Combine(temporary, "campaign.json"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            output.Write(campaignPacket.Bytes);
            output.Flush(true);
        }
        // Thirteen properties, the exact count CheckManagedSessionSource demands. Mount is built
        // from the final destination, not the staging folder, so the record is correct after the
        // move. NativeUnit 0 and Checkpoint 4 are fixed values the check requires.
        var session = JsonSerializer.SerializeToElement(new
        {
            Schema = 1,
            State = "prepared",
            Id = binding.PlayId,
            Nonce = liveNonce ?? Guid.NewGuid().ToString("N"),
            CampaignId = campaignId,
            GuestProfileId = CaptureJson.String(campaign, "GuestProfileId"),
            CreatedUtc = DateTime.UtcNow.ToString("O"),
            Binding = binding,
            CampaignSha256 = Convert.ToHexString(SHA256.HashData(campaignPacket.Bytes)),
            Mount = GameMount.ForGame(Path.Combine(destination, "save")),
            NativeUnit = 0,
            Checkpoint = 4,
            Files = campaign.GetProperty("Files")
        });
        WriteAtomic(Path.Combine(temporary, "session.json"), session);
        // Checking the staged folder works because CheckManagedSessionSource builds the expected
        // Mount from the id, not from the folder it reads.
        CheckPreparedManagedSession(temporary, binding.PlayId);
        if (liveNonce is null)
            _requireClosed();
        MovePreparedDirectory(temporary, destination);
        return session;
    }

    public JsonElement GetPreparedManagedCampaignSession(string id) =>
        CheckPreparedManagedSession(ManagedSessionDirectory(id), id);

    /// <summary>
    /// A prepared session is valid only before its first attempt. Any launch, claim, completion or
    /// failure file, or a folder under one of those names, throws. After that, the save copy must
    /// still match the session's Files in hash and length.
    /// </summary>
    private JsonElement CheckPreparedManagedSession(string directory, string id)
    {
        var session = CheckManagedSessionSource(directory, id);
        RequireManagedCharacterSource(ReadManagedArtifact(Path.Combine(directory, "campaign.json")).Value);
        var files = session.GetProperty("Files");
        foreach (var name in new[] { "launch.json", "claim.json", "completion.json", "failure.json" })
        {
            var path = Path.Combine(directory, name);
            RejectLinks(path);
            if (File.Exists(path) || Directory.Exists(path))
                throw new InvalidOperationException("This managed session was already attempted; prepare a fresh host join.");
        }
        var hashes = ReadVerifiedHashes(Path.Combine(directory, "save"));
        RequireUnitZero(hashes);
        foreach (var name in UnitZeroFiles)
        {
            RequireHash(hashes[name], CaptureJson.String(files.GetProperty(name), "Sha256"));
            CaptureJson.Number(files.GetProperty(name), "Bytes",
                new FileInfo(Path.Combine(directory, "save", name)).Length);
        }
        return session;
    }

    /// <summary>
    /// Checks session.json field by field. The campaign it names is re-verified. The stored
    /// campaign.json copy must match by hash and by content, and the session's Files must equal the
    /// campaign's.
    /// </summary>
    private JsonElement CheckManagedSessionSource(string directory, string id)
    {
        var session = ReadManagedArtifact(Path.Combine(directory, "session.json")).Value;
        CaptureJson.Number(session, "Schema", 1);
        CaptureJson.Text(session, "State", "prepared");
        CaptureJson.Text(session, "Id", id);
        var nonce = CaptureJson.String(session, "Nonce");
        if (nonce.Length != 32 || !IdPattern.IsMatch(nonce))
            throw new InvalidDataException("Invalid managed session nonce.");
        var campaignId = CaptureJson.String(session, "CampaignId");
        var campaign = GetManagedCampaign(campaignId);
        CaptureJson.Text(session, "GuestProfileId", CaptureJson.String(campaign, "GuestProfileId"));
        var bindingElement = CaptureJson.Member(session, "Binding", JsonValueKind.Object);
        // The stored Binding must survive a round trip through CampaignPlaySession unchanged and
        // pass the play-binding checks, and its PlayId must equal the session id.
        var binding = JsonSerializer.Deserialize<CampaignPlaySession>(bindingElement)!;
        CheckManagedPlayBinding(CaptureJson.String(campaign, "CandidateId"), binding);
        CampaignColdComparison.Same(bindingElement, JsonSerializer.SerializeToElement(binding),
            "managed play binding");
        if (binding.PlayId != id)
            throw new InvalidDataException("Managed session differs from its play attempt.");
        if (!DateTime.TryParseExact(CaptureJson.String(session, "CreatedUtc"), "O",
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
            throw new InvalidDataException("Invalid managed session creation time.");
        var sessionRoot = ManagedSessionDirectory(id);
        CheckHistoricalMount(session, "Mount", GameMount.ForGame(
            Path.Combine(sessionRoot, "save")), Path.Combine(directory, "session.json"));
        CaptureJson.Number(session, "NativeUnit", 0);
        CaptureJson.Number(session, "Checkpoint", 4);
        // 13 counts Schema, State, Id, Nonce, CampaignId, GuestProfileId, CreatedUtc, Binding,
        // CampaignSha256, Mount, NativeUnit, Checkpoint and Files; any extra property throws.
        if (session.EnumerateObject().Count() != 13)
            throw new InvalidDataException("Managed session differs from the supported preparation contract.");
        var campaignPacket = ReadManagedArtifact(Path.Combine(directory, "campaign.json"));
        RequireHash(CaptureJson.String(session, "CampaignSha256"),
            Convert.ToHexString(SHA256.HashData(campaignPacket.Bytes)));
        CampaignColdComparison.Same(campaignPacket.Value, campaign, "managed session campaign source");
        CampaignColdComparison.Same(CaptureJson.Member(session, "Files", JsonValueKind.Object),
            campaign.GetProperty("Files"), "managed session source files");
        return session;
    }

    public string CharacterCheckpointsDirectory =>
        InternalStorageDirectory("character_checkpoints");

    /// <summary>
    /// All of a guest's checkpoints share one folder, named by the 32-character guest id.
    /// </summary>
    private string CharacterCheckpointDirectory(string guestId)
    {
        if (guestId is null || guestId.Length != 32 || !IdPattern.IsMatch(guestId))
            throw new InvalidDataException("Invalid personal checkpoint character.");
        var root = Path.Combine(CharacterCheckpointsDirectory, guestId);
        RejectLinks(root);
        return root;
    }

    /// <summary>
    /// ManagedSessionDirectory is called only for its 32-character id rule, since a checkpoint
    /// shares its id with a play session; the manifest is stored as &lt;id&gt;.json in the guest's
    /// folder.
    /// </summary>
    private string CharacterCheckpointPath(string guestId, string id)
    {
        ManagedSessionDirectory(id);
        var path = Path.Combine(CharacterCheckpointDirectory(guestId), id + ".json");
        RejectLinks(path);
        return path;
    }

    private static Dictionary<string, string> CheckpointHashes(JsonElement files) =>
        files.EnumerateObject().ToDictionary(
            file => file.Name,
            file => CaptureJson.String(file.Value, "Sha256"));

    /// <summary>
    /// Follows the guest's latest.json pointer to the newest checkpoint and fully checks it. No
    /// pointer file means no checkpoint yet and gives null, while a folder in its place throws. The
    /// pointer must have exactly four members and its ManifestSha256 must equal the hash of the
    /// manifest bytes. RequireNoOwnedPublication runs both before and after the reads.
    /// </summary>
    public JsonElement? GetLatestCharacterCheckpoint(string guestId)
    {
        RequireNoOwnedPublication();
        var latest = Path.Combine(CharacterCheckpointDirectory(guestId), "latest.json");
        RejectLinks(latest);
        if (!File.Exists(latest))
        {
            if (Directory.Exists(latest))
                throw new InvalidDataException("Personal checkpoint pointer is occupied.");
            return null;
        }
        var pointer = ReadManagedArtifact(latest).Value;
        CaptureJson.Number(pointer, "Schema", 1);
        CaptureJson.Text(pointer, "GuestProfileId", guestId);
        if (pointer.EnumerateObject().Count() != 4)
            throw new InvalidDataException("Unsupported personal checkpoint pointer.");
        var id = CaptureJson.String(pointer, "Id");
        var manifest = ReadManagedArtifact(CharacterCheckpointPath(guestId, id));
        RequireHash(CaptureJson.String(pointer, "ManifestSha256"),
            Convert.ToHexString(SHA256.HashData(manifest.Bytes)));
        CheckCharacterCheckpoint(manifest.Value, guestId, id);
        RequireNoOwnedPublication();
        return manifest.Value;
    }

    /// <summary>
    /// Tells the two manifest shapes apart by Schema and member count. Schema 1 with no Kind and 13
    /// members is a managed-session checkpoint, giving false. Schema 2 with 14 members and the
    /// owned Kind gives true. Anything else, such as schema 1 carrying a Kind, throws.
    /// </summary>
    private static bool IsOwnedCharacterCheckpoint(JsonElement manifest)
    {
        var schema = CaptureJson.Integer(manifest, "Schema");
        if (schema == 1 && !manifest.TryGetProperty("Kind", out _) &&
            manifest.EnumerateObject().Count() == 13)
            return false;
        if (schema == 2 && manifest.EnumerateObject().Count() == 14)
        {
            CaptureJson.Text(manifest, "Kind", "dd2gether.owned-character-checkpoint");
            return true;
        }
        throw new InvalidDataException("Unsupported personal checkpoint record.");
    }

    /// <summary>
    /// Locates a checkpoint's character files under the owned or managed session folder of its id.
    /// If that folder holds saved-files.json, the retained save folder it describes is used.
    /// Otherwise the files are in checkpoint/save for owned checkpoints and personal/save for
    /// managed ones.
    /// </summary>
    private string CharacterSaveDirectory(JsonElement checkpoint)
    {
        var id = CaptureJson.String(checkpoint, "Id");
        var owned = IsOwnedCharacterCheckpoint(checkpoint);
        var root = owned ? OwnedCampaignSessionDirectory(id) : ManagedSessionDirectory(id);
        var retained = Path.Combine(root, "saved-files.json");
        return File.Exists(retained)
            ? RetainedCampaignSaveDirectory(root, owned, ReadManagedArtifact(retained).Value)
            : Path.Combine(root, owned ? "checkpoint" : "personal", "save");
    }

    /// <summary>
    /// Verifies a manifest against the closed campaign checkpoint it records, read from disk unless
    /// the caller passes captured. Owned and managed checkpoints keep the same facts in different
    /// places. The guest id is the request's CharacterId or GuestProfileId, and the campaign id
    /// sits in Binding or on the request. The guest Steam id is Binding.OwnerSteamId or
    /// Binding.Host.GuestSteamId. requirePublication matters only for owned checkpoints.
    /// </summary>
    private void CheckCharacterCheckpoint(
        JsonElement manifest, string guestId, string id, bool requirePublication = true,
        ClosedCampaignCheckpoint? captured = null)
    {
        var owned = IsOwnedCharacterCheckpoint(manifest);
        CaptureJson.Text(manifest, "State", "personal_checkpoint");
        CaptureJson.Text(manifest, "Id", id);
        CaptureJson.Text(manifest, "GuestProfileId", guestId);
        CampaignCheckpointBundle.Timestamp(CaptureJson.String(manifest, "CreatedUtc"));
        var closed = captured ?? (owned
            ? ReadClosedOwnedCampaignCheckpoint(id)
            : ReadClosedCampaignCheckpoint(id));
        var request = closed.Request;
        CaptureJson.Text(request, owned ? "CharacterId" : "GuestProfileId", guestId);
        CaptureJson.Text(manifest, "Nonce", CaptureJson.String(request, "Nonce"));
        CaptureJson.Text(manifest, "CampaignId",
            CaptureJson.String(owned ? request.GetProperty("Binding") : request, "CampaignId"));
        CaptureJson.Text(manifest, "GuestSteamId", owned
            ? CaptureJson.String(request.GetProperty("Binding"), "OwnerSteamId")
            : CaptureJson.String(request.GetProperty("Binding").GetProperty("Host"), "GuestSteamId"));
        CampaignColdComparison.Same(manifest.GetProperty("Files"), closed.Files, "published personal files");
        CampaignColdComparison.Same(manifest.GetProperty("Artifacts"),
            JsonSerializer.SerializeToElement(closed.Artifacts), "published personal evidence");
        // A checkpoint's honest source is the campaign that requested it;
        // never reconstruct that source from mutable Steam-scoped storage.
        var campaign = owned
            ? request
            : ReadManagedArtifact(Path.Combine(
                ManagedSessionDirectory(id), "campaign.json")).Value;
        // SourceHashes must equal the adoption's GuestHashes, and the predecessor must be the one
        // recorded at adoption, so the first checkpoint of a campaign continues the character that
        // was adopted.
        var adoption = GetCampaignAdoption(CaptureJson.String(campaign, "CandidateId"));
        CampaignColdComparison.Same(manifest.GetProperty("SourceHashes"),
            JsonSerializer.SerializeToElement(adoption.GuestHashes), "personal source character");
        if (manifest.GetProperty("PreviousId").GetString() != adoption.GuestPersonalCheckpointId ||
            manifest.GetProperty("PreviousSha256").GetString() != adoption.GuestPersonalCheckpointSha256)
            throw new InvalidDataException("Personal checkpoint changed its adopted character predecessor.");
        CheckCharacterPredecessor(manifest, guestId);
        if (owned && requirePublication)
            RequireOwnedPublicationCompleted(id, manifest, closed);
    }

    /// <summary>
    /// Checks one link of the chain. A null PreviousId must come with a null PreviousSha256 and
    /// ends the chain. Otherwise the predecessor may not be the checkpoint itself, its manifest
    /// bytes must hash to PreviousSha256, and it must carry that id and this guest. Its Files
    /// hashes must also equal this manifest's SourceHashes. The predecessor's own predecessor is
    /// not followed here.
    /// </summary>
    private void CheckCharacterPredecessor(JsonElement manifest, string guestId)
    {
        var previousId = manifest.GetProperty("PreviousId");
        if (previousId.ValueKind == JsonValueKind.Null)
        {
            CaptureJson.Member(manifest, "PreviousSha256", JsonValueKind.Null);
            return;
        }
        var previous = previousId.GetString()!;
        if (previous == CaptureJson.String(manifest, "Id"))
            throw new InvalidDataException("Personal checkpoint refers to itself.");
        var packet = ReadManagedArtifact(CharacterCheckpointPath(guestId, previous));
        RequireHash(CaptureJson.String(manifest, "PreviousSha256"),
            Convert.ToHexString(SHA256.HashData(packet.Bytes)));
        CaptureJson.Text(packet.Value, "Id", previous);
        CaptureJson.Text(packet.Value, "GuestProfileId", guestId);
        if (!SameHashes(JsonSerializer.Deserialize<Dictionary<string, string>>(
                manifest.GetProperty("SourceHashes")),
            CheckpointHashes(packet.Value.GetProperty("Files"))))
            throw new InvalidDataException("Personal checkpoint did not originate from its predecessor.");
    }

    /// <summary>
    /// Finds the folder the guest's current character is read from: the latest checkpoint's save
    /// folder, or the legacy co-op source when there is none. Returns that folder, its verified
    /// unit hashes and the checkpoint, if any.
    /// </summary>
    private (string Root, Dictionary<string, string> Hashes, JsonElement? Checkpoint)
        CurrentCharacterSource(string guestId, string? steamId = null)
    {
        Get(guestId);
        var checkpoint = GetLatestCharacterCheckpoint(guestId);
        // Without a campaign predecessor, the legacy source must name the Steam account being stored.
        var root = checkpoint is null
            ? CoopSourceDirectory(guestId, steamId)
            : CharacterSaveDirectory(checkpoint.Value);
        var hashes = ReadVerifiedHashes(root);
        RequireUnitZero(hashes);
        // The files on disk must still hash to the checkpoint's Files, which catches a change
        // between the checkpoint check and the hash read.
        if (checkpoint is not null && !SameHashes(hashes, CheckpointHashes(
            checkpoint.Value.GetProperty("Files"))))
            throw new InvalidDataException("Latest character source changed while being read.");
        return (root, hashes, checkpoint);
    }

    /// <summary>
    /// Resolves the campaign's adoption through its CandidateId and hands it to the adoption-based
    /// overload.
    /// </summary>
    private void RequireCurrentCharacterSource(JsonElement campaign)
    {
        RequireCurrentCharacterSource(GetCampaignAdoption(CaptureJson.String(campaign, "CandidateId")));
    }
}
