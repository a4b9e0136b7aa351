/*
 * Manages the campaign handoff and host checkpoint steps on disk, and talks to a running host game
 * through request and response files. BindHostCheckpoint writes a host manifest, and for schema 2
 * a story baseline, into an adoption stage's sources folder. The ReadBound readers check those
 * files against the job again on every read. PrepareCampaignHandoff copies the captured unit-zero
 * saves into a hidden staging folder, verifies it and moves it to handoff. ActivateCampaignHandoff
 * then records an armed activation beside the capture, under the same handoff.lock. The host
 * probes write a challenge file in Root and return callbacks that poll the game's answer.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rensania;

public sealed partial class SaveProfiles {
    SaveProfile StageCampaignCheckpointUnderLease(string guestProfileId, CampaignCheckpointBundle bundle,
        string name, string requiredCharacterAccount = null) {
        if (bundle == null) throw new ArgumentNullException(nameof(bundle));
        // Reopens the bundle from its directory and recorded manifest hash, so every later read,
        // including the manifest and story passed on below, comes from this verified instance and
        // not from the caller's object.
        var verified = CampaignCheckpointBundle.Open(bundle.DirectoryPath, bundle.ManifestSha256);
        var source = CurrentCharacterSource(guestProfileId, requiredCharacterAccount);
        // The ownership check runs only when a character account is demanded; without one, any
        // current character source is used.
        if (requiredCharacterAccount != null)
            ValidateOwnedCampaignAccount(source.Root, source.Hashes, requiredCharacterAccount);
        // Character bytes exist only when the source has a selected checkpoint; otherwise null is
        // passed on and the copy runs without one.
        byte[] character = source.Checkpoint is { } selected
            ? ReadManagedArtifact(CharacterCheckpointPath(guestProfileId, CaptureJson.String(selected, "Id"))).Bytes
            : null;
        var manifest = verified.Manifest;
        // Campaign, host and checkpoint identity all come from the verified manifest. The story is
        // passed only when the bundle has one.
        return CopyCampaignCandidate(source.Root, Path.Combine(verified.DirectoryPath, "save"), guestProfileId,
            CaptureJson.String(manifest, "CampaignId"), CaptureJson.String(manifest, "HostSteamId"),
            manifest.GetProperty("Checkpoint").GetInt32(), name, source.Hashes, null,
            null, null, verified.ReadManifest(), character,
            verified.HasStory ? verified.ReadStory() : null);
    }

    /// <summary>
    /// Parses the manifest against the job's snapshot hash and then demands that its campaign,
    /// host, checkpoint and revision equal the job's. The manifest's Files object, mapped from file
    /// name to Sha256, must also match the job's recorded host hashes, so a snapshot with the same
    /// header but different files is rejected.
    /// </summary>
    static void CheckHostCheckpoint(CampaignAdoptionJob job, byte[] bytes) {
        var manifest = CampaignCheckpointBundle.InspectManifest(bytes, job.HostSnapshotSha256);
        CaptureJson.Text(manifest, "CampaignId", job.HostCampaignId);
        CaptureJson.Text(manifest, "HostSteamId", job.HostSteamId);
        CaptureJson.Number(manifest, "Checkpoint", job.Checkpoint);
        CaptureJson.Number(manifest, "Revision", job.HostRevision.Value);
        if (!SameHashes(manifest.GetProperty("Files").EnumerateObject().ToDictionary(
                item => item.Name, item => CaptureJson.String(item.Value, "Sha256")), job.HostHashes))
            throw new InvalidDataException("Adoption source differs from its offered snapshot.");
    }

    static void BindHostCheckpoint(string stage, CampaignAdoptionJob job, byte[] bytes, byte[] story) {
        // The snapshot hash is set from the raw bytes before any parsing, so InspectManifest and
        // CheckHostCheckpoint below validate against exactly what is written to disk.
        job.HostSnapshotSha256 = Convert.ToHexString(SHA256.HashData(bytes));
        var manifest = CampaignCheckpointBundle.InspectManifest(bytes, job.HostSnapshotSha256);
        // Revision is copied from the manifest before CheckHostCheckpoint, because that check
        // compares the manifest's Revision with job.HostRevision.
        job.HostRevision = manifest.GetProperty("Revision").GetInt64();
        CheckHostCheckpoint(job, bytes);
        string path = Path.Combine(stage, "sources", "host-manifest.json");
        RejectLinks(path);
        // CreateNew throws if a host manifest already exists, so a stage can be bound only once.
        // Flush(true) pushes the bytes to disk before the story is handled.
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            output.Write(bytes);
            output.Flush(true);
            // Schema 2 manifests need a story baseline. It is inspected against the manifest
            // before being written, and it also uses CreateNew so it cannot overwrite an earlier
            // one.
            if (manifest.GetProperty("Schema").GetInt32() == 2) {
                if (story == null) throw new InvalidDataException("Campaign adoption omitted the host story baseline.");
                CampaignCheckpointBundle.InspectStory(story, manifest);
                using var storyOut = new FileStream(Path.Combine(stage, "sources", "host-story.json"),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None);
                storyOut.Write(story);
                storyOut.Flush(true);
            }
        }
    }

    /// <summary>
    /// Returns null for a job with no bound snapshot. Otherwise it returns the stored manifest
    /// bytes after checking them against the job again, so a file changed on disk after binding is
    /// rejected on every read.
    /// </summary>
    static byte[] ReadBoundHostCheckpoint(string directory, CampaignAdoptionJob job) {
        string path = Path.Combine(directory, "sources", "host-manifest.json");
        RejectLinks(path);
        // An unbound job must have no manifest file at all. A leftover file or directory there is
        // treated as corrupt rather than ignored.
        if (job.HostSnapshotSha256 == null) {
            if (File.Exists(path) || Directory.Exists(path)) throw new InvalidDataException(
                "Adoption contains an unbound host manifest.");
            return null;
        }
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The manifest must be 2 to 16384 bytes. This check runs before the buffer is allocated,
        // so an oversized file is never read into memory.
        if (input.Length < 2 || input.Length > 16 * 1024) throw new InvalidDataException(
            "Host snapshot manifest exceeds bounds.");
        var bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes);
        CheckHostCheckpoint(job, bytes);
        var manifest = CampaignCheckpointBundle.InspectManifest(bytes, job.HostSnapshotSha256);
        // For schema 2 the story file is read and inspected here too, only to fail early; its
        // bytes are discarded.
        if (manifest.GetProperty("Schema").GetInt32() == 2)
            ReadBoundHostStoryFile(directory, manifest);
        return bytes;
    }

    /// <summary>
    /// When the caller passes an expected snapshot hash, it is compared case-insensitively with the
    /// bound one. A job with no bound hash fails that comparison and throws. Throws as well when no
    /// snapshot is bound or the manifest is not schema 2, because ReadBoundHostStoryFile demands
    /// schema 2.
    /// </summary>
    public JsonElement GetCampaignAdoptionStory(string candidateId, string expectedSnapshotSha256 = null) {
        var job = GetCampaignAdoption(candidateId);
        if (expectedSnapshotSha256 != null && !string.Equals(
                job.HostSnapshotSha256, expectedSnapshotSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The retained story baseline differs from the authenticated host checkpoint.");
        string directory = ProfileDirectory(candidateId);
        byte[] checkpoint = ReadBoundHostCheckpoint(directory, job)
            ?? throw new InvalidDataException("Campaign has no authenticated host snapshot.");
        var manifest = CampaignCheckpointBundle.InspectManifest(checkpoint, job.HostSnapshotSha256);
        // The element returned is the one produced by InspectStory for the stored story bytes.
        return CampaignCheckpointBundle.InspectStory(ReadBoundHostStoryFile(directory, manifest), manifest);
    }

    /// <summary>
    /// Unlike GetCampaignAdoptionStory, this returns null instead of throwing when nothing is bound
    /// or the manifest is schema 1.
    /// </summary>
    static byte[] ReadBoundHostStory(string directory, CampaignAdoptionJob job) {
        byte[] checkpoint = ReadBoundHostCheckpoint(directory, job);
        if (checkpoint == null) return null;
        var manifest = CampaignCheckpointBundle.InspectManifest(checkpoint, job.HostSnapshotSha256);
        if (manifest.GetProperty("Schema").GetInt32() != 2) return null;
        return ReadBoundHostStoryFile(directory, manifest);
    }

    static byte[] ReadBoundHostStoryFile(string directory, JsonElement manifest) {
        // Guards callers that pass a manifest directly: the story file only exists for schema 2.
        CaptureJson.Number(manifest, "Schema", 2);
        byte[] story = ReadLiveHostArtifact(Path.Combine(directory, "sources", "host-story.json"),
            CampaignCheckpointBundle.MaximumStoryBytes);
        CampaignCheckpointBundle.InspectStory(story, manifest);
        return story;
    }

    /// <summary>
    /// With automaticContinue, the capture launch must be bound to a host session or a local owner,
    /// and a local owner's capture selection is checked as well. The result embeds the current
    /// verified preparation and is written only if no activation, claim or failure record exists
    /// yet.
    /// </summary>
    public JsonElement ActivateCampaignHandoff(string candidateId, bool automaticContinue = false,
        CampaignCapturedSources captured = null, CampaignPreparedRequest request = null) {
        if (automaticContinue) {
            var launch = GetCampaignCaptureLaunch(candidateId);
            if (launch.HostSession == null && launch.LocalOwner == null)
                throw new InvalidOperationException("Automatic campaign entry requires a bound native capture.");
            if (launch.LocalOwner != null) RequireOwnedCampaignCaptureSelection(candidateId, launch.LocalOwner);
        }
        captured = ReuseCapturedSources(candidateId, captured);
        string directory = ProfileDirectory(candidateId);
        string capture = Path.Combine(directory, "capture");
        string published = Path.Combine(directory, "handoff");
        string lockPath = Path.Combine(capture, "handoff.lock");
        RejectLinks(lockPath);
        // FileShare.None on handoff.lock makes this the same exclusive lock that
        // PrepareCampaignHandoff takes, so preparing and activating cannot overlap. The lock is
        // held until the method returns.
        using var operationLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        RequireCapturePlanningSession(captured, capture);
        var current = GetCampaignHandoff(candidateId, captured, request);
        // The activation marker lives in the capture folder, while claim.json and failure.json are
        // looked for in the published handoff folder. Any one of them means a previous attempt,
        // and the job must be recovered instead of re-armed.
        foreach (string preexisting in new[] { "handoff-activation.json", "claim.json", "failure.json" }) {
            string path = Path.Combine(preexisting == "handoff-activation.json" ? capture : published, preexisting);
            RejectLinks(path);
            if (File.Exists(path) || Directory.Exists(path))
                throw new InvalidOperationException("Campaign handoff already has an activation attempt. Recover a fresh job.");
        }
        var activation = JsonSerializer.SerializeToElement(new {
            Schema = 1,
            State = "armed",
            Id = Guid.NewGuid().ToString("N"),
            Preparation = current,
            AutomaticContinue = automaticContinue
        });
        // The planning session is checked again right before the write, because GetCampaignHandoff
        // and the file checks ran in between.
        RequireCapturePlanningSession(captured, capture);
        WriteAtomic(Path.Combine(capture, "handoff-activation.json"), activation);
        return activation;
    }

    /// <summary>
    /// Builds the handoff in a fresh .handoff-&lt;guid&gt; folder, verifies it, and only then moves
    /// it to handoff. A failed run therefore leaves only a hidden staging folder, and that folder
    /// blocks later attempts until recovery.
    /// </summary>
    public JsonElement PrepareCampaignHandoff(string candidateId, CampaignCapturedSources captured = null,
        CampaignPreparedRequest request = null) {
        captured = ReuseCapturedSources(candidateId, captured);
        request = ReusePreparedRequest(candidateId, captured, request);
        string profile = ProfileDirectory(candidateId);
        string capture = Path.Combine(profile, "capture");
        string published = Path.Combine(profile, "handoff");
        string lockPath = Path.Combine(capture, "handoff.lock");
        RejectLinks(lockPath);
        using var operationLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        RequireCapturePlanningSession(captured, capture);
        RejectLinks(published);
        // Both a published handoff and any leftover staging folder count as an earlier attempt.
        if (File.Exists(published) || Directory.Exists(published) ||
            Directory.GetDirectories(profile, ".handoff-*").Length != 0)
            throw new InvalidOperationException("Campaign handoff already has an attempt. Recover a fresh job before retrying.");
        var plan = GetCampaignCaptureLaunch(candidateId).Plan;
        string staging = Path.Combine(profile, ".handoff-" + Guid.NewGuid().ToString("N"));
        string stagedSave = Path.Combine(staging, "save");
        Directory.CreateDirectory(stagedSave);
        var entries = new List<object>();
        // Each unit-zero name maps to a plan file: data00-1.bin takes plan.Files[2], and every
        // other name takes plan.Files[0]. So all other names receive identical copies of the same
        // captured file.
        foreach (string name in UnitZeroFiles) {
            var file = plan.Files[name == "data00-1.bin" ? 2 : 0];
            string source = Path.Combine(capture, "save", file.CaptureFile);
            // The bytes are read with the plan's readable hash, and the same hash is recorded as
            // the entry's Sha256.
            byte[] data = ReadCampaignFile(source, file.ReadableHash);
            string destination = Path.Combine(stagedSave, name);
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                output.Write(data);
                output.Flush(true);
            }
            // The staged copy keeps the capture file's last-write time.
            File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
            entries.Add(new { File = name, SourceRole = file.Role, SourceKind = file.Kind, SourceFile = file.CaptureFile,
                Sha256 = file.ReadableHash, Bytes = data.Length });
        }
        var preparation = JsonSerializer.SerializeToElement(new {
            Schema = 1,
            State = "prepared",
            Id = Guid.NewGuid().ToString("N"),
            captured.CandidateId,
            captured.CaptureId,
            captured.JobId,
            captured.Nonce,
            captured.CompletionSha256,
            RequestId = request.Id,
            request.RequestSha256,
            Mount = GameMount.ForGame(Path.Combine(published, "save")),
            Files = entries
        });
        WriteAtomic(Path.Combine(staging, "preparation.json"), preparation);
        // Verification reads from staging but compares the mount with the published path, and it
        // checks the staged working files' hashes. The captured sources and request are resolved
        // again here rather than reusing the earlier values.
        CheckCampaignHandoff(staging, published, ReuseCapturedSources(candidateId, captured),
            ReusePreparedRequest(candidateId, captured, request), plan, verifyInitialWorkingFiles: true);
        RequireCapturePlanningSession(captured, capture);
        // The move happens only after the planning session is confirmed one last time.
        MovePreparedDirectory(staging, published);
        return preparation;
    }

    public JsonElement GetCampaignHandoff(string candidateId, CampaignCapturedSources captured = null,
        CampaignPreparedRequest request = null) {
        captured = ReuseCapturedSources(candidateId, captured);
        request = ReusePreparedRequest(candidateId, captured, request);
        var plan = GetCampaignCaptureLaunch(candidateId).Plan;
        string directory = Path.Combine(ProfileDirectory(candidateId), "handoff");
        // Directory and destination are the same here, and verifyInitialWorkingFiles defaults to
        // true. So every read of a published handoff also checks the working save hashes.
        return CheckCampaignHandoff(directory, directory, captured, request, plan);
    }

    /// <summary>
    /// Validates preparation.json against the captured identity, the request, the mount for
    /// destination and the plan. Entries must follow the order of UnitZeroFiles. With
    /// verifyInitialWorkingFiles, the save folder's current hashes must contain the unit-zero set
    /// and match the plan.
    /// </summary>
    JsonElement CheckCampaignHandoff(string directory, string destination, CampaignCapturedSources captured,
        CampaignPreparedRequest request, CampaignCapturePlan plan, bool verifyInitialWorkingFiles = true) {
        string path = Path.Combine(directory, "preparation.json");
        RejectLinks(path);
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Preparation files are limited to 2 to 65536 bytes before being read.
        if (input.Length < 2 || input.Length > 64 * 1024)
            throw new InvalidDataException("Campaign handoff preparation exceeds supported bounds.");
        var bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes);
        using var document = CaptureJson.Parse(bytes);
        var prepared = document.RootElement;
        CheckCampaignRequestIdentity(prepared, captured);
        CaptureJson.Text(prepared, "State", "prepared");
        if (!IdPattern.IsMatch(CaptureJson.String(prepared, "Id"))) throw new InvalidDataException(
            "Invalid campaign handoff ID.");
        CaptureJson.Text(prepared, "RequestId", request.Id);
        RequireHash(CaptureJson.String(prepared, "RequestSha256"), request.RequestSha256);
        CheckHistoricalMount(prepared, "Mount", GameMount.ForGame(Path.Combine(destination, "save")), path);
        var files = CaptureJson.Member(prepared, "Files", JsonValueKind.Array);
        // Compared with UnitZeroFiles.Length instead of a fixed number, so the check follows that
        // list.
        if (files.GetArrayLength() != UnitZeroFiles.Length)
            throw new InvalidDataException("Campaign handoff must contain the four unit-zero files.");
        string save = Path.Combine(directory, "save");
        var working = verifyInitialWorkingFiles ? ReadVerifiedHashes(save) : null;
        if (working != null) RequireUnitZero(working);
        for (int i = 0; i < UnitZeroFiles.Length; ++i) {
            string name = UnitZeroFiles[i];
            var planFile = plan.Files[name == "data00-1.bin" ? 2 : 0];
            var item = files[i];
            CaptureJson.Text(item, "File", name);
            CaptureJson.Text(item, "SourceRole", planFile.Role);
            CaptureJson.Text(item, "SourceKind", planFile.Kind);
            CaptureJson.Text(item, "SourceFile", planFile.CaptureFile);
            RequireHash(CaptureJson.String(item, "Sha256"), planFile.ReadableHash);
            if (working != null) RequireHash(working[name], planFile.ReadableHash);
            // Bytes is checked against the capture's source file, not the copy under save. A
            // source that was changed or removed fails here.
            string source = Path.Combine(ProfileDirectory(captured.CandidateId), "capture", "save", planFile.CaptureFile);
            RejectLinks(source);
            CaptureJson.Number(item, "Bytes", new FileInfo(source).Length);
        }
        // Clone detaches the element from the JsonDocument, which is disposed when the method
        // returns.
        return prepared.Clone();
    }

    public CampaignHostProbe BeginCampaignHostProbe(string profileId, string nonce) {
        // The stopwatch starts here, so elapsed times count from this call. The play and export
        // variants below differ only in the flags they pass.
        var timer = Stopwatch.StartNew();
        return BeginCampaignHostProbe(profileId, nonce, HostProcessIdentity, () => timer.ElapsedMilliseconds);
    }

    public CampaignHostProbe BeginCampaignPlayHostProbe(string profileId, string nonce) {
        var timer = Stopwatch.StartNew();
        return BeginCampaignHostProbe(profileId, nonce, HostProcessIdentity, () => timer.ElapsedMilliseconds, true);
    }

    public CampaignHostProbe BeginCampaignExportHostProbe(string profileId, string nonce) {
        var timer = Stopwatch.StartNew();
        return BeginCampaignHostProbe(profileId, nonce, HostProcessIdentity, () => timer.ElapsedMilliseconds,
            play: false, exportLoad: true);
    }

    /// <summary>
    /// The returned stream is opened with FileShare.None; while it stays open a second acquisition
    /// fails, and disposing it releases the lease.
    /// </summary>
    public IDisposable AcquireCampaignHostLivenessLease() {
        string path = Path.Combine(Root, "campaign_host_liveness.lock");
        RejectLinks(path);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Writes a challenge request file for the host game and returns a probe. The probe's callbacks
    /// later read the response and check identity and liveness.
    /// </summary>
    internal CampaignHostProbe BeginCampaignHostProbe(string profileId, string nonce,
        Func<string> processIdentity, Func<long> elapsedMilliseconds,
        bool play = false, bool exportLoad = false) {
        // The result of Get is discarded.
        Get(profileId);
        if (nonce == null || !IdPattern.IsMatch(nonce)) throw new InvalidDataException("Invalid host launch nonce.");
        // The process identity taken now is compared on every poll. A restarted or replaced game
        // has a different identity and makes the poll fail.
        string before = processIdentity() ?? throw new InvalidOperationException("The host game is not running.");
        string observer = play ? "campaign_play_host" : "campaign_host";
        // Play probes use campaign_play_host_probe.json and campaign_play_host_presence.json;
        // other probes use campaign_host_probe.json and campaign_host_presence.json. Probes of the
        // same kind therefore share one request path.
        string request = Path.Combine(Root, observer + "_probe.json");
        string response = Path.Combine(Root, observer + "_presence.json");
        // The routing session must be schema 1 and carry this profile and nonce. In owned_campaign
        // mode the observed directory becomes the owned session's directory, whose armed launch
        // must name the same session, guest and nonce. Any other mode must be coop.
        byte[] routingBytes = ReadHostProbeFile(SessionFile);
        string mount;
        string ownedSession = null;
        string observerDirectory = ProfileDirectory(profileId);
        ManagedCampaignRuntime owned = null;
        using (var routing = CaptureJson.Parse(routingBytes)) {
            var root = routing.RootElement;
            CaptureJson.Number(root, "schema", 1);
            CaptureJson.Text(root, "profile_id", profileId);
            CaptureJson.Text(root, "nonce", nonce);
            if (CaptureJson.String(root, "mode") == "owned_campaign") {
                RequireNoOwnedPublication();
                ownedSession = CaptureJson.String(root, "session_id");
                observerDirectory = OwnedCampaignSessionDirectory(ownedSession);
                var launch = ReadManagedArtifact(Path.Combine(observerDirectory, "launch.json")).Value;
                CaptureJson.Number(launch, "Schema", 1);
                CaptureJson.Text(launch, "State", "armed");
                CaptureJson.Text(launch, "Nonce", nonce);
                owned = new ManagedCampaignRuntime(this, launch, null, true, null);
                if (owned.SessionId != ownedSession || owned.GuestProfileId != profileId || owned.Nonce != nonce)
                    throw new InvalidDataException("The host probe belongs to another owned session.");
            } else {
                CaptureJson.Text(root, "mode", "coop");
            }
            // The mount is derived from whichever directory was chosen, and the routing file must
            // advertise exactly that mount.
            mount = GameMount.ForGame(Path.Combine(observerDirectory, "save"));
            CaptureJson.Text(root, "mount", mount);
        }
        string claimPath = Path.Combine(observerDirectory, "host_play_claim.json");
        byte[] expectedClaim = null;
        // Play and export probes also require a claim in the observed directory with exactly four
        // fields: Schema 1, State claimed, this profile and this nonce.
        bool boundLoad = play || exportLoad;
        // Export probes send schema 2 requests and expect schema 2 answers; every other probe uses
        // schema 1.
        int schema = exportLoad ? 2 : 1;
        if (boundLoad) {
            expectedClaim = ReadHostProbeFile(claimPath);
            using var document = CaptureJson.Parse(expectedClaim);
            var value = document.RootElement;
            CaptureJson.Number(value, "Schema", 1);
            CaptureJson.Text(value, "State", "claimed");
            CaptureJson.Text(value, "ProfileId", profileId);
            CaptureJson.Text(value, "Nonce", nonce);
            if (value.EnumerateObject().Count() != 4) throw new InvalidDataException(
                "Unexpected host observer claim fields.");
        }
        string challenge = Guid.NewGuid().ToString("N");
        object requestDocument = new { Schema = schema, Challenge = challenge, ProfileId = profileId, Nonce = nonce };
        // Elapsed time is measured from before the request is written.
        long challengeStarted = elapsedMilliseconds();
        WriteAtomic(request, requestDocument);
        // The request is read back and checked, and these exact bytes are kept. If another probe
        // later overwrites the shared request file, poll sees different bytes and stops accepting
        // answers.
        byte[] requestBytes = ReadHostProbeFile(request);
        using (var requested = CaptureJson.Parse(requestBytes))
            CheckHostProbeIdentity(requested.RootElement, challenge, profileId, nonce, response: false, schema: schema);
        // Returns null when the owned runtime may surrender, when the game process changed, or
        // when the request file no longer matches. Otherwise the live presence file must answer
        // this challenge with exactly the response field set. No play flag is passed, so
        // GameLoadId is not among the expected fields.
        Func<long?> poll = () => {
                var observation = owned?.Observe();
                if ((observation != null && OwnedRuntimeMaySurrender(observation)) || processIdentity() != before)
                    return null;
                if (!FixedEqual(ReadHostProbeFile(request), requestBytes)) return null;
                using var answer = CaptureJson.Parse(ReadHostProbeFile(response, liveResponse: true));
                var value = answer.RootElement;
                CheckHostProbeIdentity(value, challenge, profileId, nonce, response: true, schema: schema);
                // A true Playing yields the owned session's gameplay load (0 outside one), and
                // false yields null.
                return value.GetProperty("Playing").GetBoolean() ? observation?.GameLoadId ?? 0 : (long?)null;
            };
        // The boolean callback is just poll() != null, so both callbacks repeat the full set of
        // checks each time.
        return new CampaignHostProbe(challenge, profileId, nonce, before,
            () => elapsedMilliseconds() - challengeStarted,
            () => poll() != null, poll,
            mount, ownedSession);
    }

    /// <summary>
    /// Returns null unless exactly one game process is running and it has not exited. The identity
    /// joins the process ID with its UTC start ticks, so a new process that reuses an old ID still
    /// gives a different string.
    /// </summary>
    string HostProcessIdentity() {
        var processes = GameProcesses();
        try {
            if (processes.Length != 1) return null;
            var process = processes[0];
            if (process.HasExited) return null;
            return process.Id.ToString(CultureInfo.InvariantCulture) + ":" +
                process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        } finally { foreach (var process in processes) process.Dispose(); }
    }

    static byte[] ReadHostProbeFile(string path, bool liveResponse = false) {
        RejectLinks(path);
        // Live responses allow the game to keep writing or deleting the file while it is read.
        // Request and session files only allow other readers.
        FileShare share = liveResponse ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, share);
        // Probe and presence files must be 2 to 4096 bytes.
        if (input.Length < 2 || input.Length > 4096) throw new InvalidDataException(
            "Host presence file exceeds bounds.");
        var bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes);
        return bytes;
    }

    static void CheckHostProbeIdentity(JsonElement value, string challenge,
        string profileId, string nonce, bool response, bool play = false, int schema = 1) {
        string[] expected = response
            ? new[] { "Schema", "Challenge", "ProfileId", "Nonce", "Playing" }
            : new[] { "Schema", "Challenge", "ProfileId", "Nonce" };
        // GameLoadId is required only for responses checked with play set.
        if (response && play) expected = expected.Append("GameLoadId").ToArray();
        string[] actual = value.EnumerateObject().Select(field => field.Name).ToArray();
        // Equal counts plus no missing expected name mean the field names match exactly. A
        // repeated or extra field makes the count too large.
        if (actual.Length != expected.Length || expected.Except(actual, StringComparer.Ordinal).Any())
            throw new InvalidDataException("Host presence fields differ.");
        CaptureJson.Number(value, "Schema", schema);
        CaptureJson.Text(value, "Challenge", challenge);
        CaptureJson.Text(value, "ProfileId", profileId);
        CaptureJson.Text(value, "Nonce", nonce);
    }

    void CheckCaptureHostSession(string candidateId, CampaignHostSession session) {
        // A null session is accepted without checks.
        if (session == null) return;
        var job = GetCampaignAdoption(candidateId);
        var source = GetPreparedCampaignSources(candidateId);
        // LobbyId must be 1 to 20 plain digits; NumberStyles.None rejects signs and whitespace,
        // and TryParse rejects values above ulong's maximum. So "0", "+5" and 21-digit strings all
        // fail. The session must also name two different players, match the job's host, campaign,
        // bound snapshot and revision, and match the prepared source's guest.
        if (session.LobbyId == null || session.LobbyId.Length > 20 ||
            !ulong.TryParse(session.LobbyId, NumberStyles.None,
                CultureInfo.InvariantCulture, out ulong parsedLobby) || parsedLobby == 0 ||
            session.SessionId == null || !IdPattern.IsMatch(session.SessionId) ||
            session.JoinId == null || !IdPattern.IsMatch(session.JoinId) ||
            session.HostSteamId == session.GuestSteamId ||
            session.HostSteamId != job.HostSteamId || session.GuestSteamId != source.GuestSteamId ||
            session.CampaignId != job.HostCampaignId || job.HostSnapshotSha256 == null ||
            session.SnapshotSha256 != job.HostSnapshotSha256 || session.Revision != job.HostRevision)
            throw new InvalidDataException("Capture host session differs from the prepared source binding.");
    }

    /// <summary>
    /// Works like the liveness lease, on a separate lock file, so story probes and liveness leases
    /// do not block each other.
    /// </summary>
    public IDisposable AcquireCampaignHostStoryLease() {
        string path = Path.Combine(Root, "campaign_host_story.lock");
        RejectLinks(path);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public CampaignHostStoryProbe BeginCampaignHostStoryProbe(LiveHostCheckpointBinding source,
        Func<CampaignHostProbe> current, CampaignAffinityRequest affinity = null) {
        var timer = Stopwatch.StartNew();
        return BeginCampaignHostStoryProbe(source, current, HostProcessIdentity,
            () => timer.ElapsedMilliseconds, affinity);
    }

    internal CampaignHostStoryProbe BeginCampaignHostStoryProbe(LiveHostCheckpointBinding source,
        Func<CampaignHostProbe> current, Func<string> processIdentity, Func<long> elapsed,
        CampaignAffinityRequest affinity = null) {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(current);
        // A source without a story hash is refused before any files are read.
        if (source.StorySha256 == null) throw new InvalidDataException(
            "Export a host checkpoint with its story baseline first.");
        Get(source.ProfileId);
        byte[] routingBytes = ReadHostProbeFile(SessionFile);
        using (var routing = CaptureJson.Parse(routingBytes)) {
            var root = routing.RootElement;
            CaptureJson.Number(root, "schema", 1);
            CaptureJson.Text(root, "profile_id", source.ProfileId);
            CaptureJson.Text(root, "nonce", source.Nonce);
            // Unlike the gameplay probe, either mode is accepted here. The mount must equal the
            // one reported by the currently observed gameplay probe, and a null probe or mount
            // means no host gameplay is observed.
            string mode = CaptureJson.String(root, "mode");
            if (mode != "coop" && mode != "owned_campaign")
                throw new InvalidDataException("Host story requires a host-capable mount.");
            string mount = current()?.Mount ??
                throw new InvalidOperationException("Host gameplay is not currently observed.");
            CaptureJson.Text(root, "mount", mount);
        }
        // Checked after the routing checks and before the request is written, so no request is
        // issued for an exported game that is no longer current.
        if (!ExportedCheckpointSourceCurrent())
            throw new InvalidOperationException("The exported host game is no longer current.");
        string challenge = Guid.NewGuid().ToString("N");
        string request = Path.Combine(Root, "campaign_story_probe.json");
        string response = Path.Combine(Root, "campaign_story_presence.json");
        var document = new Dictionary<string, object> {
            ["Schema"] = 1,
            ["Challenge"] = challenge,
            ["ProfileId"] = source.ProfileId,
            ["Nonce"] = source.Nonce,
            ["GameLoadId"] = source.GameLoadId,
            ["Expires"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 10
        };
        // ActorIds is present only when an affinity request is given.
        if (affinity != null) document["ActorIds"] = affinity.ActorIds;
        WriteAtomic(request, document);
        byte[] requestBytes = ReadHostProbeFile(request);
        // The routing bytes and the request bytes read back here are captured for
        // ObserveCampaignHostStory, which performs every observation of this probe.
        return new CampaignHostStoryProbe(challenge, elapsed,
            () => ObserveCampaignHostStory(source, current, processIdentity, affinity, routingBytes,
                challenge, request, response, requestBytes));
    }
}
