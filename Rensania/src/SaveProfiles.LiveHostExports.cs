/*
 * Manages live host checkpoint exports, each kept in its own directory under live_host_exports.
 * PrepareLiveHostCheckpoint writes request.json, and every later step re-reads and re-validates
 * that file through GetLiveHostCheckpointRequest. After that, a permit writer can publish permits,
 * and activation writes a single marker at Root. The claim, completion, failure and copy receipts
 * are only read here. They are chained by SHA-256: each receipt quotes the hash of the request
 * bytes or of an earlier receipt, so altering any artifact breaks the chain.
 * GetCapturedLiveHostCheckpoint verifies a finished capture, and ReadLiveHostCheckpointFailure
 * turns a failure receipt into an exception object for the caller.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Rensania;

public sealed partial class SaveProfiles
{
    /// <summary>
    /// Checks the launcher copy acknowledgement for a captured export and returns the copied.json
    /// root. copied.json must hash to the completion's CopyReceiptSha256. copy-ready.json must hash
    /// to the ReadySha256 that copied.json quotes. Both receipts must name the completion's
    /// request, and copy-ready must also match its claim and GameLoadId. The ready frame must fall
    /// before the capture frame, and the copied file and story data must equal the completion's.
    /// Any mismatch throws.
    /// </summary>
    private JsonElement ReadAcknowledgedHostCopy(
        string id,
        JsonElement completion)
    {
        var directory = LiveHostExportDirectory(id);
        // Receipts are capped at 64 KiB when read.
        var copiedBytes = ReadLiveHostArtifact(
            Path.Combine(directory, "copied.json"), 64 * 1024);
        RequireHash(LiveHostHash(copiedBytes),
            CaptureJson.String(completion, "CopyReceiptSha256"));
        using var copied = CaptureJson.Parse(copiedBytes);
        JsonElement copy = copied.RootElement;
        // This binds to the RequestSha256 quoted by the completion rather than rehashing
        // request.json, so it relies on the completion having been checked against the request
        // first.
        CheckLiveHostReceipt(copy, id, "copied",
            CaptureJson.String(completion, "RequestSha256"));
        var readyBytes = ReadLiveHostArtifact(
            Path.Combine(directory, "copy-ready.json"), 64 * 1024);
        RequireHash(LiveHostHash(readyBytes),
            CaptureJson.String(copy, "ReadySha256"));
        using var ready = CaptureJson.Parse(readyBytes);
        JsonElement receipt = ready.RootElement;
        CheckLiveHostReceipt(receipt, id, "copy_ready",
            CaptureJson.String(completion, "RequestSha256"));
        // copy-ready must cite the same claim receipt as the completion, so a ready receipt from
        // another attempt cannot be reused.
        RequireHash(CaptureJson.String(receipt, "ClaimSha256"),
            CaptureJson.String(completion, "ClaimSha256"));
        CaptureJson.Number(receipt, "GameLoadId",
            CaptureJson.Integer(completion, "GameLoadId"));
        JsonElement trace = completion.GetProperty("Trace");
        CaptureJson.Text(trace, "CopyWorker", "launcher");
        long readyFrame = CaptureJson.Integer(trace, "ReadyFrame");
        // The frame recorded in the ready receipt's own trace must equal the completion trace's
        // ReadyFrame.
        CaptureJson.Number(receipt.GetProperty("Trace"), "Frame", readyFrame);
        // The acknowledgement must land strictly before capture. For example, ReadyFrame 10 with
        // CaptureFrame 12 passes, while ReadyFrame 12 or 0 throws.
        if (readyFrame < 1L ||
            readyFrame >= CaptureJson.Integer(trace, "CaptureFrame"))
            throw new InvalidDataException(
                "Host copy lacks its native acknowledgement frame.");
        CampaignColdComparison.Same(copy.GetProperty("Files"),
            completion.GetProperty("Files"), "host copy files");
        // Story data is compared only when copied.json carries it; without it, no story comparison
        // happens here.
        if (copy.TryGetProperty("Story", out JsonElement story))
            CampaignColdComparison.Same(story,
                completion.GetProperty("Story"), "host copy story");
        // Each unit-zero file's LastWriteUtc string is passed to
        // CampaignCheckpointBundle.Timestamp, and the result is not kept.
        foreach (string fileName in UnitZeroFiles)
            CampaignCheckpointBundle.Timestamp(CaptureJson.String(
                copy.GetProperty("Files").GetProperty(fileName), "LastWriteUtc"));
        // The clone is needed because the copied document is disposed when the method returns.
        return copy.Clone();
    }

    /// <summary>
    /// Builds, but does not throw, the exception that describes a failed export. An interrupted
    /// launcher copy yields LiveHostCheckpointChangedException. A failure without StoryDrift yields
    /// InvalidOperationException carrying the receipt's Error text. A story drift yields
    /// LiveHostStoryChangedException listing the changed surfaces. If the receipts contradict one
    /// another, it throws InvalidDataException instead.
    /// </summary>
    public Exception ReadLiveHostCheckpointFailure(string id)
    {
        JsonElement request = GetLiveHostCheckpointRequest(id);
        string directory = LiveHostExportDirectory(id);
        // The raw request bytes are hashed so that each receipt's quoted request hash is compared
        // byte for byte with the stored file.
        byte[] requestBytes = ReadLiveHostArtifact(
            Path.Combine(directory, "request.json"), 8 * 1024);
        var failureBytes = ReadLiveHostArtifact(
            Path.Combine(directory, "failure.json"), 64 * 1024);
        using var failureDocument = CaptureJson.Parse(failureBytes);
        JsonElement failure = failureDocument.RootElement;
        string requestHash = LiveHostHash(requestBytes);
        CheckLiveHostReceipt(failure, id, "failed", requestHash);
        string message = CaptureJson.String(failure, "Error");
        // Only a literal JSON true counts; false or any other kind falls through to the other
        // branches.
        if (failure.TryGetProperty("CopyInterrupted", out JsonElement copyInterrupted) &&
            copyInterrupted.ValueKind == JsonValueKind.True)
        {
            // An interrupted copy is accepted only for requests that named the launcher as copy
            // worker, and only after a matching claimed receipt exists.
            CaptureJson.Text(request, "CopyWorker", "launcher");
            using var interruptedClaim = CaptureJson.Parse(
                ReadLiveHostArtifact(Path.Combine(directory, "claim.json"),
                    8 * 1024));
            CheckLiveHostReceipt(interruptedClaim.RootElement, id, "claimed",
                requestHash);
            if (File.Exists(Path.Combine(directory, "completion.json")))
                throw new InvalidDataException(
                    "Interrupted host copy also has a completion receipt.");
            return new LiveHostCheckpointChangedException(id);
        }
        if (!failure.TryGetProperty("StoryDrift", out JsonElement drift))
            return new InvalidOperationException(
                "The native host checkpoint attempt failed: " + message);
        // Drift receipts are valid only for requests that declared story schema 1.
        CaptureJson.Number(request, "StorySchema", 1L);
        string completionPath = Path.Combine(directory, "completion.json");
        // A drift failure and a completion cannot coexist; either a file or a directory at
        // completion.json counts as a conflict.
        if (File.Exists(completionPath) || Directory.Exists(completionPath))
            throw new InvalidDataException(
                "The host export has conflicting completion and drift receipts.");
        // The claim document is disposed in the finally block, so every return or throw below
        // releases it.
        JsonDocument claimDocument = CaptureJson.Parse(ReadLiveHostArtifact(
            Path.Combine(directory, "claim.json"), 8 * 1024));
        try
        {
            CheckLiveHostReceipt(claimDocument.RootElement, id, "claimed",
                requestHash);
            // Exact member counts reject extra or missing fields: 6 on the failure receipt, 4 on
            // the claim, and 3 on the drift object (BeforeFrame, AfterFrame and ChangedSurfaces).
            if (failure.EnumerateObject().Count() != 6 ||
                claimDocument.RootElement.EnumerateObject().Count() != 4 ||
                drift.ValueKind != JsonValueKind.Object ||
                drift.EnumerateObject().Count() != 3)
                throw new InvalidDataException("Invalid host story drift receipt.");
            long before = CaptureJson.Integer(drift, "BeforeFrame");
            long after = CaptureJson.Integer(drift, "AfterFrame");
            // Frames must move forward. For example, before 5 with after 6 passes, while after 5
            // or before 0 throws.
            if (before < 1L || after <= before)
                throw new InvalidDataException("Invalid host story drift frames.");
            JsonElement changedValue = CaptureJson.Member(drift,
                "ChangedSurfaces", JsonValueKind.Array);
            string[] known =
            {
                "active_ids", "clear_records", "deliveries", "demo_done",
                "flags", "journal", "npc_layers", "quests", "talk_records",
                "variables",
            };
            // A JSON null element becomes null here and then fails the known-name check below;
            // other non-string elements make GetString throw.
            string[] surfaces = changedValue.EnumerateArray()
                .Select(value => value.GetString())
                .Cast<string>()
                .ToArray();
            // The surfaces must be known names, given at least once, in strictly ascending ordinal
            // order with no repeats. For example, ["flags","quests"] passes, while
            // ["quests","flags"] or ["flags","flags"] throws.
            if (surfaces.Length < 1 || surfaces.Length > known.Length ||
                surfaces.Any(value =>
                    !known.Contains(value, StringComparer.Ordinal)) ||
                !surfaces.SequenceEqual(surfaces.Distinct(
                    StringComparer.Ordinal).OrderBy(
                    value => value, StringComparer.Ordinal)))
                throw new InvalidDataException(
                    "Invalid changed host story surfaces.");
            return new LiveHostStoryChangedException(id,
                "Host story changed while saving (" + string.Join(", ", surfaces) + ").");
        }
        finally
        {
            claimDocument.Dispose();
        }
    }

    /// <summary>
    /// Reads every file in the source directory twice to confirm it is a stable match for the
    /// expected hashes. Each pass requires exactly the UnitZeroFiles names and no subdirectories.
    /// Each file must have its expected byte length, between 2 bytes and 64 MiB, and hash to its
    /// expected SHA-256. Size and last-write time must not change during the read, checked through
    /// both the handle and the path. The second pass must also see the same times as the first. It
    /// returns those times, and any difference throws LiveHostCheckpointChangedException.
    /// </summary>
    private static Dictionary<string, DateTime> ReadLiveCheckpointFileTimes(
        string source, JsonElement files, string id)
    {
        var times = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        for (int pass = 0; pass < 2; pass++)
        {
            RejectLinks(source);
            if (Directory.GetDirectories(source).Length != 0 ||
                !Directory.GetFiles(source).Select(Path.GetFileName)
                .Order()
                .SequenceEqual(UnitZeroFiles.Order()))
                throw new LiveHostCheckpointChangedException(id);
            foreach (string fileName in UnitZeroFiles)
            {
                string path = Path.Combine(source, fileName);
                RejectLinks(path);
                // The share flags let other processes keep writing or deleting, so change is
                // detected by the checks after the read rather than prevented.
                using var stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.Read | FileShare.Write |
                    FileShare.Delete);
                DateTime before = File.GetLastWriteTimeUtc(stream.SafeFileHandle);
                JsonElement expected = files.GetProperty(fileName);
                long length = stream.Length;
                if (length != CaptureJson.Integer(expected, "Bytes") ||
                    length < 2L || length > 64L * 1024L * 1024L)
                    throw new LiveHostCheckpointChangedException(id);
                // The 64 MiB cap above keeps the length inside int range for this checked cast.
                byte[] captured = new byte[checked((int)length)];
                stream.ReadExactly(captured);
                string hash = Convert.ToHexString(SHA256.HashData(captured));
                // The comparison ignores case because Convert.ToHexString yields uppercase while
                // the expected hash may be in either case.
                if (!hash.Equals(CaptureJson.String(expected, "Sha256"),
                        StringComparison.OrdinalIgnoreCase) ||
                    stream.Length != length ||
                    File.GetLastWriteTimeUtc(stream.SafeFileHandle) != before ||
                    File.GetLastWriteTimeUtc(path) != before ||
                    (pass == 1 && times[fileName] != before))
                    throw new LiveHostCheckpointChangedException(id);
                // Times are recorded on the first pass only; the second pass compares against
                // them.
                if (pass == 0)
                    times.Add(fileName, before);
            }
        }
        return times;
    }

    public string LiveHostExportsDirectory =>
        InternalStorageDirectory("live_host_exports");

    /// <summary>
    /// Returns one more than the highest revision found. The candidates are currentRevision and
    /// every entry in the campaign directory whose name is a plain decimal number. The campaign
    /// directory is the parent of the current revision's checkpoint directory. For example, current
    /// 3 with entries "2", "7" and "tmp" gives 8. NumberStyles.None rejects signs, spaces and
    /// separators.
    /// </summary>
    public long NextLiveHostCheckpointRevision(
        string campaignId, long currentRevision)
    {
        string campaignDirectory = Path.GetDirectoryName(
            HostCheckpointDirectory(campaignId, currentRevision))!;
        long highest = currentRevision;
        if (Directory.Exists(campaignDirectory))
            foreach (string entry in Directory.EnumerateFileSystemEntries(campaignDirectory))
                if (long.TryParse(Path.GetFileName(entry),
                        NumberStyles.None, CultureInfo.InvariantCulture,
                        out long value))
                    highest = Math.Max(highest, value);
        // 9007199254740991 is 2^53−1, the largest integer a double holds exactly; authority
        // revisions are capped at the same bound.
        if (highest >= 9007199254740991L)
            throw new InvalidOperationException(
                "Campaign revision limit reached.");
        return highest + 1L;
    }

    /// <summary>
    /// Checks the ID against IdPattern before using it in a path, so a null or malformed ID never
    /// reaches Path.Combine. The directory itself is not created here.
    /// </summary>
    private string LiveHostExportDirectory(string id)
    {
        if (id == null || !IdPattern.IsMatch(id))
            throw new InvalidDataException("Invalid live host export ID.");
        string directory = Path.Combine(LiveHostExportsDirectory, id);
        RejectLinks(directory);
        return directory;
    }

    /// <summary>
    /// Holding the returned stream keeps the lock file open with FileShare.None, so any other open
    /// of it fails until the caller disposes the lease. The file is created if absent and never
    /// deleted here.
    /// </summary>
    public IDisposable AcquireLiveHostExportLease()
    {
        string lockPath = Path.Combine(Root, "live_host_export.lock");
        RejectLinks(lockPath);
        return new FileStream(lockPath, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Validates the live host presence and authority, then writes a fresh request.json that pins
    /// the profile, nonce, mount, process and load ID. The source save must be the profile's save
    /// or the owned session's save, and it must hold exactly the unit-zero files. Presence is
    /// checked again after building the request and after writing it. If writing or re-reading
    /// fails, the new export directory is removed before the exception propagates.
    /// </summary>
    public JsonElement PrepareLiveHostCheckpoint(CampaignHostProbe presence,
        HostCheckpointAuthority authority,
        Action<string> diagnostic = null)
    {
        if (presence == null) throw new ArgumentNullException(nameof(presence));
        if (authority == null) throw new ArgumentNullException(nameof(authority));
        presence.RequirePlaying("A fresh native host presence response is required.");
        // Any GameLoadId outside 1..int.MaxValue fails this pattern, matching the range
        // GetLiveHostCheckpointRequest enforces for schema 2 and later.
        if (presence.GameLoadId is not (> 0 and <= int.MaxValue))
            throw new InvalidOperationException(
                "Live export requires a claimed native gameplay-load observation.");
        Get(presence.ProfileId);
        // Serializing the authority first lets it pass the same checks applied to stored requests.
        CheckHostCheckpointAuthority(JsonSerializer.SerializeToElement(authority));
        string save = presence.OwnedSessionId == null
            ? Path.Combine(ProfileDirectory(presence.ProfileId), "save")
            : Path.Combine(OwnedCampaignSessionDirectory(
                presence.OwnedSessionId), "save");
        string mount = GameMount.ForGame(save);
        if (presence.Mount != null && presence.Mount != mount)
            throw new InvalidDataException("The observed host mount differs from its session.");
        // The comparison uses sorted ordinal names, so the on-disk order does not matter, but
        // extra or missing files do.
        if (!SaveFiles(save).Select(Path.GetFileName)
                .OrderBy(name => name, StringComparer.Ordinal)
                .SequenceEqual(UnitZeroFiles.OrderBy(name => name, StringComparer.Ordinal)))
            throw new InvalidDataException(
                "Live host export currently requires the four-file native unit-zero layout.");
        string exportId = Guid.NewGuid().ToString("N");
        string exportDirectory = LiveHostExportDirectory(exportId);
        // This request has 14 members, which is what GetLiveHostCheckpointRequest expects for
        // schema 2: 12 plus StorySchema and CopyWorker. Schema 3 adds three members, for a total
        // of 17 (15+1+1).
        var request = JsonSerializer.SerializeToNode(new
        {
            Schema = 2,
            State = "prepared",
            Id = exportId,
            presence.ProfileId,
            presence.Nonce,
            Mount = mount,
            presence.ProcessIdentity,
            presence.GameLoadId,
            Authority = authority,
            NativeUnit = 0,
            Checkpoint = 4,
            Files = UnitZeroFiles,
            StorySchema = 1,
            CopyWorker = "launcher",
        })!;
        if (presence.OwnedSessionId != null)
        {
            string session = OwnedCampaignSessionDirectory(presence.OwnedSessionId);
            request["Schema"] = 3;
            request["OwnedSessionId"] = presence.OwnedSessionId;
            // The hashes of the session's session.json and launch.json bind the request to the
            // exact owned session files present at preparation.
            request["OwnedSessionSha256"] = LiveHostHash(
                ReadManagedArtifact(Path.Combine(session, "session.json")).Bytes);
            request["OwnedLaunchSha256"] = LiveHostHash(
                ReadManagedArtifact(Path.Combine(session, "launch.json")).Bytes);
            // The owned-session request is checked in memory before anything is written to disk.
            CheckOwnedLiveHostSource(JsonSerializer.SerializeToElement(request));
        }
        presence.RequirePlaying("Host presence ended before export preparation.");
        string exportSave = Path.Combine(exportDirectory, "save");
        string requestPath = Path.Combine(exportDirectory, "request.json");
        // Creating save also creates the export directory above it.
        Directory.CreateDirectory(exportSave);
        try
        {
            WriteAtomic(requestPath, request);
            // Re-reading through the validator proves that the written file meets the contract and
            // yields a detached clone.
            JsonElement prepared = GetLiveHostCheckpointRequest(exportId);
            presence.RequirePlaying("Host presence ended during export preparation.");
            return prepared;
        }
        catch
        {
            try
            {
                // Cleanup runs from the inside out. The non-recursive Directory.Delete calls fail
                // if anything else appeared in those directories, and that failure is then only
                // reported.
                RejectLinks(requestPath);
                File.Delete(requestPath);
                RejectLinks(exportSave);
                Directory.Delete(exportSave);
                RejectLinks(exportDirectory);
                Directory.Delete(exportDirectory);
            }
            catch (Exception exception)
            {
                // Errors from the diagnostic callback are swallowed so that the rethrow below
                // still surfaces the original failure.
                try
                {
                    diagnostic?.Invoke("[campaign] Export preparation cleanup failed for " +
                        exportId + "; leftover files retained: " + exception);
                }
                catch
                {
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Reads request.json (up to 8 KiB) and enforces the request contract for schemas 1 to 3, then
    /// returns a detached clone. The ID, state, profile, nonce, process identity, authority, unit,
    /// checkpoint and load ID are all checked. Schema 1 and 2 requests must name the profile's own
    /// mount, while schema 3 requests go through CheckOwnedLiveHostSource. StorySchema and
    /// CopyWorker are allowed only from schema 2 onward.
    /// </summary>
    public JsonElement GetLiveHostCheckpointRequest(string id)
    {
        using JsonDocument document = CaptureJson.Parse(ReadLiveHostArtifact(
            Path.Combine(LiveHostExportDirectory(id), "request.json"),
            8 * 1024));
        JsonElement request = document.RootElement;
        long schema = CaptureJson.Integer(request, "Schema");
        if (schema is not (1 or 2 or 3))
            throw new InvalidDataException("Unsupported live export request schema.");
        CaptureJson.Text(request, "State", "prepared");
        CaptureJson.Text(request, "Id", id);
        string profileId = CaptureJson.String(request, "ProfileId");
        Get(profileId);
        if (!IdPattern.IsMatch(CaptureJson.String(request, "Nonce")))
            throw new InvalidDataException("Invalid host launch nonce.");
        if (schema == 3)
        {
            CheckOwnedLiveHostSource(request);
        }
        else
        {
            CaptureJson.Text(request, "Mount", GameMount.ForGame(Path.Combine(
                ProfileDirectory(profileId), "save")));
        }
        // The process identity must be two decimal numbers joined by a colon, for example
        // "1234:5678".
        if (!Regex.IsMatch(
            CaptureJson.String(request, "ProcessIdentity"), "^[0-9]+:[0-9]+$"))
            throw new InvalidDataException("Invalid host process identity.");
        CheckHostCheckpointAuthority(CaptureJson.Member(request, "Authority",
            JsonValueKind.Object));
        CaptureJson.Number(request, "NativeUnit", 0L);
        CaptureJson.Number(request, "Checkpoint", 4L);
        if (schema >= 2)
        {
            long gameLoadId = CaptureJson.Integer(request, "GameLoadId");
            if (gameLoadId <= 0 || gameLoadId > int.MaxValue)
                throw new InvalidDataException("Invalid host gameplay load identity.");
        }
        JsonElement files = CaptureJson.Member(request, "Files", JsonValueKind.Array);
        bool hasStorySchema = request.TryGetProperty("StorySchema", out JsonElement storySchema);
        bool hasCopyWorker = request.TryGetProperty("CopyWorker", out JsonElement copyWorker);
        if (hasCopyWorker &&
            (schema < 2 ||
             copyWorker.GetString() != "launcher"))
            throw new InvalidDataException("Unsupported host export copy worker.");
        if (hasStorySchema && (schema < 2 ||
                storySchema.ValueKind != JsonValueKind.Number ||
                storySchema.GetInt32() != 1))
            throw new InvalidDataException("Unsupported live host story schema.");
        // Files must list UnitZeroFiles in exactly that order. The member count is 11, 12 or 15 by
        // schema, plus one for each optional StorySchema, CopyWorker or Expires member present.
        // Expires only adds to this count and is not otherwise read here.
        if (!files.EnumerateArray().Select(file => file.GetString()).SequenceEqual(
                UnitZeroFiles, StringComparer.Ordinal) ||
            request.EnumerateObject().Count() !=
                (schema == 3 ? 15 :
                    schema >= 2 ? 12 : 11) +
                (hasStorySchema ? 1 : 0) +
                (hasCopyWorker ? 1 : 0) +
                (request.TryGetProperty("Expires", out _) ? 1 : 0))
            throw new InvalidDataException(
                "Live export request differs from the supported contract.");
        return request.Clone();
    }

    /// <summary>
    /// Throws unless the authority has exactly five members. LobbyId must be a nonzero unsigned
    /// decimal. HostSteamId must be accepted by ReadCampaignSteamId. SessionId and CampaignId must
    /// match IdPattern. Revision must lie in 0..2^53−1.
    /// </summary>
    private static void CheckHostCheckpointAuthority(JsonElement authority)
    {
        if (!ulong.TryParse(CaptureJson.String(authority, "LobbyId"),
                NumberStyles.None, CultureInfo.InvariantCulture, out ulong lobby) ||
            lobby == 0)
            throw new InvalidDataException("Invalid host lobby identity.");
        ReadCampaignSteamId(CaptureJson.String(authority, "HostSteamId"));
        foreach (string property in new[] { "SessionId", "CampaignId" })
            if (!IdPattern.IsMatch(CaptureJson.String(authority, property)))
                throw new InvalidDataException("Invalid host campaign identity.");
        long revision = CaptureJson.Integer(authority, "Revision");
        if (revision < 0 || revision > 9007199254740991L ||
            authority.EnumerateObject().Count() != 5)
            throw new InvalidDataException("Invalid host checkpoint authority.");
    }

    /// <summary>
    /// Validates the request, snapshots its bytes, and creates publisher.json. CreateNew makes that
    /// creation fail if the marker already exists, so each export gets at most one writer. The
    /// returned writer's publish callback refuses to run once request.json differs from the
    /// snapshot. Otherwise it writes the same permit to permit.json and then permit-backup.json.
    /// </summary>
    public CampaignCapturePermitWriter CreateLiveHostCheckpointPermitWriter(string id)
    {
        JsonElement request = GetLiveHostCheckpointRequest(id);
        string directory = LiveHostExportDirectory(id);
        string requestPath = Path.Combine(directory, "request.json");
        byte[] original = ReadLiveHostArtifact(requestPath, 8 * 1024);
        string marker = Path.Combine(directory, "publisher.json");
        RejectLinks(marker);
        using (var markerStream = new FileStream(marker, FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(markerStream, new
            {
                Schema = 1,
                Id = id,
                RequestSha256 = LiveHostHash(original),
            }, Json);
            // Flush(true) forces the marker to disk before the writer is handed out.
            markerStream.Flush(true);
        }
        // The callback takes the sequence, active flag, issue time and expiry, and embeds the
        // cloned request so each permit carries the full request.
        Action<long, bool, long, long> publish = (sequence, active, issued, expires) =>
        {
            if (!ReadLiveHostArtifact(requestPath, 8 * 1024).SequenceEqual(original))
                throw new InvalidDataException("Live export request changed.");
            var permit = new { Schema = 1, Id = id, Request = request, Sequence = sequence,
                State = active ? "active" : "revoked",
                IssuedAtUnixUtc = issued, ExpiresAtUnixUtc = expires };
            WriteCampaignPermit(Path.Combine(directory, "permit.json"), permit,
                active, expires);
            WriteCampaignPermit(Path.Combine(directory, "permit-backup.json"), permit,
                active, expires);
        };
        return new CampaignCapturePermitWriter(publish);
    }

    /// <summary>
    /// Activates an export only on its first attempt. No claim, completion or failure may exist
    /// yet, either as a file or a directory. The request's process identity must match the running
    /// host, and its routing must agree with the current session file. On success it writes the
    /// marker at the single fixed path Root/live_host_export.json.
    /// </summary>
    public void ActivateLiveHostCheckpoint(string id)
    {
        JsonElement request = GetLiveHostCheckpointRequest(id);
        RequireBoundLiveHostRequest(request);
        string directory = LiveHostExportDirectory(id);
        foreach (string name in new[] { "claim.json", "completion.json", "failure.json" })
            if (File.Exists(Path.Combine(directory, name)) ||
                Directory.Exists(Path.Combine(directory, name)))
                throw new InvalidOperationException("This live export was already attempted.");
        if (CaptureJson.String(request, "ProcessIdentity") != HostProcessIdentity())
            throw new InvalidOperationException("The prepared host game is no longer running.");
        using JsonDocument session = CaptureJson.Parse(
            ReadHostProbeFile(SessionFile));
        CheckLiveHostRouting(request, session.RootElement);
        WriteAtomic(Path.Combine(Root, "live_host_export.json"), new
        {
            Schema = 1,
            Id = id,
            ProfileId = CaptureJson.String(request, "ProfileId"),
            Nonce = CaptureJson.String(request, "Nonce"),
        });
    }

    /// <summary>
    /// Removes the root marker only when it names this ID, so deactivating a stale export leaves a
    /// newer export's marker in place. A missing marker is a no-op.
    /// </summary>
    public void DeactivateLiveHostCheckpoint(string id)
    {
        string marker = Path.Combine(Root, "live_host_export.json");
        if (!File.Exists(marker)) return;
        RejectLinks(marker);
        using JsonDocument document = CaptureJson.Parse(ReadLiveHostArtifact(marker, 8 * 1024));
        if (CaptureJson.String(document.RootElement, "Id") == id) File.Delete(marker);
    }

    /// <summary>
    /// Reports whether the export still targets the running host and the host's status for the
    /// nonce reads "ready". The listed I/O, data and state exceptions mean false; any other
    /// exception propagates.
    /// </summary>
    public bool IsLiveHostCheckpointCurrent(string id)
    {
        try
        {
            JsonElement request = GetLiveHostCheckpointRequest(id);
            if (CaptureJson.String(request, "ProcessIdentity") != HostProcessIdentity())
                return false;
            using JsonDocument session = CaptureJson.Parse(
                ReadHostProbeFile(SessionFile));
            CheckLiveHostRouting(request, session.RootElement);
            return ReadStatus(CaptureJson.String(request, "Nonce"),
                       out string _) == "ready";
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or
            UnauthorizedAccessException or JsonException or
            InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Verifies a finished capture and returns the completion receipt. The claim and completion
    /// must both quote the request hash, and the completion must quote the claim hash. The trace
    /// must echo the request's ID, profile, nonce, unit 0 and checkpoint 4. The files under save
    /// must match the completion's hashes and sizes. Story and copy checks run when the request
    /// declared them. A failure receipt, checked before and after, aborts the whole check.
    /// </summary>
    public JsonElement GetCapturedLiveHostCheckpoint(string id)
    {
        JsonElement request = GetLiveHostCheckpointRequest(id);
        string directory = LiveHostExportDirectory(id);
        // The check rejects a link at failure.json, and either a file or a directory there counts
        // as failure.
        void NoFailure()
        {
            string failurePath = Path.Combine(directory, "failure.json");
            RejectLinks(failurePath);
            if (File.Exists(failurePath) || Directory.Exists(failurePath))
                throw new InvalidOperationException("The live host export failed.");
        }
        NoFailure();
        byte[] requestBytes = ReadLiveHostArtifact(Path.Combine(directory, "request.json"), 8 * 1024);
        byte[] claimBytes = ReadLiveHostArtifact(Path.Combine(directory, "claim.json"), 8 * 1024);
        using (JsonDocument claimDocument = CaptureJson.Parse(claimBytes))
            CheckLiveHostReceipt(claimDocument.RootElement, id, "claimed",
                LiveHostHash(requestBytes));
        byte[] completionBytes = ReadLiveHostArtifact(
            Path.Combine(directory, "completion.json"), 64 * 1024);
        using JsonDocument completionDocument = CaptureJson.Parse(completionBytes);
        JsonElement completion = completionDocument.RootElement;
        CheckLiveHostReceipt(completion, id, "captured", LiveHostHash(requestBytes));
        if (CaptureJson.Integer(request, "Schema") >= 2)
            CaptureJson.Number(completion, "GameLoadId",
                CaptureJson.Integer(request, "GameLoadId"));
        RequireHash(CaptureJson.String(completion, "ClaimSha256"),
            LiveHostHash(claimBytes));
        JsonElement trace = CaptureJson.Member(completion, "Trace", JsonValueKind.Object);
        CaptureJson.Text(trace, "State", "captured");
        CaptureJson.Text(trace, "Id", id);
        CaptureJson.Text(trace, "ProfileId", CaptureJson.String(request, "ProfileId"));
        CaptureJson.Text(trace, "Nonce", CaptureJson.String(request, "Nonce"));
        CaptureJson.Number(trace, "Unit", 0L);
        CaptureJson.Number(trace, "Checkpoint", 4L);
        long captureFrame = CaptureJson.Integer(trace, "CaptureFrame");
        CaptureJson.Number(trace, "Frame", captureFrame);
        JsonElement steps = CaptureJson.Member(trace, "Steps", JsonValueKind.Array);
        // Exactly two save steps are required: the first must use slot 4 and the second slot -1.
        if (steps.GetArrayLength() != 2) throw new InvalidDataException(
            "Host export requires two save completions.");
        long previousReturnFrame = 0L;
        for (int index = 0; index < 2; index++)
        {
            JsonElement step = steps[index];
            CaptureJson.Number(step, "Slot", index == 0 ? 4 : -1);
            foreach (string counter in new[] { "Requests", "Entries", "Returns", "Serialized" })
                CaptureJson.Number(step, counter, 1L);
            CaptureJson.Number(step, "Result", 2L);
            long returnFrame = CaptureJson.Integer(step, "ReturnFrame");
            // Return frames must rise strictly and end at least two frames before capture. For
            // example, with CaptureFrame 20, frames 5 then 18 pass, while 18 then 18, or a final
            // 19, throw.
            if (returnFrame <= previousReturnFrame || returnFrame > captureFrame - 2L)
                throw new InvalidDataException("Host save completion frames differ.");
            previousReturnFrame = returnFrame;
        }
        JsonElement entries = CaptureJson.Member(completion, "Files", JsonValueKind.Object);
        var actual = ReadVerifiedHashes(Path.Combine(directory, "save"));
        RequireUnitZero(actual);
        // The entries must have exactly four members, and the loop below requires each
        // UnitZeroFiles name among them with a matching hash and on-disk length.
        if (entries.EnumerateObject().Count() != 4)
            throw new InvalidDataException("Host snapshot file set differs.");
        foreach (string file in UnitZeroFiles)
        {
            JsonElement expected = CaptureJson.Member(entries, file, JsonValueKind.Object);
            RequireHash(CaptureJson.String(expected, "Sha256"), actual[file]);
            CaptureJson.Number(expected, "Bytes", new FileInfo(
                Path.Combine(directory, "save", file)).Length);
        }
        if (request.TryGetProperty("StorySchema", out JsonElement _))
            CheckCapturedHostStory(request, completion);
        if (request.TryGetProperty("CopyWorker", out JsonElement _))
            ReadAcknowledgedHostCopy(id, completion);
        // Checking for failure again catches a failure receipt that appeared while verification
        // was running.
        NoFailure();
        return completion.Clone();
    }
}
