using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rensania;

/// <summary>Storage layout, leases, routing and verified file helpers the other partial files share.</summary>
public sealed partial class SaveProfiles
{
    // Identities are minted with Guid.ToString("N"): 32 lower-case hex digits.
    static readonly Regex IdPattern = new("^[a-f0-9]{32}$");
    static readonly Regex Sha256Pattern = new("^[a-fA-F0-9]{64}$");
    // The names native DD2 gives its saves: system data data00-1.bin, then NativeSaveFile(index)
    // for the 15 gameplay files of slots 1 to 3 (index 0 is data000.bin, 1 to 14 dataNNNSlot.bin).
    static readonly Regex SaveName = new("^data(00-1|000|0(0[1-9]|1[0-4])Slot)\\.bin$");
    // Relaxed escaping keeps names readable for the game-side scripts that read these files.
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    // System data first, then the autosave, inn and Continue files of slot 1.
    static readonly string[] UnitZeroFiles = CampaignCheckpointBundle.Names;
    // Launcher folders that moved under storage/, by their legacy name at the root.
    static readonly (string Legacy, string Relative)[] InternalStorageLayout =
    [
        ("campaigns", "storage/campaigns"),
        ("owned_sessions", "storage/owned_sessions"),
        ("campaign_sessions", "storage/campaign_sessions"),
        ("campaign_incoming", "storage/campaign_incoming"),
        ("live_host_exports", "storage/live_host_exports"),
        ("character_checkpoints", "storage/character_checkpoints"),
        ("campaign_exports", "storage/campaign_exports")
    ];

    readonly object Transaction = new();

    string RecoveryDirectory => Path.Combine(Root, "recovery");
    string OperationsDirectory => Path.Combine(Root, "operations");
    string CacheDirectory => Path.Combine(Root, "cache");

    // Leases and routing

    /// <summary>
    /// The store-wide lease that every launch, routing change and profile write holds. It is
    /// re-entrant on the holding thread, so a holder may call methods that take it again.
    /// </summary>
    public LaunchLease AcquireLaunchLease() => new(Path.Combine(Root, "launch.lock"));

    /// <summary>
    /// Live handoffs rewrite routing while their game keeps running; they hold the same lease as
    /// launches, so the "UnderLease" steps they share with ordinary launches stay serialised.
    /// </summary>
    IDisposable AcquireRoutingLease() => AcquireLaunchLease();

    /// <summary>Routes the next launch to the player's own Steam saves.</summary>
    public void PrepareSolo()
    {
        using var _ = AcquireLaunchLease();
        _requireClosed();
        WriteAtomic(SessionFile, new { schema = 1, mode = "solo" });
    }

    /// <summary>Blocked routing makes the game refuse every save until a workflow routes it again.</summary>
    void BlockLaunch() => WriteAtomic(SessionFile, new { schema = 1, mode = "blocked" });

    /// <summary>Remembers the chosen Character Profile in selected.json.</summary>
    public void Select(string profileId)
    {
        // Get refuses unfinished adoptions, which cannot be selected.
        Get(profileId);
        WriteAtomic(Path.Combine(Root, "selected.json"), new { Schema = 1, ProfileId = profileId });
    }

    /// <summary>The selected Character Profile, or null when none was chosen.</summary>
    public string? SelectedId()
    {
        var path = Path.Combine(Root, "selected.json");
        RejectLinks(path);
        return File.Exists(path) ? CaptureJson.String(ReadManagedArtifact(path).Value, "ProfileId") : null;
    }

    /// <summary>The routing in force before a campaign workflow arms its launch, to return to afterwards.</summary>
    CampaignWorkflowRouting CaptureCampaignWorkflowRoutingUnderLease(string candidateId)
    {
        var current = ReadManagedRouting();
        // A capture routing left by an interrupted attempt is never returned to; its own return
        // destination is.
        return new(candidateId, current is null ? null : CampaignReturnRouting(current));
    }

    /// <summary>The routing a capture returns to, stored in its routing as return_session; JSON null when there was none.</summary>
    static JsonElement CaptureReturnRouting(CampaignWorkflowRouting? routing)
    {
        if (routing?.PreviousRouting is not { } previous) return JsonSerializer.SerializeToElement<object?>(null);
        using var document = CaptureJson.Parse(previous);
        return document.RootElement.Clone();
    }

