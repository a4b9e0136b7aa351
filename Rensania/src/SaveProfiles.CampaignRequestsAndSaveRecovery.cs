/*
 * Verifies the on-disk artifacts of campaign preparation, play permission and save recovery
 * against each other by SHA-256 and identity fields, and refuses to proceed when anything differs.
 * PrepareCampaignRequest writes the request command under an exclusive lock file.
 * GetPreparedCampaignRequest later walks a chain from that command to its completion receipt and
 * then to the two adoption documents. The Reuse helpers accept objects already loaded by a caller
 * only after re-checking their receipt hashes. Save recovery starts when a marker file is written
 * at the profiles root, and ends when that marker is deleted, after the session is closed, saves
 * are retained and published, and save routing is put back.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rensania;

public sealed partial class SaveProfiles
{
    /// <summary>
    /// Compares the hash of the raw bytes first, then parses them and checks the checkpoint's
    /// State, Id, guest profile and per-file hashes against the job. Any mismatch throws, and
    /// binding and read-back share these rules.
    /// </summary>
    private static void CheckGuestPersonalCheckpoint(CampaignAdoptionJob job, byte[] bytes)
    {
        RequireHash(job.GuestPersonalCheckpointSha256, Convert.ToHexString(SHA256.HashData(bytes)));
        using var document = CaptureJson.Parse(bytes);
        var checkpoint = document.RootElement;
        IsOwnedCharacterCheckpoint(checkpoint);
        CaptureJson.Text(checkpoint, "State", "personal_checkpoint");
        CaptureJson.Text(checkpoint, "Id", job.GuestPersonalCheckpointId!);
        CaptureJson.Text(checkpoint, "GuestProfileId", job.GuestProfileId);
        if (!SameHashes(CheckpointHashes(checkpoint.GetProperty("Files")), job.GuestHashes))
            throw new InvalidDataException("Adoption personal files differ from the retained character checkpoint.");
    }

    /// <summary>
    /// The job's Id and hash are set from these same bytes before the check runs. The hash
    /// comparison therefore passes here, and only the State, profile and file-hash checks can
    /// reject the checkpoint.
    /// </summary>
    private static void BindGuestPersonalCheckpoint(string stage, CampaignAdoptionJob job, byte[] bytes)
    {
        using var document = CaptureJson.Parse(bytes);
        job.GuestPersonalCheckpointId = CaptureJson.String(document.RootElement, "Id");
        job.GuestPersonalCheckpointSha256 = Convert.ToHexString(SHA256.HashData(bytes));
        CheckGuestPersonalCheckpoint(job, bytes);
        string path = Path.Combine(stage, "sources", "guest-personal.json");
        RejectLinks(path);
        // CreateNew makes a second bind fail if the file already exists, instead of overwriting
        // it. Flush(true) pushes the bytes to disk before the method returns.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        output.Write(bytes);
        output.Flush(true);
    }

    /// <summary>
    /// Returns null only when the job has no bound checkpoint and nothing exists at the path. A
    /// file or directory there without a binding is treated as corrupt data. A bound checkpoint is
    /// reread and re-verified against the job's hash.
    /// </summary>
    private static byte[]? ReadBoundGuestPersonalCheckpoint(string directory, CampaignAdoptionJob job)
    {
        string path = Path.Combine(directory, "sources", "guest-personal.json");
        RejectLinks(path);
        if (job.GuestPersonalCheckpointId == null)
        {
            if (File.Exists(path) || Directory.Exists(path))
                throw new InvalidDataException("Adoption contains an unbound personal checkpoint.");
            return null;
        }
        var (bytes, _) = ReadManagedArtifact(path);
        CheckGuestPersonalCheckpoint(job, bytes);
        return bytes;
    }

    /// <summary>
    /// Checks that the prepared session still matches session.json and that no permit evidence
    /// exists yet. It then writes play-publisher.json, which ties the session Id and Nonce to the
    /// SHA-256 of the exact session.json bytes that were read. Save recovery later rehashes that
    /// publisher file.
    /// </summary>
    public CampaignPlayPermitWriter CreateManagedCampaignPlayPermitWriter(string id)
    {
        var request = GetPreparedManagedCampaignSession(id);
        var session = request.GetProperty("Binding").Deserialize<CampaignPlaySession>()!;
        string directory = ManagedSessionDirectory(id);
        string requestPath = Path.Combine(directory, "session.json");
        var original = ReadManagedArtifact(requestPath);
        CampaignColdComparison.Same(original.Value, request, "play publisher session");
        string publisherPath = Path.Combine(directory, "play-publisher.json");
        RejectLinks(publisherPath);
        // The permit and its backup are both checked, so either one alone blocks a new writer.
        foreach (string retained in new[] { "play-permit.json", "play-permit-backup.json" })
        {
            string path = Path.Combine(directory, retained);
            RejectLinks(path);
            if (File.Exists(path) || Directory.Exists(path))
                throw new InvalidOperationException("This session already contains play permission evidence.");
        }
        var publisherBytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1,
            Id = id,
            Nonce = CaptureJson.String(request, "Nonce"),
            SessionSha256 = Convert.ToHexString(SHA256.HashData(original.Bytes)),
        }, Json);
        // CreateNew also stops a second writer for the same session once the publisher file
        // exists.
        using (var output = new FileStream(publisherPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            output.Write(publisherBytes);
            output.Flush(true);
        }
        // Every callback from the writer is forwarded to AlterManagedSession with this session's
        // id.
        return new(directory, session, (sequence, active, issued, expires, requireCurrent) =>
            AlterManagedSession(id, sequence, active, issued, expires, requireCurrent));
    }

    /// <summary>
    /// With no object supplied, the sources are loaded fresh. A supplied object must belong to the
    /// same candidate, and its completion receipt must still hash to the value it carries, with no
    /// failure marker present.
    /// </summary>
    private CampaignCapturedSources ReuseCapturedSources(string candidateId, CampaignCapturedSources? captured)
    {
        if (captured == null)
            return GetCapturedCampaignSources(candidateId);
        if (captured.CandidateId != candidateId)
            throw new InvalidDataException("Captured inputs belong to another campaign attempt.");
        CheckPreparationReceipt(candidateId, "completion.json", "failure.json",
            captured.CompletionSha256);
        return captured;
    }

    /// <summary>
    /// Also requires the request's nonce to equal the capture's nonce, so a request planned for an
    /// earlier capture of the same candidate is rejected.
    /// </summary>
    private CampaignPreparedRequest ReusePreparedRequest(string candidateId,
        CampaignCapturedSources captured, CampaignPreparedRequest? request)
    {
        if (request == null)
            return GetPreparedCampaignRequest(candidateId, captured);
        if (request.CandidateId != candidateId
            || request.Request.GetProperty("nonce").GetString() != captured.Nonce)
        {
            throw new InvalidDataException("Prepared inputs belong to another campaign attempt.");
        }
        CheckPreparationReceipt(candidateId, "request-completion.json", "request-failure.json",
            request.CompletionSha256);
        return request;
    }

    /// <summary>
    /// The failure marker is checked before the receipt, so a recorded failure wins even when the
    /// receipt is intact. The receipt must be 2 to 65,536 bytes long: a 1-byte or 70,000-byte file
    /// throws before it is hashed.
    /// </summary>
    private void CheckPreparationReceipt(string candidateId, string name, string failure, string expectedHash)
    {
        string capture = Path.Combine(ProfileDirectory(candidateId), "capture");
        string failurePath = Path.Combine(capture, failure);
        RejectLinks(failurePath);
        if (File.Exists(failurePath) || Directory.Exists(failurePath))
            throw new InvalidOperationException("Campaign preparation recorded a failure: " + failure);
        string path = Path.Combine(capture, name);
        RejectLinks(path);
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length is < 2 or > 64 * 1024)
            throw new InvalidDataException("Campaign preparation receipt exceeds bounds.");
        var bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes);
        RequireHash(Convert.ToHexString(SHA256.HashData(bytes)), expectedHash);
    }

    /// <summary>
    /// The ownership policy is validated before any file is touched. The FileShare.None handle on
    /// request.lock keeps the lock file held until the method returns, so a second preparer fails
    /// to open it in the meantime.
    /// </summary>
    public JsonElement PrepareCampaignRequest(string candidateId,
        IReadOnlyDictionary<string, string> keyOwnership,
        string? expectedCaptureSha256 = null,
        CampaignCapturedSources? captured = null)
    {
        var decisions = CheckCampaignOwnership(keyOwnership);
        captured = ReuseCapturedSources(candidateId, captured);
        string directory = Path.Combine(ProfileDirectory(candidateId), "capture");
        string leasePath = Path.Combine(directory, "request.lock");
        RejectLinks(leasePath);
        using var lease = new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        RequireCapturePlanningSession(captured, directory);
        // Any leftover planning artifact, including a recorded failure, blocks a new attempt. A
        // fresh job must be recovered instead.
        foreach (string name in new[] { "request-command.json", "adoption-request.json",
            "adoption-review.json", "request-completion.json", "request-failure.json" })
        {
            string path = Path.Combine(directory, name);
            RejectLinks(path);
            if (File.Exists(path) || Directory.Exists(path))
                throw new InvalidOperationException(
                    "Campaign planning already has an attempt. Recover a fresh job before retrying.");
        }
        // The receipt and session are rechecked after the artifact scan while the lock is held, so
        // the command is written against state verified under the lock. Here captured is non-null,
        // so only the check path runs.
        ReuseCapturedSources(candidateId, captured);
        RequireCapturePlanningSession(captured, directory);
        // Lets a caller pin the exact capture completion it reviewed. A different hash throws
        // before anything is written.
        if (expectedCaptureSha256 != null)
            RequireHash(expectedCaptureSha256, captured.CompletionSha256);
        // The Id is a new GUID in "N" format, 32 hex digits without hyphens. Sources keep the
        // captured order because GetPreparedCampaignRequest compares them index by index.
        var command = JsonSerializer.SerializeToElement(new
        {
            Schema = 1,
            State = "prepared",
            Id = Guid.NewGuid().ToString("N"),
            CandidateId = captured.CandidateId,
            CaptureId = captured.CaptureId,
            JobId = captured.JobId,
            Nonce = captured.Nonce,
            CompletionSha256 = captured.CompletionSha256,
            KeyOwnership = decisions,
            Sources = captured.Sources.Select(source => new
            {
                File = source.File,
                SourceId = source.SourceId,
                Sha256 = source.Sha256,
                Bytes = source.Bytes,
            }),
        });
        // Only the command is written here. The completion receipt and the two adoption documents
        // that GetPreparedCampaignRequest reads are not produced by this method.
        WriteAtomic(Path.Combine(directory, "request-command.json"), command);
        return command;
    }

    /// <summary>
    /// Follows a hash chain: the command must match the capture, the receipt must name the command
    /// by Id and SHA-256, and the receipt's two artifact entries must match the adoption files'
    /// hashes and sizes. The contents are then checked against the candidate, nonce, ownership and
    /// captured domains. Every file is opened with FileShare.Read and held until the end, so other
    /// handles cannot open them for writing while the checks run.
    /// </summary>
    public CampaignPreparedRequest GetPreparedCampaignRequest(string candidateId,
        CampaignCapturedSources? captured = null)
    {
        captured = ReuseCapturedSources(candidateId, captured);
        string directory = Path.Combine(ProfileDirectory(candidateId), "capture");
        var handles = new List<FileStream>();
        // Each artifact must be between 2 bytes and its limit: 256 KiB for the command, 64 KiB for
        // the receipt and 64 MiB for each adoption document.
        byte[] Read(string name, int limit)
        {
            string path = Path.Combine(directory, name);
            RejectLinks(path);
            var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            handles.Add(input);
            if (input.Length < 2 || input.Length > limit)
                throw new InvalidDataException("Campaign request artifact exceeds bounds: " + name);
            var bytes = new byte[checked((int)input.Length)];
            input.ReadExactly(bytes);
            return bytes;
        }
        // Called at the start and again just before returning, so a failure recorded while the
        // checks run still rejects the result.
        void NoFailure()
        {
            string failurePath = Path.Combine(directory, "request-failure.json");
            RejectLinks(failurePath);
            if (File.Exists(failurePath) || Directory.Exists(failurePath))
                throw new InvalidDataException("Campaign request planning failed. Recover a fresh job.");
        }
        try
        {
            NoFailure();
            var commandBytes = Read("request-command.json", 256 * 1024);
            using var parsedCommand = CaptureJson.Parse(commandBytes);
            var command = parsedCommand.RootElement;
            CheckCampaignRequestIdentity(command, captured);
            CaptureJson.Text(command, "State", "prepared");
            string id = CaptureJson.String(command, "Id");
            if (!IdPattern.IsMatch(id)) throw new InvalidDataException("Invalid campaign request ID.");
            var keyOwnership = CaptureJson.Member(command, "KeyOwnership",
                JsonValueKind.Object);
            // Re-applies the dispatch rules to the stored policy. A null value becomes a null
            // string, which fails the host/guest check.
            CheckCampaignOwnership(keyOwnership.EnumerateObject().ToDictionary(item => item.Name,
                item => item.Value.GetString()!));
            var sources = CaptureJson.Member(command, "Sources", JsonValueKind.Array);
            // Source witnesses must equal the captured sources in count, and at each position in
            // file, id, hash and byte size.
            if (sources.GetArrayLength() != captured.Sources.Count)
                throw new InvalidDataException("Campaign command has incomplete source witnesses.");
            for (int index = 0; index < captured.Sources.Count; index++)
            {
                var source = captured.Sources[index];
                CaptureJson.Text(sources[index], nameof(CampaignCapturedSource.File), source.File);
                CaptureJson.Text(sources[index], nameof(CampaignCapturedSource.SourceId), source.SourceId);
                RequireHash(CaptureJson.String(sources[index], nameof(CampaignCapturedSource.Sha256)),
                    source.Sha256);
                CaptureJson.Number(sources[index], nameof(CampaignCapturedSource.Bytes), source.Bytes);
            }
            var artifactBytes = Read("request-completion.json", 64 * 1024);
            using var receipt = CaptureJson.Parse(artifactBytes);
            var artifact = receipt.RootElement;
            CheckCampaignRequestIdentity(artifact, captured);
            CaptureJson.Text(artifact, "State", "planned");
            CaptureJson.Text(artifact, "CommandId", id);
            RequireHash(CaptureJson.String(artifact, "CommandSha256"), Convert.ToHexString(SHA256.HashData(commandBytes)));
            var artifacts = CaptureJson.Member(artifact, "Artifacts", JsonValueKind.Array);
            // Exactly two entries, at fixed positions: the adoption request first, the review
            // second.
            if (artifacts.GetArrayLength() != 2)
                throw new InvalidDataException("Campaign plan is incomplete.");
            var documents = new List<JsonDocument>();
            try
            {
                string? requestHash = null;
                string[] names = { "adoption-request.json", "adoption-review.json" };
                for (int index = 0; index < names.Length; index++)
                {
                    CaptureJson.Text(artifacts[index], "File", names[index]);
                    var bytes = Read(names[index], 64 * 1024 * 1024);
                    string hash = Convert.ToHexString(SHA256.HashData(bytes));
                    RequireHash(CaptureJson.String(artifacts[index], "Sha256"), hash);
                    CaptureJson.Number(artifacts[index], "Bytes", bytes.Length);
                    documents.Add(CaptureJson.Parse(bytes));
                    // The request's hash is kept for the returned object, and the review's hash is
                    // only checked.
                    if (index == 0) requestHash = hash;
                }
                var request = documents[0].RootElement;
                var review = documents[1].RootElement;
                CaptureJson.Text(request, "profile_id", candidateId);
                CaptureJson.Text(request, "nonce", captured.Nonce);
                CaptureJson.Number(request, "checkpoint", 4);
                CaptureJson.Text(request.GetProperty("character"), "profile_id", candidateId);
                CaptureJson.Text(request.GetProperty("character"), "nonce", captured.Nonce);
                // A null planned ownership is allowed. Otherwise each planned entry must appear in
                // the dispatched policy with the same value, but policy entries may be absent from
                // the plan. For example, policy {"12":"host","40":"guest"} accepts a plan of
                // {"12":"host"} and rejects {"12":"guest"}.
                var plannedOwnership = request.GetProperty("character").GetProperty("key_ownership");
                if (plannedOwnership.ValueKind != JsonValueKind.Null)
                {
                    if (plannedOwnership.ValueKind != JsonValueKind.Object)
                        throw new InvalidDataException("Planned ownership decisions must be an object.");
                    foreach (var item in plannedOwnership.EnumerateObject())
                        if (!keyOwnership.TryGetProperty(item.Name, out var expected)
                            || item.Value.ValueKind != JsonValueKind.String
                            || item.Value.GetString() != expected.GetString())
                            throw new InvalidDataException("Planned item ownership differs from the dispatched policy.");
                }
                // The review must repeat the planned ownership exactly, compared as parsed JSON
                // trees rather than raw text.
                var reviewedOwnership = review.GetProperty("inventory").GetProperty("key_ownership");
                if (!JsonNode.DeepEquals(JsonNode.Parse(plannedOwnership.GetRawText()),
                    JsonNode.Parse(reviewedOwnership.GetRawText())))
                    throw new InvalidDataException("Reviewed ownership differs from the generated request.");
                // Maps the four planned domains to captured sources by position 0 to 3, each
                // taking the named network or system member of its payload. This requires at least
                // four sources in that order.
                foreach (var (name, index, domain) in new[] {
                    ("network_expected", 0, "network"),
                    ("network_guest", 1, "network"),
                    ("system_expected", 2, "system"),
                    ("system_host", 3, "system")})
                {
                    var reviewed = CaptureJson.Member(request, name, JsonValueKind.Object);
                    var expected = captured.Sources[index].Payload.GetProperty(domain);
                    if (!JsonNode.DeepEquals(JsonNode.Parse(reviewed.GetRawText()), JsonNode.Parse(expected.GetRawText())))
                        throw new InvalidDataException("Planned domain differs from its captured source: " + name);
                }
                CaptureJson.Text(review, "kind", "dd2gether.campaign-request-review");
                CaptureJson.Number(review, "schema", 1);
                CaptureJson.Text(review, "candidate_id", candidateId);
                CaptureJson.Text(review, "capture_id", captured.CaptureId);
                CaptureJson.Text(review, "job_id", captured.JobId);
                CaptureJson.Text(review, "nonce", captured.Nonce);
                RequireHash(CaptureJson.String(review, "completion_sha256"), captured.CompletionSha256);
                // The review must still carry a literal false here.
                CaptureJson.Member(review, "ready_for_campaign_adoption", JsonValueKind.False);
                // Rereads the capture's completion receipt at the end, so a capture changed during
                // the checks is caught.
                RequireHash(ReuseCapturedSources(candidateId, captured).CompletionSha256,
                    captured.CompletionSha256);
                NoFailure();
                // The returned completion hash is the value ReusePreparedRequest later compares
                // against the receipt on disk.
                return new(id, candidateId, requestHash!, request, review,
                    Convert.ToHexString(SHA256.HashData(artifactBytes)));
            }
            finally { foreach (var item in documents) item.Dispose(); }
        }
        finally { foreach (var item in handles) item.Dispose(); }
    }

    /// <summary>
    /// Allows at most 4350 entries. Keys must be positive decimal integers in canonical form, and
    /// values must be exactly "host" or "guest". NumberStyles.None rejects signs and whitespace,
    /// and the round-trip rejects leading zeros: "007" parses to 7, formats as "7" and fails, while
    /// "0" fails the positive check. The result is ordinal-sorted, so "10" comes before "9".
    /// </summary>
    private static SortedDictionary<string, string> CheckCampaignOwnership(
        IReadOnlyDictionary<string, string> policy)
    {
        if (policy == null || policy.Count > 4350)
            throw new InvalidDataException("Invalid campaign item ownership policy.");
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in policy)
        {
            bool invalid = !int.TryParse(item.Key, NumberStyles.None,
                CultureInfo.InvariantCulture, out int key) || key <= 0
                || key.ToString(CultureInfo.InvariantCulture) != item.Key
                || item.Value is not ("host" or "guest");
            if (invalid) throw new InvalidDataException(
                "Campaign items require canonical IDs and explicit host/guest ownership.");
            result.Add(item.Key, item.Value);
        }
        return result;
    }

    /// <summary>
    /// The active session file must be at most 64 KiB, in capture mode with schema 1. It must name
    /// this capture's profile, capture, job and nonce, with the mount derived from the capture
    /// directory's save folder.
    /// </summary>
    private void RequireCapturePlanningSession(CampaignCapturedSources captured, string directory)
    {
        RejectLinks(SessionFile);
        using var input = new FileStream(SessionFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length > 64 * 1024)
            throw new InvalidDataException("Capture session exceeds bounds.");
        var bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes);
        using var document = CaptureJson.Parse(bytes);
        var session = document.RootElement;
        CaptureJson.Number(session, "schema", 1);
        CaptureJson.Text(session, "mode", "capture");
        CaptureJson.Text(session, "profile_id", captured.CandidateId);
        CaptureJson.Text(session, "capture_id", captured.CaptureId);
        CaptureJson.Text(session, "job_id", captured.JobId);
        CaptureJson.Text(session, "nonce", captured.Nonce);
        CaptureJson.Text(session, "mount", GameMount.ForGame(Path.Combine(directory, "save")));
    }

    /// <summary>
    /// Shared by the command and the completion receipt, so both carry the same capture identity.
    /// </summary>
    private static void CheckCampaignRequestIdentity(JsonElement value, CampaignCapturedSources captured)
    {
        CaptureJson.Number(value, "Schema", 1);
        CaptureJson.Text(value, "CandidateId", captured.CandidateId);
        CaptureJson.Text(value, "CaptureId", captured.CaptureId);
        CaptureJson.Text(value, "JobId", captured.JobId);
        CaptureJson.Text(value, "Nonce", captured.Nonce);
        RequireHash(CaptureJson.String(value, "CompletionSha256"),
            captured.CompletionSha256);
    }

    /// <summary>
    /// Case-insensitive, so upper-case output of Convert.ToHexString matches a recorded lower-case
    /// hash. The comparison is symmetric, so the argument order does not matter.
    /// </summary>
    private static void RequireHash(string actual, string expected)
    {
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Campaign request fingerprint differs from verified sources.");
    }

    /// <summary>
    /// The file's existence alone is what marks a recovery as pending.
    /// </summary>
    private string CampaignSaveRecoveryPath =>
        Path.Combine(Root, "campaign-save-recovery.json");

    public bool HasPendingCampaignSaveRecovery => File.Exists(CampaignSaveRecoveryPath);

    /// <summary>
    /// Repeating the call with the same Id and Nonce does nothing. Any other pending recovery
    /// throws and leaves its marker untouched.
    /// </summary>
    internal void BeginCampaignSaveRecovery(CampaignSaveRecovery recovery)
    {
        RejectLinks(CampaignSaveRecoveryPath);
        if (File.Exists(CampaignSaveRecoveryPath))
        {
            var existing = JsonSerializer.Deserialize<CampaignSaveRecovery>(ReadManagedArtifact(CampaignSaveRecoveryPath).Value);
            if (existing!.Id == recovery.Id
                && existing.Nonce == recovery.Nonce)
                return;
            throw new InvalidOperationException(
                "A previous session still needs save recovery. Its files have been preserved.");
        }
        WriteAtomic(CampaignSaveRecoveryPath, recovery);
    }

    /// <summary>
    /// Runs under the launch lease. A missing marker returns quietly, and a marker owned by another
    /// session throws. _requireClosed is invoked before the marker is deleted.
    /// </summary>
    public void CompleteCampaignSaveRecovery(string id)
    {
        using var lease = AcquireLaunchLease();
        if (!File.Exists(CampaignSaveRecoveryPath)) return;
        var recovery = JsonSerializer.Deserialize<CampaignSaveRecovery>(ReadManagedArtifact(CampaignSaveRecoveryPath).Value)!;
        if (recovery.Id != id)
            throw new InvalidOperationException("Another session owns pending save recovery.");
        _requireClosed();
        File.Delete(CampaignSaveRecoveryPath);
    }

    /// <summary>Returns true when character saves were published.</summary>
    public bool RecoverCampaignSaves(string account)
    {
        // With no marker, a pending owned publication is resumed directly and reported as
        // published.
        if (!HasPendingCampaignSaveRecovery && File.Exists(OwnedPublicationPending))
        {
            _requireClosed();
            RecoverOwnedCampaignPublication(account);
            return true;
        }
        return RecoverCampaignSaves(account, (id, owned) => {
            if (owned) PublishOwnedCampaignCheckpoint(id, account); else PublishManagedCharacterCheckpoint(id);
        });
    }

    /// <summary>
    /// Under the lease, it verifies session, launch and publisher files against the marker's
    /// hashes, writes a closure if none exists and retains saved files. It publishes outside the
    /// lease, then restores routing under the lease again. Any throw before the final call leaves
    /// the marker in place, so recovery stays pending.
    /// </summary>
    internal bool RecoverCampaignSaves(string account, Action<string, bool> publish)
    {
        if (!HasPendingCampaignSaveRecovery) return false;
        _requireClosed();
        var recovery = JsonSerializer.Deserialize<CampaignSaveRecovery>(ReadManagedArtifact(CampaignSaveRecoveryPath).Value)!;
        if (recovery.Account != account)
            throw new InvalidOperationException(
                "Sign into the account from the unfinished session to recover its saves.");
        string directory = recovery.Owned
            ? OwnedCampaignSessionDirectory(recovery.Id) : ManagedSessionDirectory(recovery.Id);
        bool saved;
        using (AcquireLaunchLease())
        {
            var session = ReadManagedArtifact(Path.Combine(directory, "session.json"));
            var evidence = ReadManagedArtifact(Path.Combine(directory, "launch.json"));
            RequireHash(recovery.SessionSha256, Convert.ToHexString(SHA256.HashData(session.Bytes)));
            RequireHash(recovery.LaunchSha256, Convert.ToHexString(SHA256.HashData(evidence.Bytes)));
            RequireHash(recovery.PublisherSha256, Convert.ToHexString(SHA256.HashData(ReadManagedArtifact(Path.Combine(directory, "play-publisher.json")).Bytes)));
            CaptureJson.Text(session.Value, "Id", recovery.Id);
            CaptureJson.Text(session.Value, "Nonce", recovery.Nonce);
            string closePath = Path.Combine(directory, "closed.json");
            if (!File.Exists(closePath))
            {
                // The closure records the game as exited with a null exit code and a UTC time in
                // round-trip "O" format. Owned sessions record CharacterId and a Kind, while
                // managed ones record GuestProfileId.
                var closure = JsonSerializer.SerializeToNode(new
                {
                    Schema = 1,
                    State = "closed",
                    Id = recovery.Id,
                    Nonce = recovery.Nonce,
                    SessionSha256 = recovery.SessionSha256,
                    LaunchSha256 = recovery.LaunchSha256,
                    ProcessIdentity = recovery.ProcessIdentity,
                    GameExited = true,
                    ExitCode = (string?)null,
                    ClosedUtc = DateTime.UtcNow.ToString("O"),
                    ContractsUnchanged = true
                });
                closure![recovery.Owned ? "CharacterId" : "GuestProfileId"] =
                    CaptureJson.String(session.Value, recovery.Owned ? "CharacterId" : "GuestProfileId");
                if (recovery.Owned)
                    closure["Kind"] = "dd2gether.owned-session-closure";
                _requireClosed();
                WriteAtomic(closePath, closure);
            }
            // runtime.json means gameplay started, so saves are retained. claim.json without
            // runtime.json throws. With neither file, nothing is retained.
            if (File.Exists(Path.Combine(directory, "runtime.json")))
            {
                RetainSavedCampaignFiles(directory, recovery.Owned);
            }
            else if (File.Exists(Path.Combine(directory, "claim.json")))
                throw new InvalidDataException(
                    "The session started but its gameplay record is missing. Save files are preserved for recovery.");
        }
        // Checked after the lease is released, and publishing then runs without the lease.
        saved = File.Exists(Path.Combine(directory, "saved-files.json"));
        if (saved) publish(recovery.Id, recovery.Owned);
        using (AcquireLaunchLease())
        {
            // Copying saves may be long.  Only restore evidence still belonging
            // to this interrupted launch; never overwrite a later owner.
            var current = ReadManagedRouting();
            // No restore is needed when the current routing equals the routing before launch: both
            // null, byte-equal, or the current routing is the return destination of a capture
            // routing. Otherwise RestoreManagedRouting is tried, and a false result throws. For
            // example, previous null with current null skips the restore, and previous null with
            // current non-null attempts it.
            if (!(current == null
                    ? recovery.PreviousRouting == null
                    : recovery.PreviousRouting != null
                        && (current.SequenceEqual(recovery.PreviousRouting)
                            || IsReturnedCaptureRouting(current, recovery.PreviousRouting)))
                && !RestoreManagedRouting(recovery.Routing, recovery.PreviousRouting))
                throw new InvalidOperationException(
                    "Saved progress was retained, but another operation changed save routing. Recovery remains pending.");
        }
        // Takes the launch lease itself, so it is called only after the lease above has been
        // released.
        CompleteCampaignSaveRecovery(recovery.Id);
        return saved;
    }

    /// <summary>
    /// The previous routing must be capture mode with schema 1, and the current routing must
    /// compare equal to its return destination. A JsonException or InvalidDataException from any
    /// step yields false, while other exceptions propagate.
    /// </summary>
    private static bool IsReturnedCaptureRouting(byte[] current, byte[] previous)
    {
        try
        {
            using var previousDocument = CaptureJson.Parse(previous);
            CaptureJson.Number(previousDocument.RootElement, "schema", 1);
            CaptureJson.Text(previousDocument.RootElement, "mode", "capture");
            var destination = CaptureReturnDestination(previousDocument.RootElement);
            using var currentDocument = CaptureJson.Parse(current);
            CampaignColdComparison.Same(currentDocument.RootElement, destination, "capture return routing");
            return true;
        }
        catch (Exception error) when (error is JsonException or InvalidDataException)
        {
            return false;
        }
    }
}
