/*
 * Publishes, binds and hands off captures taken while a native worker is still running, and
 * restores the save-routing file around launches. A host checkpoint is staged from the worker's
 * export directory, each file is checked against the captured hashes and source timestamps, and
 * the staging directory is moved into a directory keyed by campaign and revision; every path,
 * including republication, ends in the same manifest comparison. Guest and owned compositions are
 * recorded once in live-completion.json. Their sessions are then prepared and activated under the
 * routing lease, and each step re-checks the worker's nonce and process identity before ownership
 * of the process moves to a ManagedCampaignRuntime.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rensania;

/// <summary>Coordinates native saves with exclusively owned Rensania campaign/session branches.</summary>
public sealed partial class SaveProfiles
{
    public string CampaignsDirectory => InternalStorageDirectory("campaigns");

    /// <summary>Publishes the paused host worker's exact capture as an immutable host checkpoint.</summary>
    public CampaignCheckpointBundle PublishLiveHostCheckpoint(string id)
    {
        // The request, the capture and the recorded native file times all come from the same id;
        // the capture's hashes and the times are checked during staging and again in
        // CheckPublishedLiveHostCheckpoint.
        var request = GetLiveHostCheckpointRequest(id);
        var captured = GetCapturedLiveHostCheckpoint(id);
        var times = GetLiveCheckpointFileTimes(id, captured);
        var authority = request.GetProperty("Authority");
        // The destination is keyed by the authority's campaign id and revision, so each revision
        // has one checkpoint directory, and an existing one is never overwritten.
        var root = HostCheckpointDirectory(CaptureJson.String(authority, "CampaignId"), CaptureJson.Integer(authority, "Revision"));
        // Republishing is idempotent: an existing directory is returned only when its manifest
        // matches this request and capture, and otherwise the check throws.
        if (Directory.Exists(root))
        {
            return CheckPublishedLiveHostCheckpoint(request, captured, times, CampaignCheckpointBundle.Read(root));
        }
        // A plain file at the destination path blocks publication instead of being replaced.
        if (File.Exists(root))
        {
            throw new IOException("Host checkpoint destination is occupied.");
        }
        var parent = Path.GetDirectoryName(root)!;
        // Staging sits in the destination's parent so the final move stays within one directory,
        // and the id plus a fresh GUID keeps concurrent or retried exports from sharing a name.
        var temp = Path.Combine(parent, ".live-export-" + id + "-" + Guid.NewGuid().ToString("N"));
        RejectLinks(temp);
        Directory.CreateDirectory(temp);
        try
        {
            var saveExport = Path.Combine(LiveHostExportDirectory(id), "save");
            var saveTemp = Path.Combine(temp, "save");
            // The returned map is indexed below by every UnitZeroFiles name, so a copied set
            // lacking one of them throws before any manifest is written.
            var hashes = CopyVerifiedSet(saveExport, saveTemp);
            var files = new Dictionary<string, object>();
            foreach (var name in UnitZeroFiles)
            {
                var artifact = captured.GetProperty("Files").GetProperty(name);
                // Each copied file's hash must equal the hash the worker captured, so an export
                // that changed after capture is rejected.
                RequireHash(hashes[name], CaptureJson.String(artifact, "Sha256"));
                var output = Path.Combine(temp, "save", name);
                // The native last-write time is restored on the copy, and the manifest records the
                // time read back from the file. The later comparison in
                // CheckPublishedLiveHostCheckpoint depends on this restoration.
                File.SetLastWriteTimeUtc(output, CampaignCheckpointBundle.Timestamp(CaptureJson.String(times, name)));
                files.Add(name, new
                {
                    Sha256 = hashes[name],
                    Bytes = new FileInfo(output).Length,
                    LastWriteUtc = File.GetLastWriteTimeUtc(output).ToString("O")
                });
            }
            // Whether the request declares StorySchema decides both whether story.json is included
            // and whether the manifest is schema 2 (with story) or 1 (without).
            var storyAvailable = request.TryGetProperty("StorySchema", out _);
            if (storyAvailable)
            {
                var storyPath = Path.Combine(LiveHostExportDirectory(id), "story.json");
                // The story is bounded by MaximumStoryBytes and must be at least 2 bytes, and its
                // hash must match the capture's Story fingerprint before it is written into
                // staging.
                var story = ReadLiveHostArtifact(storyPath, CampaignCheckpointBundle.MaximumStoryBytes);
                RequireHash(LiveHostHash(story), CaptureJson.String(captured.GetProperty("Story"), "Sha256"));
                File.WriteAllBytes(Path.Combine(temp, "story.json"), story);
            }
            // Checkpoint is fixed at 4, and CheckPublishedLiveHostCheckpoint requires that value.
            // CreatedUtc is never compared, so an earlier publication with another creation time
            // still matches.
            var manifest = JsonSerializer.SerializeToNode(new
            {
                Schema = storyAvailable ? 2 : 1,
                Kind = "dd2gether.campaign-checkpoint",
                Id = id,
                CampaignId = CaptureJson.String(authority, "CampaignId"),
                SourceProfileId = CaptureJson.String(request, "ProfileId"),
                HostSteamId = CaptureJson.String(authority, "HostSteamId"),
                Revision = CaptureJson.Integer(authority, "Revision"),
                Checkpoint = 4,
                CreatedUtc = DateTime.UtcNow.ToString("O"),
                Files = files
            })!;
            if (storyAvailable)
            {
                // The captured Story fingerprint is copied as is, so its Sha256 and Bytes are what
                // CheckPublishedLiveHostCheckpoint later compares against the capture.
                manifest["Story"] = JsonSerializer.SerializeToNode(captured.GetProperty("Story"));
            }
            WriteAtomic(Path.Combine(temp, "manifest.json"), manifest);
            // The staged bundle is read back as a complete checkpoint, and the capture is re-read
            // right before the move. A failure in either lands in the catch, which deletes the
            // staging copy.
            CampaignCheckpointBundle.Read(temp);
            GetCapturedLiveHostCheckpoint(id);
            MovePreparedDirectory(temp, root);
        }
        catch
        {
            // A failed export removes its staging copy; a retry stages under a fresh name.
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            throw;
        }
        // The same full comparison runs whether this call or an earlier one published the
        // directory.
        return CheckPublishedLiveHostCheckpoint(request, captured, times, CampaignCheckpointBundle.Read(root));
    }
    /// <summary>
    /// Compares a bundle's manifest field by field with the request, its Authority and the capture:
    /// identity, revision, checkpoint 4, story coverage and fingerprint, and each Unit 0 file's
    /// hash, size and parsed timestamp. It returns the bundle unchanged.
    /// </summary>
    private static CampaignCheckpointBundle CheckPublishedLiveHostCheckpoint(JsonElement request, JsonElement captured, JsonElement times, CampaignCheckpointBundle bundle)
    {
        var authority = request.GetProperty("Authority");
        CaptureJson.Text(bundle.Manifest, "Id", CaptureJson.String(request, "Id"));
        CaptureJson.Text(bundle.Manifest, "SourceProfileId", CaptureJson.String(request, "ProfileId"));
        foreach (var name in new[] { "CampaignId", "HostSteamId" }) { CaptureJson.Text(bundle.Manifest, name, CaptureJson.String(authority, name)); }
        CaptureJson.Number(bundle.Manifest, "Revision", CaptureJson.Integer(authority, "Revision"));
        CaptureJson.Number(bundle.Manifest, "Checkpoint", 4);
        // Coverage must agree both ways: a story in the bundle without StorySchema in the request
        // is rejected, and so is the reverse.
        if (bundle.HasStory != request.TryGetProperty("StorySchema", out _))
        {
            throw new InvalidDataException("Published checkpoint story coverage differs.");
        }
        if (bundle.HasStory)
        {
            var expectedStory = captured.GetProperty("Story");
            var storyFingerprint = bundle.Manifest.GetProperty("Story");
            RequireHash(CaptureJson.String(storyFingerprint, "Sha256"), CaptureJson.String(expectedStory, "Sha256"));
            CaptureJson.Number(storyFingerprint, "Bytes", CaptureJson.Integer(expectedStory, "Bytes"));
        }
        foreach (var name in UnitZeroFiles)
        {
            var expected = captured.GetProperty("Files").GetProperty(name);
            var published = bundle.Manifest.GetProperty("Files").GetProperty(name);
            RequireHash(CaptureJson.String(published, "Sha256"), CaptureJson.String(expected, "Sha256"));
            CaptureJson.Number(published, "Bytes", CaptureJson.Integer(expected, "Bytes"));
            // Timestamps are compared after parsing with Timestamp, not as strings, so two
            // formattings of the same instant compare equal.
            if (CampaignCheckpointBundle.Timestamp(CaptureJson.String(published, "LastWriteUtc")) != CampaignCheckpointBundle.Timestamp(CaptureJson.String(times, name)))
            {
                throw new InvalidDataException("Published checkpoint timestamp differs from its native source.");
            }
        }
        return bundle;
    }

    /// <summary>Binds the native worker's exact, mutually consistent Unit 0 capture to an existing published checkpoint.</summary>
    public LiveHostCheckpointBinding BindLiveHostCheckpoint(string id, CampaignCheckpointBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var request = GetLiveHostCheckpointRequest(id);
        // Binding accepts only a request that passes RequireBoundLiveHostRequest, which publishing
        // does not call.
        RequireBoundLiveHostRequest(request);
        var captured = GetCapturedLiveHostCheckpoint(id);
        // The bundle is re-opened from its directory against its recorded manifest hash, so the
        // comparison below runs on what is on disk rather than on the passed object's contents.
        var verified = CampaignCheckpointBundle.Open(bundle.DirectoryPath, bundle.ManifestSha256);
        CheckPublishedLiveHostCheckpoint(request, captured, GetLiveCheckpointFileTimes(id, captured), verified);
        var authority = request.GetProperty("Authority");
        // The host authority is rebuilt from the request's raw Authority JSON, the same element
        // whose fields the manifest was just compared against.
        var host = JsonSerializer.Deserialize<HostCheckpointAuthority>(authority.GetRawText())!;
        return new LiveHostCheckpointBinding(id, host,
            CaptureJson.String(request, "ProfileId"), CaptureJson.String(request, "Nonce"),
            CaptureJson.String(request, "ProcessIdentity"),
            CaptureJson.Integer(request, "GameLoadId"), verified.ManifestSha256,
            request.TryGetProperty("StorySchema", out _)
                ? CaptureJson.String(captured.GetProperty("Story"), "Sha256")
                : null);
    }
    /// <summary>
    /// Checks a receipt: schema 1, the expected id and state, and a RequestSha256 equal to the
    /// given request hash.
    /// </summary>
    private static void CheckLiveHostReceipt(JsonElement value, string id, string state, string requestHash)
    {
        CaptureJson.Number(value, "Schema", 1);
        CaptureJson.Text(value, "Id", id);
        CaptureJson.Text(value, "State", state);
        RequireHash(CaptureJson.String(value, "RequestSha256"), requestHash);
    }
    /// <summary>
    /// Convert.ToHexString produces uppercase hex, the form compared with the captured Sha256
    /// strings.
    /// </summary>
    private static string LiveHostHash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Reads a whole artifact of between 2 bytes and maximum bytes, inclusive (8192 by default). An
    /// empty or 1-byte file fails, and so does a file one byte over the limit.
    /// </summary>
    private static byte[] ReadLiveHostArtifact(string path, int maximum = 8192)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < 2 || stream.Length > maximum) { throw new InvalidDataException("Live host artifact exceeds bounds."); }
        // The length is taken once from the open stream, and the checked cast throws rather than
        // wrapping if the length exceeds int.
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }
    /// <summary>Returns the exact managed-host observation completed before a retained checkpoint.</summary>
    public JsonElement GetCapturedLiveHostStory(string id)
    {
        var request = GetLiveHostCheckpointRequest(id);
        if (!request.TryGetProperty("StorySchema", out _))
        {
            // Exports whose request lacks StorySchema carry no story observation to return.
            throw new InvalidOperationException("This older export has no bound story observation.");
        }
        return CheckCapturedHostStory(request, GetCapturedLiveHostCheckpoint(id));
    }
    /// <summary>
    /// Validates the exported story.json against the completion's fingerprint and the request, then
    /// returns a detached copy of its root object.
    /// </summary>
    private JsonElement CheckCapturedHostStory(JsonElement request, JsonElement completion)
    {
        var id = CaptureJson.String(request, "Id");
        var fingerprint = CaptureJson.Member(completion, "Story", JsonValueKind.Object);
        // The fingerprint must have exactly two members. Bytes and Sha256 are the two checked
        // below.
        if (fingerprint.EnumerateObject().Count() != 2)
        {
            throw new InvalidDataException("Host story fingerprint fields differ.");
        }
        var story = ReadLiveHostArtifact(Path.Combine(LiveHostExportDirectory(id), "story.json"), CampaignCheckpointBundle.MaximumStoryBytes);
        CaptureJson.Number(fingerprint, "Bytes", story.Length);
        RequireHash(CaptureJson.String(fingerprint, "Sha256"), LiveHostHash(story));
        using var document = CaptureJson.Parse(story);
        var value = document.RootElement;
        CaptureJson.Number(value, "Schema", 1);
        CaptureJson.Text(value, "Kind", "dd2gether.quest-story");
        CaptureJson.Text(value, "Id", id);
        // The story must name the same request hash as the completion, tying it to this capture
        // and not to an earlier request under the same id.
        RequireHash(CaptureJson.String(value, "RequestSha256"), CaptureJson.String(completion, "RequestSha256"));
        CaptureJson.Number(value, "GameLoadId", CaptureJson.Integer(request, "GameLoadId"));
        var trace = completion.GetProperty("Trace");
        var before = CaptureJson.Integer(value, "BeforeFrame");
        var after = CaptureJson.Integer(value, "AfterFrame");
        // Bracketing example: with a first-step ReturnFrame of 120 and a CaptureFrame of 130,
        // before=100 and after=130 pass, while before=121 or after=129 fail. With CopyWorker in
        // the request, after must equal ReadyFrame instead.
        if (
            before < 1 ||
            before > CaptureJson.Integer(trace.GetProperty("Steps")[0], "ReturnFrame") ||
            after <= before ||
            after != CaptureJson.Integer(trace, request.TryGetProperty("CopyWorker", out _) ? "ReadyFrame" : "CaptureFrame"))
        {
            throw new InvalidDataException("Host story observations do not bracket its checkpoint capture.");
        }
        var canonical = CaptureJson.String(value, "Canonical");
        // Exactly 8 top-level members are allowed: the seven checked above plus Canonical.
        // Canonical needs at least 3 characters and at most MaximumStoryBytes UTF-8 bytes.
        if (canonical.Length < 3 || Encoding.UTF8.GetByteCount(canonical) > CampaignCheckpointBundle.MaximumStoryBytes || value.EnumerateObject().Count() != 8)
        {
            throw new InvalidDataException("Host story observation fields or bounds differ.");
        }
        // Clone detaches the element, because the document it came from is disposed when the
        // method returns.
        return value.Clone();
    }
    /// <summary>
    /// A candidate without live-completion.json is resolved through
    /// GetCompletedCampaignVerification, and any state other than live_composed falls back to the
    /// current-source check.
    /// </summary>
    private void RequireManagedCharacterSource(JsonElement campaign)
    {
        var candidate = CaptureJson.String(campaign, "CandidateId");
        if (CaptureJson.String(GetOwnedComposition(candidate), "State") != "live_composed")
        {
            RequireCurrentCharacterSource(campaign);
            return;
        }
        RequireLiveCharacterSource(GetCampaignAdoption(candidate));
    }
    /// <summary>
    /// Confirms the guest's character source still matches job.GuestHashes. Without a personal
    /// checkpoint, no latest.json may exist and the co-op source is hashed; with one, latest.json
    /// must name that checkpoint and hash, and its save directory is hashed.
    /// </summary>
    internal void RequireLiveCharacterSource(CampaignAdoptionJob job)
    {
        RequireNoOwnedPublication();
        var latest = Path.Combine(CharacterCheckpointDirectory(job.GuestProfileId), "latest.json");
        RejectLinks(latest);
        string source;
        if (job.GuestPersonalCheckpointId is null)
        {
            // Any latest.json appearing means a checkpoint was taken after the job recorded none,
            // so preparation no longer reflects the character.
            if (File.Exists(latest) || Directory.Exists(latest)) { throw new InvalidOperationException("The character advanced during guest preparation."); }
            source = CoopSourceDirectory(job.GuestProfileId);
        }
        else
        {
            var description = ReadManagedArtifact(latest).Value;
            CaptureJson.Text(description, "GuestProfileId", job.GuestProfileId);
            CaptureJson.Text(description, "Id", job.GuestPersonalCheckpointId);
            RequireHash(CaptureJson.String(description, "ManifestSha256"), job.GuestPersonalCheckpointSha256!);
            var checkpoint = ReadManagedArtifact(CharacterCheckpointPath(job.GuestProfileId, job.GuestPersonalCheckpointId));
            // The checkpoint's raw bytes must hash to the job's recorded value, so a rewritten
            // checkpoint under the same id is refused.
            RequireHash(job.GuestPersonalCheckpointSha256!, Convert.ToHexString(SHA256.HashData(checkpoint.Bytes)));
            source = CharacterSaveDirectory(checkpoint.Value);
        }
        if (!SameHashes(ReadVerifiedHashes(source), job.GuestHashes))
        {
            throw new InvalidOperationException("The character source changed during guest preparation.");
        }
    }
    /// <summary>
    /// Requires a running guest worker whose launch has a host session, no local owner and the same
    /// nonce, and whose re-attached process identity is unchanged.
    /// </summary>
    private CampaignCaptureLaunch RequireLiveGuestProcess(
        string candidateId, CampaignWorkerProcess process)
    {
        if (process is null || process.HasExited)
        {
            throw new InvalidOperationException("The guest composition process is no longer running.");
        }
        var launch = GetCampaignCaptureLaunch(candidateId);
        if (launch.HostSession is null || launch.LocalOwner is not null || launch.Nonce != process.Nonce)
        {
            throw new InvalidOperationException("The running composition does not belong to this guest attempt.");
        }
        // The attachment is used only to compare the identity and is disposed when the method
        // returns.
        using var attached = AttachCampaignWorkerProcess(candidateId, process.Nonce);
        if (attached.ProcessIdentity != process.ProcessIdentity)
        {
            throw new InvalidOperationException("The guest composition process changed.");
        }
        return launch;
    }
    /// <summary>Makes the exact retained guest composition adoptable and activation-eligible before normal exit.</summary>
    public JsonElement PublishLiveCampaignAdoption(
        string candidateId, string name, CampaignWorkerProcess process,
        JsonElement? validatedArrival = null)
    {
        // Holding the routing lease serialises this with the other live session and activation
        // steps below.
        using var gate = AcquireRoutingLease();
        RequireLiveGuestProcess(candidateId, process);
        var arrival = validatedArrival ?? GetSavedCampaignArrival(candidateId);
        CaptureJson.Text(arrival, "CandidateId", candidateId);
        CaptureJson.Text(arrival, "State", "saved_pending_cold_verification");
        var target = Path.Combine(ProfileDirectory(candidateId), "live-completion.json");
        RejectLinks(target);
        // live-completion.json is write-once, so a candidate's guest composition is published at
        // most once.
        if (File.Exists(target) || Directory.Exists(target))
        {
            throw new InvalidOperationException("This guest composition was already published.");
        }
        // Result repeats the arrival's Files so that GetOwnedComposition can require the two sets
        // to be identical on every later read.
        WriteAtomic(target, new
        {
            Schema = 1,
            State = "live_composed",
            Id = Guid.NewGuid().ToString("N"),
            CandidateId = candidateId,
            ProcessIdentity = process.ProcessIdentity,
            CaptureNonce = process.Nonce,
            Result = new { Schema = 1, State = "saved", CandidateId = candidateId, Files = arrival.GetProperty("Files") },
            Arrival = arrival
        });
        // The final true is passed to PublishCampaignAdoptionUnderLease.
        return PublishCampaignAdoptionUnderLease(candidateId, name, true);
    }
    /// <summary>Prepares a private branch against a composition whose process ownership remains unchanged.</summary>
    public JsonElement PrepareLiveManagedCampaignSession(string campaignId, CampaignPlaySession binding, CampaignWorkerProcess process)
    {
        using var gate = AcquireRoutingLease();
        var candidate = CaptureJson.String(GetManagedCampaign(campaignId), "CandidateId");
        RequireLiveGuestProcess(candidate, process);
        var composition = GetOwnedComposition(candidate);
        // The composition must be the live record written by this same process identity, not a
        // cold-verified one.
        CaptureJson.Text(composition, "State", "live_composed");
        CaptureJson.Text(composition, "ProcessIdentity", process.ProcessIdentity);
        return PrepareManagedCampaignSessionUnderLease(campaignId, binding, process.Nonce);
    }
    /// <summary>Activates a guest only when this exact worker still owns the published composition.</summary>
    public ManagedCampaignStartedProcess ActivateLiveManagedCampaign(
        string sessionId, CampaignPlayPermitWriter publisher,
        Func<CampaignPlayAuthorization> authorize, CampaignWorkerProcess process, CampaignWorkflowRouting routing)
    {
        using var gate = AcquireRoutingLease();
        var session = GetPreparedManagedCampaignSession(sessionId);
        var candidate = CaptureJson.String(
            GetManagedCampaign(CaptureJson.String(session, "CampaignId")), "CandidateId");
        RequireLiveGuestProcess(candidate, process);
        var composition = GetOwnedComposition(candidate);
        CaptureJson.Text(composition, "State", "live_composed");
        CaptureJson.Text(composition, "ProcessIdentity", process.ProcessIdentity);
        // The routing must target this candidate, and the prepared session must carry this
        // worker's nonce.
        if (routing.CandidateId != candidate || CaptureJson.String(session, "Nonce") != process.Nonce)
        {
            throw new InvalidOperationException("Guest handoff changed its private process or routing.");
        }
        // The exact bytes of the live completion are copied into the session so the session keeps
        // the composition it was activated with.
        File.WriteAllBytes(Path.Combine(ManagedSessionDirectory(sessionId), "composition.json"),
            ReadManagedArtifact(Path.Combine(ProfileDirectory(candidate), "live-completion.json")).Bytes);
        // liveHandoff=true skips _requireClosed and the failure-path BlockLaunch in the launch
        // step, and it requires the composition to be live_composed.
        var authority = PrepareManagedCampaignLaunchUnderLease(sessionId, publisher, authorize, true);
        // This guest path passes false where the owned-host activation passes true; the process is
        // then transferred to the runtime together with its recovery information.
        var started = new ManagedCampaignRuntime(this, authority, routing.PreviousRouting, false, candidate);
        process.TransferTo(started);
        started.RetainRecoveryInformation(process);
        WriteAtomic(Path.Combine(ProfileDirectory(candidate), "capture", "guest-session.json"),
            new { Schema = 1, CandidateId = candidate, Nonce = process.Nonce, Session = session });
        return new ManagedCampaignStartedProcess(started, process);
    }
    /// <summary>Binds a native composition already running under that owner to the final activation session.</summary>
    public JsonElement PrepareLiveOwnedCampaignSession(
        string candidateId, OwnedCampaignCaptureBinding binding, string sessionId,
        CampaignWorkerProcess process, JsonElement? validatedArrival = null)
    {
        using var gate = AcquireRoutingLease();
        if (process is null || process.HasExited)
        {
            throw new InvalidOperationException("The composition process is no longer running.");
        }
        // The opposite of the guest check: the launch must have this local owner and no host
        // session.
        var launch = GetCampaignCaptureLaunch(candidateId);
        if (launch.LocalOwner != binding || launch.HostSession is not null || launch.Nonce != process.Nonce)
        {
            throw new InvalidOperationException("The running composition no longer matches the selected owner.");
        }
        RequireOwnedCampaignCaptureSelection(candidateId, binding);
        using (var attached = AttachCampaignWorkerProcess(candidateId, process.Nonce))
        {
            if (attached.ProcessIdentity != process.ProcessIdentity)
            {
                throw new InvalidOperationException("The native composition belongs to another process.");
            }
        }
        var arrival = validatedArrival ?? GetSavedCampaignArrival(candidateId);
        CaptureJson.Text(arrival, "CandidateId", candidateId);
        CaptureJson.Text(arrival, "State", "saved_pending_cold_verification");
        // The session directory must not exist. It is created before the copy and hash check, so
        // an attempt that fails after that point needs a new session id.
        var target = OwnedCampaignSessionDirectory(sessionId);
        if (Directory.Exists(target) || File.Exists(target))
        {
            throw new InvalidOperationException("Use a fresh owned session for the live handoff.");
        }
        var files = arrival.GetProperty("Files");
        // Expected hashes come from the arrival's Files, and RequireUnitZero checks that map
        // before anything is copied.
        var expected = files.EnumerateObject().ToDictionary(file => file.Name,
            file => CaptureJson.String(file.Value, "Sha256"));
        RequireUnitZero(expected);
        Directory.CreateDirectory(target);
        var actual = CopyVerifiedSet(Path.Combine(ProfileDirectory(candidateId), "handoff", "save"),
            Path.Combine(target, "save"));
        // The handoff save is copied and re-hashed, and any difference from the arrival's hashes
        // aborts preparation.
        if (!SameHashes(actual, expected)) { throw new InvalidDataException("Live arrival changed during preparation."); }
        var completion = JsonSerializer.SerializeToElement(new
        {
            Schema = 1,
            State = "live_composed",
            Id = Guid.NewGuid().ToString("N"),
            CandidateId = candidateId,
            ProcessIdentity = process.ProcessIdentity,
            CaptureNonce = process.Nonce,
            Result = new { Schema = 1, State = "saved", CandidateId = candidateId, Files = files },
            Arrival = arrival
        });
        var completionPath = Path.Combine(ProfileDirectory(candidateId), "live-completion.json");
        // A candidate's live completion is written once, so a second handoff is refused even under
        // a fresh session id.
        if (File.Exists(completionPath)) { throw new InvalidOperationException("Live composition was already handed off."); }
        WriteAtomic(completionPath, completion);
        // The completion is re-read from disk, so composition.json and CompletionSha256 both come
        // from the exact bytes written.
        var completed = ReadManagedArtifact(completionPath);
        File.WriteAllBytes(Path.Combine(target, "composition.json"), completed.Bytes);
        var session = JsonSerializer.SerializeToElement(new
        {
            Schema = 1,
            Kind = "dd2gether.owned-session",
            State = "prepared",
            Id = sessionId,
            Nonce = process.Nonce,
            CandidateId = candidateId,
            CharacterId = launch.Plan.GuestProfileId,
            Binding = binding,
            CreatedUtc = DateTime.UtcNow.ToString("O"),
            NativeUnit = 0,
            Checkpoint = 4,
            Mount = GameMount.ForGame(Path.Combine(target, "save")),
            CompletionSha256 = Convert.ToHexString(SHA256.HashData(completed.Bytes)),
            Files = files
        });
        WriteAtomic(Path.Combine(target, "session.json"), session);
        // The returned value is whatever CheckPreparedOwnedCampaignSession returns for the new
        // directory and the completion just written.
        return CheckPreparedOwnedCampaignSession(target, sessionId, completion);
    }
    /// <summary>
    /// Returns live-completion.json when present, after checking schema, state, candidate, nonce
    /// and identity format, and that Result and Arrival list the same files. Otherwise it returns
    /// the completed cold verification.
    /// </summary>
    private JsonElement GetOwnedComposition(string candidateId)
    {
        var path = Path.Combine(ProfileDirectory(candidateId), "live-completion.json");
        RejectLinks(path);
        if (!File.Exists(path)) { return GetCompletedCampaignVerification(candidateId); }
        var value = ReadManagedArtifact(path).Value;
        CaptureJson.Number(value, "Schema", 1);
        CaptureJson.Text(value, "State", "live_composed");
        CaptureJson.Text(value, "CandidateId", candidateId);
        if (!IdPattern.IsMatch(CaptureJson.String(value, "CaptureNonce"))) { throw new InvalidDataException("Invalid live composition nonce."); }
        if (!IdPattern.IsMatch(CaptureJson.String(value, "Id")) || string.IsNullOrWhiteSpace(CaptureJson.String(value, "ProcessIdentity")))
        {
            throw new InvalidDataException("Invalid live composition identity.");
        }
        var arrival = value.GetProperty("Arrival");
        CaptureJson.Number(arrival, "Schema", 1);
        CaptureJson.Text(arrival, "State", "saved_pending_cold_verification");
        CaptureJson.Text(arrival, "CandidateId", candidateId);
        var result = value.GetProperty("Result");
        CaptureJson.Number(result, "Schema", 1);
        CaptureJson.Text(result, "State", "saved");
        CaptureJson.Text(result, "CandidateId", candidateId);
        CampaignColdComparison.Same(result.GetProperty("Files"), arrival.GetProperty("Files"), "live arrival files");
        return value;
    }
    /// <summary>Activates a verified handoff while retaining its exact live worker in ownership.</summary>
    public ManagedCampaignStartedProcess ActivateLiveOwnedCampaign(
        string sessionId, OwnedCampaignPlayPermitWriter publisher,
        Func<OwnedCampaignPlayAuthorization> authorize, CampaignWorkerProcess process, CampaignWorkflowRouting routing)
    {
        using var gate = AcquireRoutingLease();
        // The prepared session is looked up for the publisher's owner, so a session prepared for
        // another owner is not found here.
        var session = GetPreparedOwnedCampaignSession(sessionId, publisher.Binding.OwnerSteamId);
        var candidate = CaptureJson.String(session, "CandidateId");
        var composition = GetOwnedComposition(candidate);
        // The worker must be alive, be routed to this candidate, and carry both the process
        // identity and the capture nonce recorded in the live composition.
        if (process.HasExited || routing.CandidateId != candidate
            || CaptureJson.String(composition, "State") != "live_composed"
            || CaptureJson.String(composition, "ProcessIdentity") != process.ProcessIdentity
            || CaptureJson.String(composition, "CaptureNonce") != process.Nonce)
        {
            throw new InvalidOperationException("Live hosting requires the original composition process.");
        }
        using (var attached = AttachCampaignWorkerProcess(candidate, process.Nonce))
        {
            if (attached.ProcessIdentity != process.ProcessIdentity)
            {
                throw new InvalidOperationException("The composition process changed before handoff.");
            }
        }
        // Passing true lets the launch skip _requireClosed, and a failure does not re-block
        // launches, while the live worker keeps running.
        var authority = PrepareOwnedCampaignLaunchUnderLease(sessionId, publisher, authorize, true);
        var started = new ManagedCampaignRuntime(this, authority, routing.PreviousRouting, true, candidate);
        process.TransferTo(started);
        started.RetainRecoveryInformation(process);
        // host-session.json records the nonce and session used for this activation.
        WriteAtomic(Path.Combine(ProfileDirectory(candidate), "capture", "host-session.json"),
            new { Schema = 1, CandidateId = candidate, Nonce = process.Nonce, Session = session });
        return new ManagedCampaignStartedProcess(started, process);
    }
    /// <summary>Creates an exclusive workflow-owned branch and obtains native authorization before activation.</summary>
    public JsonElement PrepareManagedCampaignLaunch(
        string id, CampaignPlayPermitWriter publisher, Func<CampaignPlayAuthorization> authorize)
    {
        // A regular launch holds the launch lease and calls BlockLaunch before delegating with
        // liveHandoff left false.
        using var gate = AcquireLaunchLease();
        BlockLaunch();
        return PrepareManagedCampaignLaunchUnderLease(id, publisher, authorize);
    }
    /// <summary>
    /// Arms a prepared private session. It checks that the publisher belongs to this session, that
    /// the launch mode matches the composition, and that the permit is current. It then writes the
    /// permit, launch.json and the routing file in that order.
    /// </summary>
    internal JsonElement PrepareManagedCampaignLaunchUnderLease(
        string id, CampaignPlayPermitWriter publisher,
        Func<CampaignPlayAuthorization> authorize, bool liveHandoff = false)
    {
        ArgumentNullException.ThrowIfNull(publisher);
        ArgumentNullException.ThrowIfNull(authorize);
        var directory = ManagedSessionDirectory(id);
        if (publisher.SessionDirectory != directory)
        {
            throw new InvalidOperationException("The play publisher belongs to another private branch.");
        }
        var session = GetPreparedManagedCampaignSession(id);
        var campaign = GetManagedCampaign(CaptureJson.String(session, "CampaignId"));
        // Example: liveHandoff=false against a live_composed candidate throws, and so does true
        // against a cold-verified one, so live compositions are launched only through the live
        // activation methods.
        if ((CaptureJson.String(GetOwnedComposition(CaptureJson.String(campaign, "CandidateId")), "State") == "live_composed") != liveHandoff)
        {
            throw new InvalidOperationException("A live guest composition must retain its original process.");
        }
        var binding = JsonSerializer.Deserialize<CampaignPlaySession>(session.GetProperty("Binding"))!;
        var permit = authorize();
        // The permit must carry the same binding stored with the prepared session.
        if (permit is null || permit.Binding != binding)
        {
            throw new InvalidOperationException("The original host no longer authorizes this private session.");
        }
        publisher.Write(permit);
        var personal = Path.Combine(directory, "personal", "save");
        RejectLinks(personal);
        // The check is on the personal directory itself, so any earlier launch attempt on this
        // session, even a failed one, blocks another.
        if (Directory.Exists(Path.GetDirectoryName(personal)!) || File.Exists(Path.GetDirectoryName(personal)!))
        {
            throw new InvalidOperationException("This session already contains personal checkpoint work.");
        }
        Directory.CreateDirectory(personal);
        var authority = JsonSerializer.SerializeToElement(new
        {
            Schema = 1,
            State = "armed",
            Nonce = CaptureJson.String(session, "Nonce"),
            Session = session
        });
        WriteAtomic(Path.Combine(directory, "launch.json"), authority);
        if (!liveHandoff) { _requireClosed(); }
        // The permit is re-checked before and after the routing file is written, so a permit that
        // lapses mid-launch fails the call.
        permit.RequireCurrent();
        try
        {
            // The routing record uses snake_case keys and always lists UnitZeroFiles as the routed
            // files.
            WriteAtomic(SessionFile, new
            {
                schema = 1,
                mode = "campaign",
                profile_id = CaptureJson.String(session, "GuestProfileId"),
                session_id = id,
                nonce = CaptureJson.String(session, "Nonce"),
                mount = CaptureJson.String(session, "Mount"),
                files = UnitZeroFiles
            });
            permit.RequireCurrent();
            return authority;
        }
        catch
        {
            // On failure, only a regular launch calls BlockLaunch again; a live handoff leaves
            // launch state to its caller.
            if (!liveHandoff) { BlockLaunch(); }
            throw;
        }
    }
    /// <summary>
    /// Returns null when no routing file exists. A directory at that path, or a file over 131,072
    /// bytes (128 KiB), throws instead.
    /// </summary>
    internal byte[]? ReadManagedRouting()
    {
        RejectLinks(SessionFile);
        if (!File.Exists(SessionFile))
        {
            if (Directory.Exists(SessionFile)) { throw new InvalidDataException("Save routing is occupied by a directory."); }
            return null;
        }
        if (new FileInfo(SessionFile).Length > 131_072)
        {
            throw new InvalidDataException("Save routing exceeds supported bounds.");
        }
        return File.ReadAllBytes(SessionFile);
    }
    /// <summary>
    /// Restores the previous routing only when the current file still holds exactly the expected
    /// bytes, and returns false otherwise, including when the file is absent or expected is null. A
    /// null previous deletes the routing.
    /// </summary>
    internal bool RestoreManagedRouting(byte[]? expected, byte[]? previous)
    {
        _requireClosed();
        var actual = ReadManagedRouting();
        if (actual is null || expected is null || !actual.SequenceEqual(expected)) { return false; }
        if (previous is null)
        {
            File.Delete(SessionFile);
        }
        else
        {
            // The replacement is written with CreateNew under a fresh GUID name, flushed to disk
            // and then moved over the routing file, so the file is switched by a rename rather
            // than rewritten in place.
            var staged = SessionFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(previous);
                stream.Flush(true);
            }
            RejectLinks(SessionFile);
            File.Move(staged, SessionFile, true);
        }
        return true;
    }
}
