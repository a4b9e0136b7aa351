/*
 * Stages a campaign adoption by copying a guest save and a host save into a pending_adoption
 * profile, with an adoption.json manifest that binds both by SHA-256 hashes. Before a job is
 * handed out or restarted, that manifest is read back and every stored copy is hashed again.
 * PrepareCampaignArrival writes a single arrival-command.json that binds the activation, claim and
 * observation receipts by hash. GetSavedCampaignArrival then follows the receipt chain that
 * command expects, through four per-slot save steps, and finally checks the working save. The
 * adoption entry points hold the launch lease, while arrival preparation holds an exclusive
 * arrival.lock file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rensania;

/// <summary>Copies validated native saves into an immutable local profile library.</summary>
public sealed partial class SaveProfiles
{
    const int CampaignBackupLimit = 5;

    public const string MainPawnRequiredMessage =
        "This character needs a main pawn before it can host or join co-op. " +
        "Play this character in singleplayer, create your main pawn, choose Save and Continue, then close the game and try again.";

    readonly Action _requireClosed;

    /// <summary>
    /// Restarts only a pending_adoption candidate. A candidate with a job id goes to the campaign
    /// path. Any other candidate is copied again from its own template directory into a new
    /// pending_adoption profile that records the candidate's id as its recovery source.
    /// </summary>
    public SaveProfile RestartAdoption(string candidateId, string name)
    {
        // The lease is held for the whole call and is released on return or on an exception.
        using var _ = AcquireLaunchLease();
        var candidate = ReadProfile(candidateId);
        if (candidate.State != "pending_adoption") throw new InvalidOperationException("Only an unfinished adoption can be restarted.");
        if (candidate.AdoptionJobId is not null) return RestartCampaignAdoption(candidate, name);
        // The pattern rejects a null manifest and one with zero or one entry, so a plain restart
        // needs at least two verified template hashes.
        if (candidate.TemplateHashes is null or { Count: < 2 }) throw new InvalidDataException("The adoption has no verified template manifest.");
        return CopyProfile(Path.Combine(ProfileDirectory(candidateId), "template"), name, "pending_adoption",
            candidate.TemplateHashes, candidate.Id, null);
    }

    /// <summary>Copies playable unit-zero autosave and records its reviewed host source without consuming recovery state.</summary>
    public SaveProfile StageCampaignAdoption(string guestProfileId, string hostDirectory,
        string hostCampaignId, string hostSteamId, int checkpoint, string name)
    {
        using var _ = AcquireLaunchLease();
        // The returned profile is discarded, so this call only matters if the lookup throws, which
        // stops the staging before anything is read or copied.
        Get(guestProfileId);
        // Identity is checked before any save directory is touched.
        ValidateCampaignIdentity(hostCampaignId, hostSteamId, checkpoint);
        var guestDirectory = Path.Combine(ProfileDirectory(guestProfileId), "save");
        // Both source directories must be the exact unit-zero file set. These hashes are thrown
        // away because CopyCampaignCandidate hashes the copies again.
        RequireUnitZero(ReadVerifiedHashes(guestDirectory));
        RequireUnitZero(ReadVerifiedHashes(hostDirectory));
        return CopyCampaignCandidate(guestDirectory, hostDirectory, guestProfileId, hostCampaignId, hostSteamId,
            checkpoint, name);
    }

    /// <summary>
    /// Checks in order: the manifest's identity and state, the stored sources against the manifest,
    /// and the working save against the guest hashes. It takes no lease.
    /// </summary>
    public CampaignAdoptionJob GetCampaignAdoption(string candidateId)
    {
        var candidate = ReadProfile(candidateId);
        var job = ReadCampaignJob(candidate);
        VerifyCampaignSources(candidate, job);
        // The save directory starts as a copy of the guest template. If any of its hashes now
        // differ, the working copy was edited after staging.
        if (!SameHashes(ReadVerifiedHashes(Path.Combine(ProfileDirectory(candidateId), "save")), job.GuestHashes))
            throw new InvalidDataException("The staged campaign working copy changed. Restart this adoption from its source snapshots.");
        return job;
    }

    /// <summary>
    /// Shared by staging and manifest reading, so a stored job must pass the same identity rules as
    /// a fresh request.
    /// </summary>
    static void ValidateCampaignIdentity(string campaignId, string steamId, int checkpoint)
    {
        if (campaignId is null || !IdPattern.IsMatch(campaignId)) throw new InvalidDataException("Invalid host campaign identity.");
        // The Steam id must be exactly 17 ASCII digits, parsed with NumberStyles.None so no sign
        // or whitespace is allowed. Seventeen digits always fit in a ulong. "00000000000000000"
        // passes the regex and the parse, but is rejected because the value is 0.
        if (steamId is null ||
            !System.Text.RegularExpressions.Regex.IsMatch(steamId, "^[0-9]{17}$") ||
            !ulong.TryParse(steamId, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var steamId64) ||
            steamId64 == 0) throw new InvalidDataException("Invalid host Steam identity.");
        // Only checkpoints 0, 1 and 4 are accepted. Any other integer, including a negative one,
        // throws.
        if (checkpoint is not 0 and not 1 and not 4)
            throw new InvalidDataException("Campaign adoption currently supports unit-zero autosave, inn and Continue checkpoints.");
    }

    /// <summary>
    /// Fails on a null dictionary, on a count that differs from UnitZeroFiles.Length, or on any
    /// listed name that is missing, null or does not match Sha256Pattern.
    /// </summary>
    static void RequireUnitZero(Dictionary<string, string> hashes)
    {
        if (hashes is null || hashes.Count != UnitZeroFiles.Length || UnitZeroFiles.Any(name =>
            !hashes.TryGetValue(name, out var sha256) || sha256 is null || !Sha256Pattern.IsMatch(sha256)))
            throw new InvalidDataException("Campaign adoption currently requires the complete four-file native slot-one save set. Other slot layouts are not yet supported.");
    }

    /// <summary>
    /// Wraps CopyProfile with a callback that runs against the stage directory and the new profile.
    /// The optional arguments are supplied only when restarting, where they pin the copies to the
    /// old manifest and carry the bound checkpoints forward.
    /// </summary>
    SaveProfile CopyCampaignCandidate(string guestDirectory, string hostDirectory, string guestProfileId,
        string campaignId, string steamId, int checkpoint, string name,
        Dictionary<string, string>? guestHashes = null, Dictionary<string, string>? hostHashes = null,
        string? recoveredFromId = null, string? recoveredFromJobId = null,
        byte[]? hostManifest = null, byte[]? guestPersonalManifest = null, byte[]? hostStory = null) =>
        CopyProfile(guestDirectory, name, "pending_adoption", guestHashes, recoveredFromId, (stage, profile) =>
        {
            // Both captures are complete before staging. Revalidate their closed
            // file sets here so an unsupported save format cannot become a profile.
            RequireUnitZero(profile.TemplateHashes);
            // The host save is copied inside the candidate's stage, so the host source travels
            // with the profile as sources/host.
            var copiedHostDirectory = Path.Combine(stage, "sources", "host");
            var copiedHostHashes = CopyVerifiedSet(hostDirectory, copiedHostDirectory);
            RequireUnitZero(copiedHostHashes);
            // On a restart, the freshly copied host set must equal the previous manifest's host
            // hashes exactly.
            if (hostHashes is not null && !SameHashes(copiedHostHashes, hostHashes))
                throw new InvalidDataException("The host campaign snapshot changed during recovery.");
            // The job id is a new 32-character GUID in "N" form. GuestHashes is a new dictionary
            // built from the profile's template hashes, so the two do not share one instance.
            var job = new CampaignAdoptionJob
            {
                Id = Guid.NewGuid().ToString("N"), CandidateId = profile.Id,
                GuestProfileId = guestProfileId, HostCampaignId = campaignId,
                HostSteamId = steamId, Checkpoint = checkpoint, CreatedUtc = DateTime.UtcNow.ToString("O"),
                RecoveredFromJobId = recoveredFromJobId,
                GuestHashes = new(profile.TemplateHashes), HostHashes = copiedHostHashes
            };
            if (hostManifest is not null) BindHostCheckpoint(stage, job, hostManifest, hostStory);
            if (guestPersonalManifest is not null) BindGuestPersonalCheckpoint(stage, job, guestPersonalManifest);
            // The profile and adoption.json get the same job id here. ReadCampaignJob later
            // rejects the job if they differ.
            profile.AdoptionJobId = job.Id;
            WriteAtomic(Path.Combine(stage, "adoption.json"), job);
        });

    /// <summary>
    /// Rebuilds and fully validates the manifest from disk, and rejects anything that staging could
    /// not have written.
    /// </summary>
    CampaignAdoptionJob ReadCampaignJob(SaveProfile candidate)
    {
        if (candidate.State != "pending_adoption" || candidate.AdoptionJobId is null)
            throw new InvalidOperationException("This Character Profile has no pending campaign adoption job.");
        var path = Path.Combine(ProfileDirectory(candidate.Id), "adoption.json");
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var job = JsonSerializer.Deserialize<CampaignAdoptionJob>(stream);
        // A recovered candidate and a recovered job must come together: the job's
        // RecoveredFromJobId is null exactly when the candidate's RecoveredFromId is null. A job
        // may not name itself as its source, and the guest profile may not be the candidate
        // itself.
        if (job is null || job.Schema != 1 || job.Id != candidate.AdoptionJobId || job.CandidateId != candidate.Id ||
            job.State != "staged" ||
            job.GuestProfileId is null || !IdPattern.IsMatch(job.GuestProfileId) || job.GuestProfileId == job.CandidateId ||
            (job.RecoveredFromJobId is null) != (candidate.RecoveredFromId is null) ||
            (job.RecoveredFromJobId is not null && (!IdPattern.IsMatch(job.RecoveredFromJobId) || job.RecoveredFromJobId == job.Id)))
            throw new InvalidDataException("Campaign adoption job identity or state is invalid.");
        ValidateCampaignIdentity(job.HostCampaignId, job.HostSteamId, job.Checkpoint);
        // The personal checkpoint id and its hash must both be present or both be absent. When
        // present, the id must be exactly 32 characters.
        if ((job.GuestPersonalCheckpointId is null) != (job.GuestPersonalCheckpointSha256 is null) ||
            (job.GuestPersonalCheckpointId is not null &&
             (job.GuestPersonalCheckpointId.Length != 32 || !IdPattern.IsMatch(job.GuestPersonalCheckpointId) ||
              !Sha256Pattern.IsMatch(job.GuestPersonalCheckpointSha256!))))
            throw new InvalidDataException("Invalid personal character source binding.");
        RequireUnitZero(job.GuestHashes);
        RequireUnitZero(job.HostHashes);
        // The host snapshot hash and HostRevision are likewise paired. Because && binds tighter
        // than ||, the format and non-negative revision checks apply only when a hash is present.
        if ((job.HostSnapshotSha256 is null) != (!job.HostRevision.HasValue) ||
            job.HostSnapshotSha256 is not null && (!Sha256Pattern.IsMatch(job.HostSnapshotSha256) || job.HostRevision < 0))
            throw new InvalidDataException("Campaign host snapshot binding is invalid.");
        return job;
    }

    /// <summary>
    /// The guest manifest must equal the profile's TemplateHashes and a fresh hash of the template
    /// directory. The host manifest must equal a fresh hash of sources/host. The bound checkpoint
    /// readers are called only so that their checks run; their results are discarded here.
    /// </summary>
    void VerifyCampaignSources(SaveProfile candidate, CampaignAdoptionJob job)
    {
        var profileDirectory = ProfileDirectory(candidate.Id);
        if (!SameHashes(job.GuestHashes, candidate.TemplateHashes) ||
            !SameHashes(ReadVerifiedHashes(Path.Combine(profileDirectory, "template")), job.GuestHashes))
            throw new InvalidDataException("Guest campaign source does not match the adoption manifest.");
        if (!SameHashes(ReadVerifiedHashes(Path.Combine(profileDirectory, "sources", "host")), job.HostHashes))
            throw new InvalidDataException("Host campaign source does not match the adoption manifest.");
        ReadBoundHostCheckpoint(profileDirectory, job);
        ReadBoundGuestPersonalCheckpoint(profileDirectory, job);
    }

    /// <summary>
    /// Verifies the sources first, then stages a new candidate from this candidate's stored copies.
    /// It passes the manifest hashes so the copies must match them, and links the new candidate to
    /// this candidate and to this job.
    /// </summary>
    SaveProfile RestartCampaignAdoption(SaveProfile candidate, string name)
    {
        var job = ReadCampaignJob(candidate);
        VerifyCampaignSources(candidate, job);
        var profileDirectory = ProfileDirectory(candidate.Id);
        return CopyCampaignCandidate(Path.Combine(profileDirectory, "template"), Path.Combine(profileDirectory, "sources", "host"),
            job.GuestProfileId, job.HostCampaignId, job.HostSteamId, job.Checkpoint, name, job.GuestHashes, job.HostHashes,
            candidate.Id, job.Id, ReadBoundHostCheckpoint(profileDirectory, job),
            ReadBoundGuestPersonalCheckpoint(profileDirectory, job), ReadBoundHostStory(profileDirectory, job));
    }

    /// <summary>
    /// Returns file name to upper-case hex SHA-256 for every file SaveFiles lists. Each file is
    /// opened before any is hashed, and each is hashed twice. Afterwards the directory is listed
    /// again and must give the same names in the same order. Add throws if two paths share a file
    /// name.
    /// </summary>
    static Dictionary<string, string> ReadVerifiedHashes(string directory)
    {
        var files = SaveFiles(Path.GetFullPath(directory));
        var streams = new List<FileStream>();
        var hashes = new Dictionary<string, string>();
        try
        {
            foreach (var path in files)
                streams.Add(new(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            for (var index = 0; index < files.Length; index++)
            {
                var stream = streams[index];
                // HashData reads to the end of the stream, so the position is reset before the
                // second pass.
                var before = Convert.ToHexString(SHA256.HashData(stream)); stream.Position = 0;
                var after = Convert.ToHexString(SHA256.HashData(stream));
                if (before != after) throw new IOException("Save changed during manifest verification.");
                hashes.Add(Path.GetFileName(files[index]), before);
            }
            if (!files.SequenceEqual(SaveFiles(Path.GetFullPath(directory)), StringComparer.Ordinal))
                throw new IOException("Save file set changed during manifest verification.");
            return hashes;
        }
        finally { foreach (var stream in streams) stream.Dispose(); }
    }

    /// <summary>
    /// Validates the whole arrival record chain against the captured sources and the prepared
    /// request, and returns the completion receipt. Any mismatch throws, so a returned value means
    /// every check passed.
    /// </summary>
    public JsonElement GetSavedCampaignArrival(string candidateId, CampaignCapturedSources? captured = null,
        CampaignPreparedRequest? request = null)
    {
        // Compares parsed JSON trees rather than raw text, so differences in formatting or
        // whitespace do not count.
        void Same(JsonElement actual, JsonElement expected)
        {
            if (!JsonNode.DeepEquals(JsonNode.Parse(actual.GetRawText()), JsonNode.Parse(expected.GetRawText())))
                throw new InvalidDataException("Campaign arrival artifact differs from its bound input.");
        }

        // The sources and the request are resolved once here and checked again just before
        // returning.
        captured = ReuseCapturedSources(candidateId, captured);
        request = ReusePreparedRequest(candidateId, captured, request);
        var plan = GetCampaignCaptureLaunch(candidateId).Plan;
        var profileDirectory = ProfileDirectory(candidateId);
        var directory = Path.Combine(profileDirectory, "handoff");
        var handles = new List<FileStream>();
        // Every parsed document stays alive until the finally block, because elements taken from
        // them are used across the later checks.
        var documents = new List<JsonDocument>();
        try
        {
            RequireArrivalSession(captured, directory);
            var preparation = ParseArrivalInput(
                ReadArrivalInput(Path.Combine(directory, "preparation.json"), 65536, handles), documents);
            // The preparation on disk must equal the handoff that is recomputed now from the same
            // inputs.
            Same(preparation, CheckCampaignHandoff(directory, directory, captured, request, plan, false));
            var commandBytes = ReadArrivalInput(Path.Combine(directory, "arrival-command.json"), 131072, handles);
            var command = ParseArrivalInput(commandBytes, documents);
            // A missing FullDiagnostics means true. A present value must be a JSON boolean, or
            // GetBoolean throws.
            var fullDiagnostics = !command.TryGetProperty("FullDiagnostics", out var diagnostics) || diagnostics.GetBoolean();
            var handoffId = CaptureJson.String(preparation, "Id");
            var activationId = CaptureJson.String(command, "ActivationId");
            var arrivalId = CaptureJson.String(command, "Id");
            if (!IdPattern.IsMatch(arrivalId) || !IdPattern.IsMatch(activationId))
                throw new InvalidDataException("Invalid campaign arrival identity.");
            CheckHandoffReceipt(command, captured, handoffId, activationId, "prepared");
            Same(CaptureJson.Member(command, "Preparation", JsonValueKind.Object), preparation);
            RequireHash(CaptureJson.String(command, "RequestSha256"), request.RequestSha256);

            // The two arrays are paired by position: slot 1 with data001Slot.bin, 0 with
            // data000.bin, 4 with data004Slot.bin, and -1 with data00-1.bin. This is the same slot
            // order that PrepareCampaignArrival writes.
            int[] slots = [1, 0, 4, -1];
            string[] names = ["data001Slot.bin", "data000.bin", "data004Slot.bin", "data00-1.bin"];
            var slotList = CaptureJson.Member(command, "Slots", JsonValueKind.Array);
            // The command must list exactly these four slots in this order.
            if (slotList.GetArrayLength() != 4 || !slotList.EnumerateArray().Select(value => value.GetInt32()).SequenceEqual(slots))
                throw new InvalidDataException("Arrival checkpoint order differs.");

            var activationBytes = ReadArrivalInput(Path.Combine(profileDirectory, "capture", "handoff-activation.json"), 131072, handles);
            var claimBytes = ReadArrivalInput(Path.Combine(directory, "claim.json"), 65536, handles);
            var observationBytes = ReadArrivalInput(Path.Combine(directory, "observation.json"), 67108864, handles);
            // The command recorded hashes of the receipts' exact bytes. Any rewrite of a receipt,
            // even a reformat, fails here.
            RequireHash(CaptureJson.String(command, "ActivationSha256"), Sha256Hex(activationBytes));
            RequireHash(CaptureJson.String(command, "ClaimSha256"), Sha256Hex(claimBytes));
            RequireHash(CaptureJson.String(command, "ObservationSha256"), Sha256Hex(observationBytes));

            var activation = ParseArrivalInput(activationBytes, documents);
            CaptureJson.Number(activation, "Schema", 1);
            CaptureJson.Text(activation, "State", "armed");
            CaptureJson.Text(activation, "Id", activationId);
            Same(CaptureJson.Member(activation, "Preparation", JsonValueKind.Object), preparation);
            CheckHandoffReceipt(ParseArrivalInput(claimBytes, documents), captured, handoffId, activationId, "claimed");
            var observation = ParseArrivalInput(observationBytes, documents);
            CheckHandoffReceipt(observation, captured, handoffId, activationId, "observed");
            CheckObservedAdoption(CaptureJson.Member(observation, "Trace", JsonValueKind.Object), captured, request.Request);

            // The arrival claim and the completion are both bound to this command's bytes and the
            // observation's bytes.
            CheckArrivalReceipt(ParseArrivalInput(ReadArrivalInput(Path.Combine(directory, "arrival-claim.json"), 65536, handles), documents),
                "claimed", captured, handoffId, activationId, arrivalId, commandBytes, observationBytes);
            var completion = ParseArrivalInput(ReadArrivalInput(Path.Combine(directory, "arrival-completion.json"), 131072, handles), documents);
            CheckArrivalReceipt(completion, "saved_pending_cold_verification", captured, handoffId, activationId, arrivalId,
                commandBytes, observationBytes);
            var steps = CaptureJson.Member(completion, "Steps", JsonValueKind.Array);
            // The completion must list one step for each slot.
            if (steps.GetArrayLength() != 4) throw new InvalidDataException("Arrival save receipt chain is incomplete.");

            // This starts as the preparation's file list and is replaced after each step, so every
            // step is compared with the state the previous step left behind.
            var files = new Dictionary<string, (string Sha256, long Bytes)>(StringComparer.Ordinal);
            foreach (var file in preparation.GetProperty("Files").EnumerateArray())
                files.Add(CaptureJson.String(file, "File"), (CaptureJson.String(file, "Sha256"), file.GetProperty("Bytes").GetInt64()));

            // Example for index 0: the step must have Index 1, Slot 1, File data001Slot.bin and
            // native last 1. At index 3 the slot is -1, so last must be 4.
            for (var index = 0; index < 4; index++)
            {
                var step = ReadArrivalArtifact(steps[index], $"arrival-step-{index + 1}.json", 131072, directory, handles, documents);
                CheckArrivalReceipt(step, "saved", captured, handoffId, activationId, arrivalId, commandBytes, observationBytes);
                CaptureJson.Number(step, "Index", index + 1);
                CaptureJson.Number(step, "Slot", slots[index]);
                CaptureJson.Text(step, "File", names[index]);
                var native = CaptureJson.Member(step, "Native", JsonValueKind.Object);
                CaptureJson.Number(native, "slot", slots[index]);
                CaptureJson.Text(native, "file", names[index]);
                foreach (var counter in new[] { "requests", "serialized", "returns", "native_entries" })
                    CaptureJson.Number(native, counter, 1);
                var nativeState = CaptureJson.Member(native, "native", JsonValueKind.Object);
                CaptureJson.Number(nativeState, "state", 1);
                CaptureJson.Number(nativeState, "result", 2);
                CaptureJson.Number(nativeState, "last", slots[index] == -1 ? 4 : slots[index]);
                CaptureJson.Member(nativeState, "playing", JsonValueKind.True);
                var saved = ReadArrivalFiles(step, names);
                foreach (var name in names)
                {
                    // Hashes are compared case-insensitively here, and a change in length alone
                    // also counts as a change.
                    var changed = !string.Equals(files[name].Sha256, saved[name].Sha256, StringComparison.OrdinalIgnoreCase) ||
                        files[name].Bytes != saved[name].Bytes;
                    // Exactly the step's own file must differ from the baseline. For index 1, only
                    // data000.bin may change, and it must change.
                    if (changed != (name == names[index]))
                        throw new InvalidDataException("Arrival step changed an unexpected file or saved no new bytes.");
                }
                // The payload limit is 64 MiB when full diagnostics are on and 64 KiB otherwise.
                var payload = ReadArrivalArtifact(CaptureJson.Member(step, "Payload", JsonValueKind.Object),
                    $"arrival-save-{index + 1}.json", fullDiagnostics ? 67108864 : 65536, directory, handles, documents);
                CampaignCapturePayload.ValidateArrival(payload, candidateId, captured.Nonce, arrivalId, slots[index], fullDiagnostics);
                // Slot -1 payloads skip the network identity check. Every other slot must carry
                // the guest identity from the request.
                if (slots[index] != -1)
                    Same(payload.GetProperty("network").GetProperty("identity"),
                        request.Request.GetProperty("network_guest").GetProperty("identity"));
                // The baseline moves forward to the files this step saved.
                files = saved;
            }

            // The completion's final file list must repeat the last step's list. The working save
            // must then be a complete unit-zero set whose bytes hash to those values and have
            // those lengths.
            var completed = ReadArrivalFiles(completion, names);
            RequireUnitZero(ReadVerifiedHashes(Path.Combine(directory, "save")));
            foreach (var name in names)
            {
                // Unlike the per-step check, this comparison is case-sensitive and ordinal.
                if (files[name].Sha256 != completed[name].Sha256 || files[name].Bytes != completed[name].Bytes)
                    throw new InvalidDataException("Arrival completion changed the final receipt.");
                var bytes = ReadArrivalInput(Path.Combine(directory, "save", name), 67108864, handles);
                RequireHash(Sha256Hex(bytes), completed[name].Sha256);
                if (bytes.Length != completed[name].Bytes)
                    throw new InvalidDataException("Arrival working file length changed.");
            }
            // The session, sources and request are checked again so that a change made while the
            // chain was being read also fails.
            RequireArrivalSession(captured, directory);
            ReuseCapturedSources(candidateId, captured);
            ReusePreparedRequest(candidateId, captured, request);
            // The clone outlives the documents that the finally block disposes.
            return completion.Clone();
        }
        finally
        {
            foreach (var document in documents) document.Dispose();
            foreach (var handle in handles) handle.Dispose();
        }
    }

    /// <summary>
    /// Writes the single arrival command for a candidate. It refuses to run if any failure or
    /// attempt file already exists, so a second attempt needs a freshly recovered job.
    /// </summary>
    public JsonElement PrepareCampaignArrival(string candidateId, CampaignCapturedSources? captured = null,
        CampaignPreparedRequest? request = null, bool fullDiagnostics = true)
    {
        captured = ReuseCapturedSources(candidateId, captured);
        request = ReusePreparedRequest(candidateId, captured, request);
        var profileDirectory = ProfileDirectory(candidateId);
        var captureDirectory = Path.Combine(profileDirectory, "capture");
        var handoffDirectory = Path.Combine(profileDirectory, "handoff");
        var lockPath = Path.Combine(captureDirectory, "arrival.lock");
        RejectLinks(lockPath);
        // FileShare.None makes a concurrent call fail to open the lock. The lock is held until
        // this method returns.
        using var arrivalLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        RequireCapturePlanningSession(captured, captureDirectory);
        var preparation = GetCampaignHandoff(candidateId, captured, request);
        // Five fixed names plus a step file and a save file for each of indexes 1 to 4, 13 names
        // in all. A directory with any of these names blocks preparation as well.
        var attemptFiles = new[] { "failure.json", "arrival-command.json", "arrival-claim.json", "arrival-completion.json", "arrival-failure.json" }
            .Concat(Enumerable.Range(1, 4).SelectMany(index => new[] { $"arrival-step-{index}.json", $"arrival-save-{index}.json" }));
        foreach (var file in attemptFiles)
        {
            var path = Path.Combine(handoffDirectory, file);
            RejectLinks(path);
            if (File.Exists(path) || Directory.Exists(path))
                throw new InvalidOperationException("Campaign arrival has failed or already has an attempt. Recover a fresh job.");
        }

        var handles = new List<FileStream>();
        // Every handle opened through Read is added to the list that the finally block disposes.
        byte[] Read(string path, int maximum) => ReadArrivalInput(path, maximum, handles);

        try
        {
            var activationBytes = Read(Path.Combine(captureDirectory, "handoff-activation.json"), 131072);
            var claimBytes = Read(Path.Combine(handoffDirectory, "claim.json"), 65536);
            var observationBytes = Read(Path.Combine(handoffDirectory, "observation.json"), 67108864);
            using var activation = CaptureJson.Parse(activationBytes);
            using var claim = CaptureJson.Parse(claimBytes);
            using var observation = CaptureJson.Parse(observationBytes);
            CaptureJson.Number(activation.RootElement, "Schema", 1);
            CaptureJson.Text(activation.RootElement, "State", "armed");
            var activationId = CaptureJson.String(activation.RootElement, "Id");
            if (!IdPattern.IsMatch(activationId)) throw new InvalidDataException("Invalid handoff activation ID.");
            var activatedPreparation = CaptureJson.Member(activation.RootElement, "Preparation", JsonValueKind.Object);
            // The armed activation must embed exactly the preparation verified above.
            if (!JsonNode.DeepEquals(JsonNode.Parse(activatedPreparation.GetRawText()), JsonNode.Parse(preparation.GetRawText())))
                throw new InvalidDataException("Handoff activation differs from the verified preparation.");
            var handoffId = CaptureJson.String(preparation, "Id");
            CheckHandoffReceipt(claim.RootElement, captured, handoffId, activationId, "claimed");
            CheckHandoffReceipt(observation.RootElement, captured, handoffId, activationId, "observed");
            CheckObservedAdoption(CaptureJson.Member(observation.RootElement, "Trace", JsonValueKind.Object), captured, request.Request);
            // Checked again immediately before writing, so a session change during the receipt
            // checks stops the write.
            RequireCapturePlanningSession(captured, captureDirectory);
            // SerializeToElement writes these values out, so the returned command does not depend
            // on the JSON documents disposed at the end of the try. The hashes are upper-case hex
            // of the exact bytes that were read.
            var command = JsonSerializer.SerializeToElement(new
            {
                Schema = 1,
                State = "prepared",
                Id = Guid.NewGuid().ToString("N"),
                captured.CandidateId,
                captured.CaptureId,
                captured.JobId,
                captured.Nonce,
                HandoffId = handoffId,
                ActivationId = activationId,
                request.RequestSha256,
                Preparation = preparation,
                ActivationSha256 = Convert.ToHexString(SHA256.HashData(activationBytes)),
                ClaimSha256 = Convert.ToHexString(SHA256.HashData(claimBytes)),
                ObservationSha256 = Convert.ToHexString(SHA256.HashData(observationBytes)),
                Slots = new[] { 1, 0, 4, -1 },
                FullDiagnostics = fullDiagnostics
            });
            // Once this file exists, it is on the attempt list, so any later call throws before
            // reading anything.
            WriteAtomic(Path.Combine(handoffDirectory, "arrival-command.json"), command);
            return command;
        }
        finally { foreach (var handle in handles) handle.Dispose(); }
    }

    /// <summary>
    /// Every handoff receipt must carry schema 1, the expected state, and all of the capture's
    /// identity values, plus the handoff and activation ids.
    /// </summary>
    static void CheckHandoffReceipt(JsonElement root, CampaignCapturedSources captured, string handoffId,
        string activationId, string state)
    {
        CaptureJson.Number(root, "Schema", 1);
        CaptureJson.Text(root, "State", state);
        CaptureJson.Text(root, "CandidateId", captured.CandidateId);
        CaptureJson.Text(root, "CaptureId", captured.CaptureId);
        CaptureJson.Text(root, "JobId", captured.JobId);
        CaptureJson.Text(root, "Nonce", captured.Nonce);
        CaptureJson.Text(root, "HandoffId", handoffId);
        CaptureJson.Text(root, "ActivationId", activationId);
    }

    /// <summary>
    /// Requires exact counters: one retention, request, read and load on the game side, one network
    /// load, and zero system requests and loads. A released flag may only be absent or false.
    /// </summary>
    static void CheckObservedAdoption(JsonElement trace, CampaignCapturedSources captured, JsonElement request)
    {
        CaptureJson.Text(trace, "state", "observed");
        CaptureJson.Text(trace, "profile_id", captured.CandidateId);
        CaptureJson.Text(trace, "nonce", captured.Nonce);
        CaptureJson.Text(trace, "system_source", "capture");
        foreach (var counter in new[] { "system_retentions", "game_requests", "game_reads", "game_loads", "network_loads" })
            CaptureJson.Number(trace, counter, 1);
        CaptureJson.Number(trace, "system_requests", 0);
        CaptureJson.Number(trace, "system_loads", 0);
        CaptureJson.Member(trace, "network_observed", JsonValueKind.True);
        if (trace.TryGetProperty("released", out var released) && released.ValueKind != JsonValueKind.False)
            throw new InvalidDataException("Campaign retention was released before arrival authorization.");
        var consumers = CaptureJson.Member(trace, "system_consumers", JsonValueKind.Object);
        // A count of three plus the three named checks means no other consumer is allowed, and
        // each named consumer must be exactly 1.
        if (consumers.EnumerateObject().Count() != 3) throw new InvalidDataException("Unexpected system consumer set.");
        foreach (var consumer in new[] { "app.GameSystem", "app.BackStageManager", "app.GuiManager" })
            CaptureJson.Number(consumers, consumer, 1);
        var runtime = CaptureJson.Member(trace, "network_runtime", JsonValueKind.Object);
        var identity = request.GetProperty("network_guest").GetProperty("identity");
        // The observed network runtime must deep-equal the guest identity from the prepared
        // request.
        if (!JsonNode.DeepEquals(JsonNode.Parse(runtime.GetRawText()), JsonNode.Parse(identity.GetRawText())))
            throw new InvalidDataException("Observed campaign network identity differs from the guest.");
    }

    public string CampaignBackupsDirectory => Path.Combine(Root, "campaign_backups");

    /// <summary>
    /// Validates the campaign id and the optional backup id against IdPattern before joining any
    /// path. Without a backup id it returns the per-campaign folder, and it checks the result with
    /// RejectLinks before returning it.
    /// </summary>
    string CampaignBackupDirectory(string campaignId, string? backupId = null)
    {
        if (campaignId is null || !IdPattern.IsMatch(campaignId) || (backupId is not null && !IdPattern.IsMatch(backupId)))
            throw new InvalidDataException("Invalid campaign backup identity.");
        var directory = Path.Combine(CampaignBackupsDirectory, campaignId);
        if (backupId is not null) directory = Path.Combine(directory, backupId);
        RejectLinks(directory);
        return directory;
    }
}