    static JsonElement CaptureReturnDestination(JsonElement previousRouting) =>
        previousRouting.TryGetProperty("return_session", out var destination)
            ? destination.Clone()
            : throw new InvalidDataException("Capture routing has no return destination.");

    /// <summary>
    /// A capture routing is replaced by the routing it returns to (solo when it had none); any
    /// other routing, readable or not, is returned as it is.
    /// </summary>
    static byte[] CampaignReturnRouting(byte[] original)
    {
        try
        {
            using var document = CaptureJson.Parse(original);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("mode", out var mode) ||
                mode.ValueKind != JsonValueKind.String || mode.GetString() != "capture") return original;
            var destination = CaptureReturnDestination(root);
            return destination.ValueKind == JsonValueKind.Null
                ? JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, mode = "solo" })
                : JsonSerializer.SerializeToUtf8Bytes(destination);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException) { return original; }
    }

    /// <summary>
    /// The game's save_status.json state for the launch with this nonce (for example "ready" or
    /// "blocked"), or null when the status belongs to another launch.
    /// </summary>
    string ReadStatus(string nonce, out string error)
    {
        error = null;
        var status = ReadManagedArtifact(StatusFile).Value;
        CaptureJson.Number(status, "schema", 1);
        if (CaptureJson.String(status, "nonce") != nonce) return null;
        if (status.TryGetProperty("error", out var message) && message.ValueKind == JsonValueKind.String) error = message.GetString();
        return CaptureJson.String(status, "state");
    }

    /// <summary>A character migration is pending while any stored profile still has the old character layout.</summary>
    bool NeedsCharacterMigration() =>
        ReadCatalog(ProfilesDirectory, ReadProfileMetadata).Concat(ReadCatalog(OperationsDirectory, ReadProfileMetadata))
            .Any(profile => profile.CharacterLayout == 0);

    // Writing and copying

    /// <summary>Replaces a file whole: the bytes go to a flushed temporary beside it, then move over it.</summary>
    internal static void WriteAtomic(string path, byte[] bytes) => WritePublicationBytes(path, bytes);

    internal static void WriteAtomic<T>(string path, T value) => WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));

    /// <summary>
    /// Writes one permit document. An active permit whose expiry passed while it was written
    /// fails, so its writer revokes it instead of leaving a stale grant.
    /// </summary>
    static void WriteCampaignPermit<T>(string path, T permit, bool active, long expires)
    {
        WriteAtomic(path, permit);
        if (active && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= expires)
            throw new InvalidOperationException("Native campaign permit expired while it was published.");
    }

    /// <summary>Publishes or revokes a guest session's play permit, primary first, then its backup.</summary>
    void AlterManagedSession(string id, long sequence, bool active, long issued, long expires, Action requireCurrent)
    {
        var directory = ManagedSessionDirectory(id);
        var session = ReadManagedArtifact(Path.Combine(directory, "session.json"));
        var publisher = ReadManagedArtifact(Path.Combine(directory, "play-publisher.json")).Value;
        // The permit belongs to the exact session bytes the publisher was created for.
        CaptureJson.Text(publisher, "Id", id);
        RequireHash(CaptureJson.String(publisher, "SessionSha256"), Sha256Hex(session.Bytes));
        // A revocation carries no authority to check.
        requireCurrent?.Invoke();
        var permit = new
        {
            Schema = 1, Id = id, Nonce = CaptureJson.String(publisher, "Nonce"),
            GuestProfileId = CaptureJson.String(session.Value, "GuestProfileId"), Sequence = sequence,
            State = active ? "active" : "revoked", IssuedAtUnixUtc = issued, ExpiresAtUnixUtc = expires
        };
        WriteCampaignPermit(Path.Combine(directory, "play-permit.json"), permit, active, expires);
        WriteCampaignPermit(Path.Combine(directory, "play-permit-backup.json"), permit, active, expires);
    }

    /// <summary>
    /// Copies a save set into a new or empty folder, keeping each file's write time, and returns
    /// the copy's hashes. Source and copy must hash the same, so a save written meanwhile fails.
    /// </summary>
    static Dictionary<string, string> CopyVerifiedSet(string sourceDirectory, string destinationDirectory)
    {
        var hashes = ReadVerifiedHashes(sourceDirectory);
        RejectLinks(destinationDirectory);
        Directory.CreateDirectory(destinationDirectory);
        foreach (var (name, sha256) in hashes)
        {
            var source = Path.Combine(sourceDirectory, name);
            var destination = Path.Combine(destinationDirectory, name);
            var bytes = ReadCampaignFile(source, sha256);
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                output.Flush(true);
            }
            File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
        }
        var copied = ReadVerifiedHashes(destinationDirectory);
        if (!SameHashes(copied, hashes) || !SameHashes(ReadVerifiedHashes(sourceDirectory), hashes))
            throw new IOException("Save files changed while they were copied: " + sourceDirectory);
        return copied;
    }

    static void CopyVerifiedFile(string source, string destination)
    {
        RejectLinks(source);
        var bytes = File.ReadAllBytes(source);
        WriteAtomic(destination, bytes);
        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
        if (Hash(source) != Sha256Hex(bytes) || Hash(destination) != Sha256Hex(bytes))
            throw new IOException("File changed while it was copied: " + source);
    }

    /// <summary>Publishes a finished staging folder under its final name; an existing destination is never replaced.</summary>
    static void MovePreparedDirectory(string prepared, string destination)
    {
        RejectLinks(prepared);
        RejectLinks(destination);
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("The destination folder already exists: " + destination);
        Directory.Move(prepared, destination);
    }

    /// <summary>Moves a legacy root folder to its storage/ location, whose parent may not exist yet.</summary>
    static void MoveLegacyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        MovePreparedDirectory(source, destination);
    }

    /// <summary>Every file below a folder, in ordinal order; a link anywhere in the tree fails.</summary>
    static IEnumerable<string> SafeTreeFiles(string directory)
    {
        RejectLinks(directory);
        foreach (var entry in Directory.GetFileSystemEntries(directory).Order(StringComparer.Ordinal))
        {
            RejectLinks(entry);
            if (!Directory.Exists(entry)) yield return entry;
            else foreach (var file in SafeTreeFiles(entry)) yield return file;
        }
    }

    /// <summary>
    /// Copies a save folder into a new Character Profile. The copy is staged beside the profiles,
    /// checked against expectedHashes when given, handed to stage to finish the record, and only
    /// then published. An adoption candidate also keeps the copy as its template.
    /// </summary>
    SaveProfile CopyProfile(string sourceDirectory, string name, string state,
        Dictionary<string, string>? expectedHashes = null, string? recoveredFromId = null,
        Action<string, SaveProfile>? stage = null)
    {
        name = name?.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64)
            throw new ArgumentException("Enter a name between 1 and 64 characters.");
        var id = Guid.NewGuid().ToString("N");
        var staging = Path.Combine(ProfilesDirectory, ".copy-" + id);
        RejectLinks(staging);
        var hashes = CopyVerifiedSet(sourceDirectory, Path.Combine(staging, "save"));
        if (expectedHashes is not null && !SameHashes(hashes, expectedHashes))
            throw new InvalidDataException("The saves differ from their verified manifest.");
        if (state == SaveProfile.PendingAdoption && !SameHashes(CopyVerifiedSet(Path.Combine(staging, "save"), Path.Combine(staging, "template")), hashes))
            throw new InvalidDataException("The adoption template differs from its working copy.");
        var profile = new SaveProfile
        {
            Id = id, Name = name, CreatedUtc = DateTime.UtcNow.ToString("O"), State = state,
            RecoveredFromId = recoveredFromId, CharacterLayout = 1, TemplateHashes = hashes
        };
        stage?.Invoke(staging, profile);
        WriteAtomic(Path.Combine(staging, "profile.json"), profile);
        _requireClosed();
        MovePreparedDirectory(staging, ProfileDirectory(id));
        return profile;
    }

    // Hashes and reads

    static string Hash(string path)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    static bool FixedEqual(byte[]? left, byte[]? right) =>
        left is not null && right is not null && CryptographicOperations.FixedTimeEquals(left, right);

    /// <summary>The same file names with the same hashes; hex case is ignored and a missing manifest never matches.</summary>
    static bool SameHashes(IReadOnlyDictionary<string, string>? left, IReadOnlyDictionary<string, string>? right) =>
        left is not null && right is not null && left.Count == right.Count &&
        left.All(pair => right.TryGetValue(pair.Key, out var other) && string.Equals(pair.Value, other, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads a save file of at most 64 MiB that must hash to expectedSha256.</summary>
    static byte[] ReadCampaignFile(string path, string expectedSha256)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 64 * 1024 * 1024) throw new InvalidDataException("Save file exceeds supported bounds.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        RequireHash(Sha256Hex(bytes), expectedSha256);
        return bytes;
    }

    /// <summary>A SteamID64 as campaigns record it: exactly 17 ASCII digits, not zero.</summary>
    internal static ulong ReadCampaignSteamId(string steamId)
    {
        if (steamId is null || !Regex.IsMatch(steamId, "^[0-9]{17}$") ||
            !ulong.TryParse(steamId, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value) || value == 0)
            throw new InvalidDataException("Invalid campaign Steam identity.");
        return value;
    }

    /// <summary>
    /// Lists the adventures (slots 1 to 3) that have a gameplay save in a native save folder.
    /// Names, level, pawn and main-pawn state come from the system save when it opens with the
    /// given account, or else with the account of the Steam folder the saves sit in.
    /// </summary>
    public static IReadOnlyList<NativeSaveSlot> InspectNativeSlots(string directory, ulong? steamId = null)
    {
        var present = SaveFiles(directory).Select(Path.GetFileName).ToHashSet(StringComparer.Ordinal);
        NativeSystemSave? system = null;
        if ((steamId ?? SteamDiscovery.SaveFolderSteamId(directory)) is { } account)
            try { system = NativeSystemSave.Read(SaveAccountCodec.ReadValidatedPayload(File.ReadAllBytes(Path.Combine(directory, "data00-1.bin")), account)); }
            catch (Exception exception) when (exception is IOException or ArgumentException or InvalidDataException
                or InvalidOperationException or OverflowException or IndexOutOfRangeException) { /* previews unavailable */ }
        var slots = new List<NativeSaveSlot>();
        for (var slot = 1; slot <= 3; slot++)
        {
            if (!new[] { 0, 1, 4 }.Any(checkpoint => present.Contains(NativeSaveFile((slot - 1) * 5 + checkpoint)))) continue;
            var preview = new NativeSaveSlot(slot);
            // The preview shown is the newest current-format checkpoint, the one an import uses.
            if (system is not null && SupportedCheckpoints(directory, slot) is [var newest, ..])
            {
                preview = system.CharacterPreview(slot, newest);
                try { preview = preview with { HasMainPawn = system.HasMainPawnPreview(slot, newest) }; }
                catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException
                    or ArgumentException or IndexOutOfRangeException) { /* unknown */ }
            }
            slots.Add(preview with { SavedUtc = GameplaySaveTime(directory, slot) });
        }
        return slots;
    }

    // Mounts and evidence

    /// <summary>
    /// A recorded mount must name the folder's current location, unless the folder was relocated
    /// and the relocation record vouches for the artifact that recorded it.
    /// </summary>
    void CheckHistoricalMount(JsonElement value, string field, string expected, string artifact)
    {
        if (CaptureJson.String(value, field) != expected && !IsRelocatedStorageMount(value, field, expected, artifact))
            throw new InvalidDataException("Recorded save mount differs from its storage location: " + field);
    }

    /// <summary>Reads one evidence file of a session folder and records its hash for the final recheck.</summary>
    static JsonElement Artifact(string name, string directory, Dictionary<string, string> artifacts)
    {
        var (bytes, value) = ReadManagedArtifact(Path.Combine(directory, name));
        artifacts.Add(name, Sha256Hex(bytes));
        return value;
    }

    /// <summary>
    /// Session evidence carries the identity every session artifact shares: Schema 1 and the
    /// launch Nonce; a strict artifact, written after launch, also names the session Id and the
    /// hashes of session.json and launch.json it was written against.
    /// </summary>
    static void RequireExactMembers(JsonElement value, bool strict = true)
    {
        CaptureJson.Number(value, "Schema", 1);
        if (!IdPattern.IsMatch(CaptureJson.String(value, "Nonce")) ||
            strict && (!IdPattern.IsMatch(CaptureJson.String(value, "Id")) ||
                       !Sha256Pattern.IsMatch(CaptureJson.String(value, "SessionSha256")) ||
                       !Sha256Pattern.IsMatch(CaptureJson.String(value, "LaunchSha256"))))
            throw new InvalidDataException("Session evidence lacks its session identity.");
    }

    /// <summary>A closed guest session's evidence, checked against its prepared session record.</summary>
    ClosedCampaignCheckpoint ReadClosedCampaignCheckpoint(string id)
    {
        var directory = ManagedSessionDirectory(id);
        var session = CheckManagedSessionSource(directory, id);
        var composition = GetOwnedComposition(CaptureJson.String(GetManagedCampaign(CaptureJson.String(session, "CampaignId")), "CandidateId"));
        // A live composition's game was already running when the session began.
        return CheckClosedPrivateCampaignEvidence(directory, session, false,
            CaptureJson.String(composition, "State") == "live_composed" ? CaptureJson.String(composition, "ProcessIdentity") : null);
    }

    /// <summary>A closed owned session's evidence, checked against its prepared session record.</summary>
    ClosedCampaignCheckpoint ReadClosedOwnedCampaignCheckpoint(string id)
    {
        var directory = OwnedCampaignSessionDirectory(id);
        var composition = GetOwnedComposition(CaptureJson.String(ReadManagedArtifact(Path.Combine(directory, "session.json")).Value, "CandidateId"));
        var session = CheckOwnedCampaignSessionSource(directory, id, composition);
        return CheckClosedPrivateCampaignEvidence(directory, session, true,
            CaptureJson.String(composition, "State") == "live_composed" ? CaptureJson.String(composition, "ProcessIdentity") : null);
    }

    // Campaign composition

    /// <summary>
    /// The candidate's prepared sources: prepared/sources.json names this adoption job and its
    /// source hashes, and prepared/host holds the host saves made readable for the guest account.
    /// </summary>
    CampaignSourcePreparation GetPreparedCampaignSources(string candidateId)
    {
        var job = GetCampaignAdoption(candidateId);
        var directory = Path.Combine(ProfileDirectory(candidateId), "prepared");
        var source = ReadManagedArtifact(Path.Combine(directory, "sources.json")).Value.Deserialize<CampaignSourcePreparation>();
        if (source is null || source.Schema != 1 || source.State != "prepared" || source.JobId != job.Id ||
            source.CandidateId != candidateId || source.GuestProfileId != job.GuestProfileId ||
            source.HostCampaignId != job.HostCampaignId || source.HostSteamId != job.HostSteamId ||
            source.Checkpoint != job.Checkpoint || !SameHashes(source.GuestHashes, job.GuestHashes) ||
            !SameHashes(source.HostHashes, job.HostHashes))
            throw new InvalidDataException("Prepared campaign sources differ from the adoption job.");
        ReadCampaignSteamId(source.GuestSteamId);
        RequireUnitZero(source.PreparedHostHashes);
        if (!SameHashes(ReadVerifiedHashes(Path.Combine(directory, "host")), source.PreparedHostHashes))
            throw new InvalidDataException("Prepared host sources changed. Restart this adoption.");
        return source;
    }

    /// <summary>The cold verification of a composed arrival, verification/completion.json.</summary>
    JsonElement GetCompletedCampaignVerification(string candidateId)
    {
        var value = ReadManagedArtifact(Path.Combine(ProfileDirectory(candidateId), "verification", "completion.json")).Value;
        CaptureJson.Number(value, "Schema", 1);
        CaptureJson.Text(value, "State", "verified_pending_promotion");
        CaptureJson.Text(value, "CandidateId", candidateId);
        var result = CaptureJson.Member(value, "Result", JsonValueKind.Object);
        CaptureJson.Text(result, "CandidateId", candidateId);
        foreach (var id in new[] { CaptureJson.String(value, "Id"), CaptureJson.String(result, "VerificationId"), CaptureJson.String(result, "ArrivalId") })
            if (!IdPattern.IsMatch(id)) throw new InvalidDataException("Invalid campaign verification identity.");
        RequireUnitZero(CheckpointHashes(CaptureJson.Member(result, "Files", JsonValueKind.Object)));
        return value;
    }

    /// <summary>Binds the running game to the capture launch armed for this candidate with this nonce.</summary>
    CampaignWorkerProcess AttachCampaignWorkerProcess(string candidateId, string nonce)
    {
        if (GetCampaignCaptureLaunch(candidateId).Nonce != nonce)
            throw new InvalidOperationException("The running composition belongs to another capture launch.");
        return CampaignWorkerProcess.Attach(nonce);
    }

    // Arrival

    /// <summary>Opens an arrival input (kept open in handles, so it cannot change) and reads 2 bytes to maximumBytes.</summary>
    byte[] ReadArrivalInput(string path, int maximumBytes, List<FileStream> handles)
    {
        RejectLinks(path);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        handles.Add(stream);
        // Two bytes is the smallest complete JSON object, "{}". Every maximum is below
        // int.MaxValue, so the checked cast cannot overflow.
        if (stream.Length < 2 || stream.Length > maximumBytes)
            throw new InvalidDataException("Campaign arrival input exceeds supported bounds.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }

    JsonElement ParseArrivalInput(byte[] bytes, List<JsonDocument> documents)
    {
        var document = CaptureJson.Parse(bytes);
        documents.Add(document);
        return document.RootElement;
    }

    /// <summary>Reads the artifact a receipt refers to as {File, Sha256, Bytes}.</summary>
    JsonElement ReadArrivalArtifact(JsonElement descriptor, string name, int maximumBytes, string directory,
        List<FileStream> handles, List<JsonDocument> documents)
    {
        CaptureJson.Text(descriptor, "File", name);
        var bytes = ReadArrivalInput(Path.Combine(directory, name), maximumBytes, handles);
        RequireHash(CaptureJson.String(descriptor, "Sha256"), Sha256Hex(bytes));
        CaptureJson.Number(descriptor, "Bytes", bytes.Length);
        return ParseArrivalInput(bytes, documents);
    }

    /// <summary>The receipt's Files map, exactly these names, as (Sha256, Bytes).</summary>
    Dictionary<string, (string Sha256, long Bytes)> ReadArrivalFiles(JsonElement receipt, string[] names)
    {
        var files = CaptureJson.Member(receipt, "Files", JsonValueKind.Object);
        if (files.EnumerateObject().Count() != names.Length)
            throw new InvalidDataException("Arrival receipt has another file set.");
        var result = new Dictionary<string, (string Sha256, long Bytes)>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            var file = CaptureJson.Member(files, name, JsonValueKind.Object);
            var sha256 = CaptureJson.String(file, "Sha256");
            if (!Sha256Pattern.IsMatch(sha256)) throw new InvalidDataException("Invalid arrival file fingerprint.");
            result.Add(name, (sha256, CaptureJson.Integer(file, "Bytes")));
        }
        return result;
    }

    /// <summary>
    /// An arrival receipt answers one command: it carries the handoff identity, the command's Id
    /// as CommandId, and the hashes of the exact command and observation bytes.
    /// </summary>
    void CheckArrivalReceipt(JsonElement receipt, string state, CampaignCapturedSources captured, string handoffId,
        string activationId, string arrivalId, byte[] commandBytes, byte[] observationBytes)
    {
        CheckHandoffReceipt(receipt, captured, handoffId, activationId, state);
        CaptureJson.Text(receipt, "CommandId", arrivalId);
        RequireHash(CaptureJson.String(receipt, "CommandSha256"), Sha256Hex(commandBytes));
        RequireHash(CaptureJson.String(receipt, "ObservationSha256"), Sha256Hex(observationBytes));
    }

    /// <summary>The arrival runs in the capture session that armed it, and no failure was recorded.</summary>
    void RequireArrivalSession(CampaignCapturedSources captured, string directory)
    {
        RequireCapturePlanningSession(captured, Path.Combine(ProfileDirectory(captured.CandidateId), "capture"));
        foreach (var name in new[] { "failure.json", "arrival-failure.json" })
        {
            var path = Path.Combine(directory, name);
            RejectLinks(path);
            if (File.Exists(path) || Directory.Exists(path))
                throw new InvalidOperationException("Campaign arrival failed. Recover a fresh job.");
        }
    }

    // Live host

    /// <summary>A live export's native mount: the owned session's save folder, or the host profile's own.</summary>
    string LiveHostMount(JsonElement request) => request.TryGetProperty("OwnedSessionId", out var owned)
        ? Path.Combine(OwnedCampaignSessionDirectory(owned.GetString()!), "save")
        : Path.Combine(ProfileDirectory(CaptureJson.String(request, "ProfileId")), "save");

    /// <summary>The native mount's file times, read twice; any change since the capture is a checkpoint change.</summary>
    JsonElement GetLiveCheckpointFileTimes(string id, JsonElement captured)
    {
        var times = ReadLiveCheckpointFileTimes(LiveHostMount(GetLiveHostCheckpointRequest(id)), captured.GetProperty("Files"), id);
        return JsonSerializer.SerializeToElement(times.ToDictionary(pair => pair.Key, pair => pair.Value.ToString("O")));
    }

    /// <summary>The activated live export is still the running host game's current one.</summary>
    bool ExportedCheckpointSourceCurrent()
    {
        var marker = Path.Combine(Root, "live_host_export.json");
        RejectLinks(marker);
        if (!File.Exists(marker)) return false;
        using var document = CaptureJson.Parse(ReadLiveHostArtifact(marker, 8 * 1024));
        return IsLiveHostCheckpointCurrent(CaptureJson.String(document.RootElement, "Id"));
    }

    /// <summary>An owned host that is leaving or has left gameplay no longer answers for the world.</summary>
    static bool OwnedRuntimeMaySurrender(ManagedCampaignObservation observation) =>
        observation.State is not ("starting" or "playing");

    /// <summary>
    /// Reads the host's answer to one story challenge while the exported game, its routing and the
    /// request are unchanged. Affinity is present exactly when it was requested.
    /// </summary>
    CampaignHostStoryObservation ObserveCampaignHostStory(LiveHostCheckpointBinding source,
        Func<CampaignHostProbe> current, Func<string> processIdentity, CampaignAffinityRequest? affinity,
        byte[] routingBytes, string challenge, string request, string response, byte[] requestBytes)
    {
        if (current() is null || processIdentity() != source.ProcessIdentity)
            throw new InvalidOperationException("The exported host game is no longer observed.");
        if (!FixedEqual(ReadHostProbeFile(SessionFile), routingBytes) || !FixedEqual(ReadHostProbeFile(request), requestBytes))
            throw new InvalidOperationException("The host story request or routing changed.");
        using var answer = CaptureJson.Parse(ReadLiveHostArtifact(response, 24 * 1024 * 1024));
        var value = answer.RootElement;
        CaptureJson.Number(value, "Schema", 1);
        CaptureJson.Text(value, "Challenge", challenge);
        CaptureJson.Text(value, "ProfileId", source.ProfileId);
        CaptureJson.Text(value, "Nonce", source.Nonce);
        CaptureJson.Number(value, "GameLoadId", source.GameLoadId);
        var sequence = CaptureJson.Integer(value, "Sequence");
        var canonical = CaptureJson.String(value, "Canonical");
        var hasAffinity = value.TryGetProperty("Affinity", out var reply);
        if (sequence is < 1 or > int.MaxValue || canonical.Length < 3 || Encoding.UTF8.GetByteCount(canonical) > CampaignCheckpointBundle.MaximumStoryBytes ||
            hasAffinity != affinity is not null || value.EnumerateObject().Count() != (hasAffinity ? 8 : 7))
            throw new InvalidDataException("Host story observation fields or bounds differ.");
        affinity?.ValidateAffinity(reply);
        return new CampaignHostStoryObservation(source, challenge, sequence, canonical,
            Sha256Hex(Encoding.UTF8.GetBytes(canonical)), hasAffinity ? reply.Clone() : null);
    }
}
