/*
 * Binds one native campaign session directory to the launch that created it and reads that
 * session's progress from files written by the native side. The constructor reads the sealed
 * request, launch and publisher artifacts plus the managed routing, and checks them against the
 * launch JSON and one another. CheckBinding rereads them and guards later operations. Observe
 * polls failure, status, claim, departure and runtime files in a fixed priority order.
 * RecordClosedAsync writes a one-time closure record, and BeginStoryComparison publishes a story
 * request whose probe reads the reply only while the gameplay load stays unchanged.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Rensania;

/// <summary>
/// The session identity comes from the launch JSON. The byte contents of the sealed artifacts are
/// kept so every later check compares exact bytes, not reparsed values.
/// </summary>
public sealed class ManagedCampaignRuntime
{
    private readonly SaveProfiles _store;
    private readonly string _directory;
    /// <summary>
    /// Raw session.json bytes as read at construction; CheckBinding compares the file against these
    /// byte for byte, and their SHA-256 is _requestHash.
    /// </summary>
    private readonly byte[] _request;
    private readonly byte[] _launch;
    private readonly byte[] _publisher;
    private readonly byte[] _routing;
    /// <summary>
    /// Separate copy of the routing passed in (ToArray allocates a new array), so later changes to
    /// the caller's array do not affect RestoreRouting.
    /// </summary>
    private readonly byte[]? _previousRouting;
    private readonly string _requestHash;
    private readonly string _launchHash;
    /// <summary>
    /// Bytes of the first claim Observe accepted; every later claim read must equal them or Observe
    /// throws.
    /// </summary>
    private byte[]? _claim;
    private readonly bool _ownedCampaign;
    /// <summary>
    /// While set, a legacy status that still names this earlier profile in capture or adoption mode
    /// is tolerated; the first status that does not fit that case clears it for good.
    /// </summary>
    private string? _transitioningFromProfileId;
    /// <summary>
    /// Refuses a process from another session by nonce. The recovery account is
    /// Binding.OwnerSteamId for owned campaigns and Binding.Host.GuestSteamId for guest sessions,
    /// both read from the sealed request.
    /// </summary>
    public void RetainRecoveryInformation(CampaignWorkerProcess process)
    {
        if (process.Nonce != Nonce)
        {
            throw new InvalidOperationException("Recovery process belongs to another session.");
        }

        var request = JsonSerializer.Deserialize<JsonElement>(_request);
        var recoveryAccount = _ownedCampaign
            ? CaptureJson.String(request.GetProperty("Binding"), "OwnerSteamId")
            : CaptureJson.String(request.GetProperty("Binding").GetProperty("Host"), "GuestSteamId");
        _store.BeginCampaignSaveRecovery(new CampaignSaveRecovery(
            SessionId,
            Nonce,
            _ownedCampaign,
            recoveryAccount,
            process.ProcessIdentity,
            _requestHash,
            _launchHash,
            Convert.ToHexString(SHA256.HashData(_publisher)),
            _routing,
            _previousRouting));
    }

    public string SessionId { get; }
    public string Nonce { get; }
    public string GuestProfileId { get; }
    public string Mount { get; }
    /// <summary>
    /// True once saved-files.json exists in the session directory, which RetainSavedCampaignFiles
    /// is asked to produce after a clean close.
    /// </summary>
    public bool HasSavedCheckpoint => File.Exists(Path.Combine(_directory, "saved-files.json"));

    /// <summary>
    /// Order matters here: _directory must be set from SessionId before any ReadSealed call. The
    /// sealed request and launch must match the launch JSON, and the routing must repeat the
    /// session id, nonce, profile and mount with the mode for this campaign kind.
    /// </summary>
    internal ManagedCampaignRuntime(
        SaveProfiles store,
        JsonElement launch,
        byte[]? previousRouting,
        bool ownedCampaign = false,
        string? transitioningFromProfileId = null)
    {
        _store = store;
        _ownedCampaign = ownedCampaign;
        _transitioningFromProfileId = transitioningFromProfileId;
        var session = launch.GetProperty("Session");
        SessionId = CaptureJson.String(session, "Id");
        Nonce = CaptureJson.String(session, "Nonce");
        GuestProfileId = CaptureJson.String(
            session,
            ownedCampaign ? "CharacterId" : "GuestProfileId");
        if (ownedCampaign)
        {
            CaptureJson.Text(session, "Kind", "dd2gether.owned-session");
        }
        Mount = CaptureJson.String(session, "Mount");
        _directory = Path.Combine(
            ownedCampaign
                ? store.OwnedCampaignSessionsDirectory
                : store.CampaignSessionsDirectory,
            SessionId);
        _request = ReadSealed("session.json");
        _launch = ReadSealed("launch.json");
        _publisher = ReadSealed("play-publisher.json");
        _routing = store.ReadManagedRouting()!;
        _previousRouting = previousRouting?.ToArray();
        CampaignColdComparison.Same(JsonSerializer.Deserialize<JsonElement>(_request), session, "owned native request");
        CampaignColdComparison.Same(JsonSerializer.Deserialize<JsonElement>(_launch), launch, "owned native launch");
        _requestHash = Convert.ToHexString(SHA256.HashData(_request));
        _launchHash = Convert.ToHexString(SHA256.HashData(_launch));
        using var routing = CaptureJson.Parse(_routing);
        CaptureJson.Number(routing.RootElement, "schema", 1);
        CaptureJson.Text(
            routing.RootElement,
            "mode",
            ownedCampaign ? "owned_campaign" : "campaign");
        CaptureJson.Text(routing.RootElement, "session_id", SessionId);
        CaptureJson.Text(routing.RootElement, "nonce", Nonce);
        CaptureJson.Text(routing.RootElement, "profile_id", GuestProfileId);
        CaptureJson.Text(routing.RootElement, "mount", Mount);
    }

    /// <summary>
    /// Opens without write sharing after rejecting links, and accepts only files from 2 bytes to
    /// 128 KiB; a missing file or an out-of-range size throws instead of returning null.
    /// </summary>
    private byte[] ReadSealed(string name)
    {
        var path = Path.Combine(_directory, name);
        SaveProfiles.RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < 2 || stream.Length > 128L * 1024)
        {
            throw new InvalidDataException("Managed launch artifact exceeds bounds.");
        }

        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Rereads the routing and all three sealed artifacts. Routing that is now absent, or any byte
    /// difference from the values captured at construction, throws InvalidDataException.
    /// </summary>
    public void CheckBinding()
    {
        var routing = _store.ReadManagedRouting();
        if (routing is null || !routing.SequenceEqual(_routing) ||
            !ReadSealed("session.json").SequenceEqual(_request) ||
            !ReadSealed("launch.json").SequenceEqual(_launch) ||
            !ReadSealed("play-publisher.json").SequenceEqual(_publisher))
        {
            throw new InvalidDataException("The owned private campaign launch changed.");
        }
    }

    /// <summary>
    /// Tolerant reader for files the native process may still be writing. It allows write and
    /// delete sharing, and treats a file under 2 bytes, unparsable JSON, a short read or these
    /// Windows error codes as "not yet written", returning null: file not found (2), path not found
    /// (3), sharing violation (32) and lock violation (33). Only an oversize file or a directory in
    /// its place throws.
    /// </summary>
    private static JsonElement? ReadObservation(string path)
    {
        SaveProfiles.RejectLinks(path);
        if (Directory.Exists(path))
        {
            throw new InvalidDataException("A native observation is occupied by a directory.");
        }

        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (stream.Length > 128L * 1024)
            {
                throw new InvalidDataException("Native session observation exceeds bounds.");
            }

            if (stream.Length < 2)
            {
                return null;
            }

            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            using var observation = CaptureJson.Parse(bytes);
            // Cloned because the parsed document is disposed when this method returns.
            return observation.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
        catch (EndOfStreamException)
        {
            return null;
        }
        catch (IOException exception) when (
            (exception.HResult & 0xffff) is 2 or 3 or 32 or 33)
        {
            return null;
        }
    }

    /// <summary>
    /// The hash comparison ignores case because the stored hashes come from Convert.ToHexString,
    /// which produces uppercase hex.
    /// </summary>
    private void CheckIdentity(JsonElement value)
    {
        CaptureJson.Number(value, "Schema", 1);
        CaptureJson.Text(value, "Id", SessionId);
        CaptureJson.Text(value, "Nonce", Nonce);
        if (!string.Equals(CaptureJson.String(value, "SessionSha256"), _requestHash, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(CaptureJson.String(value, "LaunchSha256"), _launchHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Native session observation belongs to another launch.");
        }
    }

    /// <summary>
    /// Checks run in priority order. A failure file wins over everything. A blocked legacy status
    /// with this nonce reports failure. With no claim the state is "starting". A departure means
    /// "at_title". Otherwise runtime.json supplies the state. If runtime.json omits GameLoading, it
    /// counts as loading (true) and GameLoadId as 0, so story comparison stays refused.
    /// </summary>
    public ManagedCampaignObservation Observe()
    {
        CheckBinding();
        var failure = ReadObservation(Path.Combine(_directory, "failure.json"));
        if (failure is JsonElement failed)
        {
            CheckIdentity(failed);
            CaptureJson.Text(failed, "State", "failed");
            return new ManagedCampaignObservation(
                "failed",
                CaptureJson.String(failed, "Error"),
                null,
                0,
                true,
                null);
        }

        var status = ReadObservation(_store.StatusFile);
        // The status file is shared outside the session directory, so it is considered only when
        // its nonce is this session's; a status for another session is ignored rather than
        // rejected.
        if (status is JsonElement legacyStatus &&
            legacyStatus.TryGetProperty("nonce", out var legacyNonce) &&
            legacyNonce.GetString() == Nonce)
        {
            CaptureJson.Number(legacyStatus, "schema", 1);
            if (_transitioningFromProfileId is null ||
                CaptureJson.String(legacyStatus, "profile_id") != _transitioningFromProfileId ||
                CaptureJson.String(legacyStatus, "mode") is not "capture" and not "adoption")
            {
                CaptureJson.Text(legacyStatus, "profile_id", GuestProfileId);
                _transitioningFromProfileId = null;
            }
            if (CaptureJson.String(legacyStatus, "state") == "blocked")
            {
                return new ManagedCampaignObservation(
                    "failed",
                    legacyStatus.TryGetProperty("error", out var message)
                        ? message.GetString()
                        : "Native campaign startup was blocked.",
                    null,
                    0,
                    true,
                    null);
            }
        }

        var claim = ReadObservation(Path.Combine(_directory, "claim.json"));
        if (claim is not JsonElement claimed)
        {
            return new ManagedCampaignObservation("starting", null, null, 0, true, null);
        }

        CheckIdentity(claimed);
        CaptureJson.Text(claimed, "State", "claimed");
        // Rereads the claim strictly through ReadSealed, so a claim that vanishes or changes size
        // between the tolerant read and this one throws rather than being treated as absent.
        var claimBytes = ReadSealed("claim.json");
        CampaignColdComparison.Same(JsonSerializer.Deserialize<JsonElement>(claimBytes), claimed, "native claim readback");
        if (_claim is not null && !_claim.SequenceEqual(claimBytes))
        {
            throw new InvalidDataException("Native session claim changed.");
        }
        _claim ??= claimBytes;

        var departed = ReadObservation(Path.Combine(_directory, "departure.json"));
        if (departed is JsonElement departedValue)
        {
            CheckIdentity(departedValue);
            CaptureJson.Text(departedValue, "State", "at_title");
            return new ManagedCampaignObservation(
                "at_title",
                null,
                departedValue,
                0,
                true,
                departedValue.TryGetProperty("Reason", out var reason) ? reason.GetString() : null);
        }

        var runtime = ReadObservation(Path.Combine(_directory, "runtime.json"));
        if (runtime is not JsonElement runtimeValue)
        {
            return new ManagedCampaignObservation("starting", null, null, 0, true, null);
        }

        CheckIdentity(runtimeValue);
        var state = CaptureJson.String(runtimeValue, "State");
        if (state is not ("starting" or "playing" or "departing" or "at_title" or "failed"))
        {
            throw new InvalidDataException("Unsupported native session phase.");
        }
        return new ManagedCampaignObservation(
            state,
            runtimeValue.TryGetProperty("Error", out var runtimeError) ? runtimeError.GetString() : null,
            state == "at_title" ? runtimeValue : null,
            runtimeValue.TryGetProperty("GameLoadId", out var load) ? load.GetInt64() : 0,
            !runtimeValue.TryGetProperty("GameLoading", out var gameLoading) || gameLoading.GetBoolean(),
            runtimeValue.TryGetProperty("Reason", out var departureReason)
                ? departureReason.GetString()
                : null);
    }

    /// <summary>
    /// Taken under the launch lease so routing restoration does not interleave with another launch
    /// holding the same lease.
    /// </summary>
    public bool RestoreRouting()
    {
        using var lease = _store.AcquireLaunchLease();
        return _store.RestoreManagedRouting(_routing, _previousRouting);
    }

    /// <summary>
    /// Only a process with this nonce that has already exited is accepted. A binding check that
    /// fails is recorded in the closure as ContractsUnchanged false with its message, instead of
    /// being thrown. Any error passed in takes precedence.
    /// </summary>
    public async Task RecordClosedAsync(
        CampaignWorkerProcess process,
        string? error = null)
    {
        if (process.Nonce != Nonce || !process.HasExited)
        {
            throw new InvalidOperationException("The owned native process is not confirmed closed.");
        }

        var clean = true;
        try
        {
            CheckBinding();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException)
        {
            clean = false;
            error ??= exception.Message;
        }
        var path = Path.Combine(_directory, "closed.json");
        SaveProfiles.RejectLinks(path);
        var closure = JsonSerializer.SerializeToNode(new
        {
            Schema = 1,
            State = "closed",
            Id = SessionId,
            Nonce,
            GuestProfileId,
            SessionSha256 = _requestHash,
            LaunchSha256 = _launchHash,
            ProcessIdentity = process.ProcessIdentity,
            ContractsUnchanged = clean,
            NativeProcessExit = process.Exit,
            Error = error,
            ClosedUtc = DateTime.UtcNow.ToString("O"),
        })!;
        // Owned sessions record the profile as CharacterId and carry a distinct Kind, matching the
        // field name the constructor read for owned launches.
        if (_ownedCampaign)
        {
            closure["CharacterId"] = GuestProfileId;
            closure.AsObject().Remove("GuestProfileId");
            closure["Kind"] = "dd2gether.owned-session-closure";
        }

        // The closure is written once per session; a second call throws before anything is
        // overwritten.
        if (File.Exists(path))
        {
            throw new IOException("Session closure is already recorded.");
        }

        SaveProfiles.WriteAtomic(path, closure);
        // Saved files are retained only after a clean close of a session that reached
        // runtime.json. Binding is checked again after the wait for the game to close, because the
        // files could have changed during that wait.
        if (clean && File.Exists(Path.Combine(_directory, "runtime.json")))
        {
            await _store.WaitUntilGameClosedAsync(TimeSpan.FromSeconds(10))
                .ConfigureAwait(false);
            CheckBinding();
            _store.RetainSavedCampaignFiles(_directory, _ownedCampaign);
        }
    }

    /// <summary>
    /// The returned stream holds story-reader.lock with FileShare.None, so a second acquirer fails
    /// while this one is open; disposing it releases the lock.
    /// </summary>
    public IDisposable AcquireStoryLease()
    {
        var path = Path.Combine(_directory, "story-reader.lock");
        SaveProfiles.RejectLinks(path);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Supplies elapsed time from a stopwatch started here, so the probe measures time since the
    /// request was begun.
    /// </summary>
    public ManagedCampaignStoryProbe BeginStoryComparison(
        string baseline,
        string host,
        Func<bool> active)
    {
        var timer = Stopwatch.StartNew();
        return BeginStoryComparison(baseline, host, active, () => timer.ElapsedMilliseconds);
    }

    /// <summary>
    /// Only guest sessions may compare. Each input must be at least 3 characters and no more than
    /// MaximumStoryBytes in UTF-8. The session must be actively playing a settled load whose id is
    /// from 1 to int.MaxValue, and that load id is bound into the request.
    /// </summary>
    internal ManagedCampaignStoryProbe BeginStoryComparison(
        string baseline,
        string host,
        Func<bool> active,
        Func<long> elapsed)
    {
        static string Hash(string text) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        ArgumentNullException.ThrowIfNull(active);
        if (_ownedCampaign)
        {
            throw new InvalidOperationException("Guest story comparison requires a guest session.");
        }
        foreach (var value in new[] { baseline, host })
        {
            if (value is null || value.Length < 3 ||
                Encoding.UTF8.GetByteCount(value) > CampaignCheckpointBundle.MaximumStoryBytes)
            {
                throw new InvalidDataException("Guest story input exceeds bounds.");
            }
        }

        var initial = Observe();
        if (!active() || initial.State != "playing" || initial.GameLoading ||
            initial.GameLoadId is < 1 or > int.MaxValue)
        {
            throw new InvalidOperationException("The guest has no current settled gameplay load.");
        }

        // Format "N" gives 32 hex digits without hyphens, which the response must echo and which
        // also makes the temporary file name unique.
        var challenge = Guid.NewGuid().ToString("N");
        var requestPath = Path.Combine(_directory, "story-request.json");
        var responsePath = Path.Combine(_directory, "story-response.json");
        var request = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1,
            Challenge = challenge,
            SessionId,
            ProfileId = GuestProfileId,
            Nonce,
            GameLoadId = initial.GameLoadId,
            ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 15,
            Baseline = baseline,
            Host = host,
        });
        if (request.Length > 40 * 1024 * 1024)
        {
            throw new InvalidDataException("Guest story request exceeds bounds.");
        }

        // Like ReadSealed, but with a caller-chosen ceiling and full sharing, since the native
        // side may rewrite these files while they are read.
        static byte[] ReadFile(string path, int maximum)
        {
            SaveProfiles.RejectLinks(path);
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (stream.Length < 2 || stream.Length > maximum)
            {
                throw new InvalidDataException("Guest story artifact exceeds bounds.");
            }

            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            return bytes;
        }

        // Steady means still active, still playing, not loading, and on the same load id as when
        // the request was made. Any reload voids the comparison.
        bool Steady()
        {
            if (!active())
            {
                return false;
            }

            var current = Observe();
            return current.State == "playing" && !current.GameLoading &&
                current.GameLoadId == initial.GameLoadId;
        }

        // Returns null instead of throwing when the session is no longer steady or our request
        // file was replaced. The check is repeated after parsing, so a response read during a
        // reload or a swapped request is discarded rather than returned. A response present but
        // malformed throws.
        ManagedCampaignStoryObservation? ReadStory()
        {
            if (!Steady() || !ReadFile(requestPath, 40 * 1024 * 1024).SequenceEqual(request))
            {
                return null;
            }

            using var document = CaptureJson.Parse(ReadFile(responsePath, 24 * 1024 * 1024));
            var root = document.RootElement;
            CaptureJson.Number(root, "Schema", 1);
            CaptureJson.Text(root, "State", "observed");
            CaptureJson.Text(root, "Challenge", challenge);
            CaptureJson.Text(root, "SessionId", SessionId);
            CaptureJson.Text(root, "ProfileId", GuestProfileId);
            CaptureJson.Text(root, "Nonce", Nonce);
            CaptureJson.Number(root, "GameLoadId", initial.GameLoadId);
            var guest = CaptureJson.String(root, "GuestCanonical");
            var comparison = CaptureJson.Member(root, "Comparison", JsonValueKind.Object);
            CheckStoryComparison(comparison);
            // Exactly nine members are allowed, the eight checked above plus Comparison, so a
            // response with extra fields is rejected.
            if (root.EnumerateObject().Count() != 9 ||
                guest.Length < 3 || Encoding.UTF8.GetByteCount(guest) > CampaignCheckpointBundle.MaximumStoryBytes)
            {
                throw new InvalidDataException("Invalid guest story response.");
            }
            if (!Steady() || !ReadFile(requestPath, 40 * 1024 * 1024).SequenceEqual(request))
            {
                return null;
            }

            return new ManagedCampaignStoryObservation(
                SessionId,
                Nonce,
                initial.GameLoadId,
                challenge,
                Hash(baseline),
                Hash(host),
                guest,
                comparison.Clone());
        }

        // Counts must be 0 to 200,000 and must equal a tally of the records by kind. A null
        // records list means all four counts are 0. Equality ignores "applied": records [applied,
        // conflict] need applied 1 and conflict 1, and equal must be false. Records with only
        // applied entries need equal true.
        static void CheckStoryComparison(JsonElement value)
        {
            var counts = CaptureJson.Member(value, "counts", JsonValueKind.Object);
            var expected = new Dictionary<string, long>
            {
                ["pending"] = 0,
                ["applied"] = 0,
                ["conflict"] = 0,
                ["guest_changed"] = 0,
            };
            foreach (var kind in expected.Keys)
            {
                var count = CaptureJson.Integer(counts, kind);
                if (count < 0 || count > 200_000)
                {
                    throw new InvalidDataException("Guest story count exceeds bounds.");
                }
            }

            var records = value.GetProperty("records");
            if (records.ValueKind == JsonValueKind.Array)
            {
                foreach (var record in records.EnumerateArray())
                {
                    var kind = CaptureJson.String(record, "kind");
                    if (!expected.ContainsKey(kind))
                    {
                        throw new InvalidDataException("Unknown guest story difference.");
                    }
                    expected[kind]++;
                }
            }
            else if (records.ValueKind != JsonValueKind.Null)
            {
                throw new InvalidDataException("Invalid guest story difference list.");
            }
            foreach (var tally in expected)
            {
                if (CaptureJson.Integer(counts, tally.Key) != tally.Value)
                {
                    throw new InvalidDataException("Guest story counts differ from its records.");
                }
            }
            var equal = expected["pending"] + expected["conflict"] +
                expected["guest_changed"] == 0;
            // The comparison object must contain exactly counts, records and equal, and counts
            // exactly the four known kinds.
            if (value.EnumerateObject().Count() != 3 ||
                counts.EnumerateObject().Count() != 4 ||
                value.GetProperty("equal").ValueKind != (equal ? JsonValueKind.True : JsonValueKind.False))
            {
                throw new InvalidDataException("Guest story equality differs from its records.");
            }
        }

        // Deletes the request only if it is still byte-identical to ours, so another probe's newer
        // request is left in place. IO and access errors are ignored because withdrawal is
        // best-effort.
        void Withdraw()
        {
            try
            {
                if (ReadFile(requestPath, 40 * 1024 * 1024).SequenceEqual(request))
                {
                    File.Delete(requestPath);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // The request is written to a per-challenge temporary file with CreateNew and flushed to
        // disk, then moved over story-request.json. Readers therefore see either the old request
        // or the complete new one.
        var temporaryPath = requestPath + "." + challenge + ".tmp";
        SaveProfiles.RejectLinks(temporaryPath);
        using (var temporary = new FileStream(
            temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            temporary.Write(request);
            temporary.Flush(true);
        }
        SaveProfiles.RejectLinks(requestPath);
        File.Move(temporaryPath, requestPath, true);
        return new ManagedCampaignStoryProbe(challenge, elapsed, ReadStory, Withdraw);
    }
}

/// <summary>
/// Deserialization state for a prepared campaign source. System.Text.Json rejects input that lacks
/// Schema, State or Checkpoint because of JsonRequired. The initializers only set defaults for
/// objects created in code.
/// </summary>
public sealed class CampaignSourcePreparation
{
    [JsonRequired]
    public int Schema { get; set; } = 1;

    [JsonRequired]
    public string State { get; set; } = "prepared";

    public string? JobId { get; set; }
    public string? CandidateId { get; set; }
    public string? GuestProfileId { get; set; }
    public string? HostCampaignId { get; set; }
    public string? HostSteamId { get; set; }
    public string? GuestSteamId { get; set; }

    [JsonRequired]
    public int Checkpoint { get; set; }

    public Dictionary<string, string>? GuestHashes { get; set; }
    public Dictionary<string, string>? HostHashes { get; set; }
    public Dictionary<string, string>? PreparedHostHashes { get; set; }
}
