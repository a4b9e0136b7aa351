/*
 * Checks closed private campaign session folders and turns them into checkpoint records, exports
 * and reloads host campaign checkpoints, and moves legacy launcher storage folders into the
 * internal layout. CheckClosedPrivateCampaignEvidence reads a chain of JSON artifacts from one
 * session directory, checking each against the expected request and against the others. It then
 * takes one of two paths: a saved-files receipt path that checks the retained save containers, or
 * a native-checkpoint path that checks capture timing, the save steps and the save files, and at
 * the end rehashes every artifact it read. Host export checks the source saves, copies them to a
 * uniquely named staging folder, writes and rereads a manifest, and moves the folder into place
 * while holding a launch lease. Storage migration writes a relocation record with per-file hashes
 * before each move and marks it Completed only after the moved tree matches them, so an
 * interrupted run can resume.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Rensania;

public sealed partial class SaveProfiles
{
    /// <summary>
    /// Returns a ClosedCampaignCheckpoint for a closed owner session (owned true) or guest session
    /// (owned false). retainedProcessIdentity changes the process-lifetime rule. When it is null,
    /// the recorded process must have started at or after session creation. When it is given, the
    /// closure's ProcessIdentity must equal it and the process must have started at or before
    /// session creation. Every failed check throws, mostly InvalidDataException, so a returned
    /// value means the whole chain passed.
    /// </summary>
    private static ClosedCampaignCheckpoint CheckClosedPrivateCampaignEvidence(
        string directory,
        JsonElement expectedRequest,
        bool owned,
        string? retainedProcessIdentity = null)
    {
        // Artifact adds each artifact it reads to this map under its directory-relative path. At
        // the end of the native path each value is compared with a fresh SHA-256 of the file, so a
        // file that changed after it was read is rejected. The ordinal comparer keeps path keys
        // case-sensitive.
        Dictionary<string, string> artifacts =
            new(StringComparer.Ordinal);
        JsonElement header = Artifact(
            "session.json",
            directory,
            artifacts);
        // The header is compared with the caller's expected request before any of its fields are
        // used below.
        CampaignColdComparison.Same(
            header,
            expectedRequest,
            "closed session source");
        string sessionId =
            CaptureJson.String(header, "Id");
        string sessionNonce =
            CaptureJson.String(header, "Nonce");
        // Three role-dependent names come from owned. The first is the member that carries the
        // profile id in both header and closure. The second is the subfolder that holds the native
        // checkpoint ("checkpoint" for owners, "personal" for guests). The third is the departure
        // flag that must be true.
        string profileMember = owned
            ? "CharacterId"
            : "GuestProfileId";
        string nativeRole = owned
            ? "checkpoint"
            : "personal";
        string captureState = owned
            ? "WorldAndCharacterCaptured"
            : "PersonalCaptured";
        string profileId =
            CaptureJson.String(header, profileMember);
        // An owned header must have the owner Kind and a local_owner binding with no
        // GuestProfileId and no Binding.Host. A guest header must have neither Kind nor
        // CharacterId. One session therefore cannot carry both roles' identity.
        if (owned)
        {
            CaptureJson.Text(
                header,
                "Kind",
                "dd2gether.owned-session");
            CaptureJson.Text(
                header.GetProperty("Binding"),
                "Kind",
                "local_owner");
            if (header.TryGetProperty(
                "GuestProfileId",
                out _)
                || header.GetProperty("Binding")
                    .TryGetProperty("Host", out _))
            {
                throw new InvalidDataException(
                    "Owned checkpoint contains guest-session authority.");
            }
        }
        else if (header.TryGetProperty(
            "Kind",
            out _)
            || header.TryGetProperty(
                "CharacterId",
                out _))
        {
            throw new InvalidDataException(
                "Guest checkpoint contains owned-session identity.");
        }
        JsonElement launch = Artifact(
            "launch.json",
            directory,
            artifacts);
        // The launch record must be schema 1, armed, and carry the header's nonce, and its Session
        // object must equal the header.
        CaptureJson.Number(launch, "Schema", 1);
        CaptureJson.Text(launch, "State", "armed");
        CaptureJson.Text(launch, "Nonce", sessionNonce);
        JsonElement nativeSession = launch.GetProperty("Session");
        CampaignColdComparison.Same(
            nativeSession,
            header,
            "closed launch session");
        // Schema, State, Nonce and Session were all read above. Requiring exactly four members
        // therefore rejects any extra member in the launch record.
        int launchMemberCount = 0;
        foreach (JsonProperty unused in launch.EnumerateObject())
        {
            launchMemberCount++;
        }
        if (launchMemberCount != 4)
        {
            throw new InvalidDataException(
                "Unsupported closed launch contract.");
        }
        RequireExactMembers(
            Artifact("play-publisher.json", directory, artifacts),
            false);
        JsonElement claim = Artifact(
            "claim.json",
            directory,
            artifacts);
        // The claim and closure records go through RequireExactMembers before their State values
        // are checked.
        RequireExactMembers(claim);
        CaptureJson.Text(claim, "State", "claimed");
        JsonElement closure = Artifact(
            "closed.json",
            directory,
            artifacts);
        RequireExactMembers(closure);
        CaptureJson.Text(closure, "State", "closed");
        // The closure must repeat the header's profile id under the same role-specific member
        // name.
        CaptureJson.Text(
            closure,
            profileMember,
            profileId);
        // The same owner/guest exclusion as the header applies to the closure. An owned closure
        // needs its own closure Kind.
        if (owned)
        {
            CaptureJson.Text(
                closure,
                "Kind",
                "dd2gether.owned-session-closure");
            if (closure.TryGetProperty(
                "GuestProfileId",
                out _))
            {
                throw new InvalidDataException(
                    "Owned closure contains guest identity.");
            }
        }
        else if (closure.TryGetProperty("Kind", out _)
            || closure.TryGetProperty("CharacterId", out _))
        {
            throw new InvalidDataException(
                "Guest closure contains owned-session identity.");
        }
        CaptureJson.Member(
            closure,
            "ContractsUnchanged",
            JsonValueKind.True);
        // NativeProcessExit is optional. When present it must be an object with exactly three
        // members. Code must fit in Int32, and CloseAttempted and KillAttempted must be JSON
        // booleans, because GetBoolean throws otherwise and GetProperty throws if a member is
        // absent. Together with the count of three, this allows no other member.
        if (closure.TryGetProperty(
            "NativeProcessExit",
            out JsonElement process))
        {
            if (process.ValueKind != JsonValueKind.Object
                || process.EnumerateObject().Count() != 3)
            {
                throw new InvalidDataException(
                    "Invalid native process exit observation.");
            }
            JsonElement code = CaptureJson.Member(
                process,
                "Code",
                JsonValueKind.Number);
            if (!code.TryGetInt32(out _))
            {
                throw new InvalidDataException(
                    "Native process exit code is outside Int32 bounds.");
            }
            _ = process
                .GetProperty("CloseAttempted")
                .GetBoolean();
            _ = process
                .GetProperty("KillAttempted")
                .GetBoolean();
        }
        DateTime closedAt = CampaignCheckpointBundle.Timestamp(
            CaptureJson.String(
                closure,
                "ClosedUtc"));
        DateTime sessionCreated =
            CampaignCheckpointBundle.Timestamp(
                CaptureJson.String(
                    header,
                    "CreatedUtc"));
        // When a retained identity is supplied, the closure must record that identity rather than
        // a new one.
        if (retainedProcessIdentity is not null)
        {
            CaptureJson.Text(
                closure,
                "ProcessIdentity",
                retainedProcessIdentity);
        }
        // ProcessIdentity must be "pid:ticks". NumberStyles.None rejects signs, spaces and
        // separators. Example: session created at tick 100, closed at 500, identity "7:150". With
        // no retained identity this passes (150 ≥ 100). With a retained identity it fails, because
        // 150 > 100. "7:600" fails either way because 600 > 500, and so does any session whose
        // creation is after its closure.
        string[] identityParts = CaptureJson.String(
            closure,
            "ProcessIdentity").Split(':');
        if (identityParts.Length != 2
            || !int.TryParse(identityParts[0],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int identityPid)
            || identityPid <= 0
            || !long.TryParse(identityParts[1],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long identityStartedTicks)
            || identityStartedTicks <= 0
            || identityStartedTicks > closedAt.Ticks
            || sessionCreated > closedAt
            || (retainedProcessIdentity is null
                ? identityStartedTicks < sessionCreated.Ticks
                : identityStartedTicks > sessionCreated.Ticks))
        {
            throw new InvalidDataException(
                "Personal checkpoint lacks a valid owned-process lifetime.");
        }
        // When saved-files.json exists, this block checks the receipt and returns. The Error,
        // failure.json, native checkpoint, departure and artifact-rehash checks below run only
        // when there is no receipt.
        string marker = Path.Combine(
            directory,
            "saved-files.json");
        if (File.Exists(marker))
        {
            JsonElement savedFilesReceipt = Artifact(
                "saved-files.json",
                directory,
                artifacts);
            RequireExactMembers(savedFilesReceipt);
            CaptureJson.Text(
                savedFilesReceipt,
                "Kind",
                "dd2gether.saved-files");
            CaptureJson.Text(
                savedFilesReceipt,
                "State",
                "saved");
            JsonElement savedFiles = CaptureJson.Member(
                savedFilesReceipt,
                "Files",
                JsonValueKind.Object);
            // The hashes in the receipt's Files object are the reference set for both the retained
            // save folder and the session's own save folder.
            Dictionary<string, string> hashes =
                CheckpointHashes(savedFiles);
            RequireUnitZero(hashes);
            string retainedCoopSave =
                RetainedCampaignSaveDirectory(
                    directory,
                    owned,
                    savedFilesReceipt);
            // The custody id comes from Binding.OwnerSteamId for owners and from
            // Binding.Host.GuestSteamId for guests. It is parsed once and then used to validate
            // each container's payload.
            string custodyMember = owned
                ? "OwnerSteamId"
                : "GuestSteamId";
            string custodySteamId = owned
                ? CaptureJson.String(
                    header.GetProperty("Binding"),
                    custodyMember)
                : CaptureJson.String(
                    header.GetProperty("Binding")
                        .GetProperty("Host"),
                    "GuestSteamId");
            ulong steamId = ReadCampaignSteamId(custodySteamId);
            // Both save copies must hash to exactly the receipt's set. A file added, removed or
            // changed in either copy fails here.
            if (!SameHashes(
                    ReadVerifiedHashes(retainedCoopSave),
                    hashes)
                || !SameHashes(
                    ReadVerifiedHashes(
                        Path.Combine(directory, "save")),
                    hashes))
            {
                throw new InvalidDataException(
                    "Retained private save files changed.");
            }
            // Each retained container's length must match the receipt's Bytes, and its payload
            // must validate against the custody id. Its 32-bit little-endian value at offset 8
            // must be 16 for data00-1.bin and 24 for every other file.
            foreach (string file in UnitZeroFiles)
            {
                string containerPath = Path.Combine(
                    retainedCoopSave,
                    file);
                byte[] container = File.ReadAllBytes(
                    containerPath);
                CaptureJson.Number(
                    savedFiles.GetProperty(file),
                    "Bytes",
                    container.Length);
                _ = SaveAccountCodec.ReadValidatedPayload(
                    container,
                    steamId);
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(
                    container.AsSpan(8, 4));
                if (type != (file == "data00-1.bin"
                        ? 16u
                        : 24u))
                {
                    throw new InvalidDataException(
                        "Retained private save has the wrong container type.");
                }
            }
            // GetInt32 throws if the receipt's Checkpoint is missing or outside Int32. This path
            // returns the retained save folder and the receipt's checkpoint, while the native path
            // returns the session's save folder with checkpoint 4.
            int savedCheckpoint = savedFilesReceipt.GetProperty("Checkpoint").GetInt32();
            CaptureCheckpointFile(savedCheckpoint);
            return new ClosedCampaignCheckpoint(
                header,
                savedFiles,
                artifacts,
                retainedCoopSave,
                savedCheckpoint);
        }

        // On the native path the closure must record a null Error.
        CaptureJson.Member(
            closure,
            "Error",
            JsonValueKind.Null);
        string failure = Path.Combine(
            directory,
            "failure.json");
        // The link check runs first. After it, any file or directory named failure.json marks the
        // session as failed and stops publication.
        RejectLinks(failure);
        if (File.Exists(failure) || Directory.Exists(failure))
        {
            throw new InvalidDataException(
                "Failed private sessions cannot publish personal progression.");
        }
        // The checkpoint record lives in the role subfolder. The "/" separator is later joined
        // with Path.Combine, which accepts it on both Windows and Unix.
        string checkpointPath = nativeRole + "/checkpoint.json";
        JsonElement checkpointRecord = Artifact(
            checkpointPath,
            directory,
            artifacts);
        RequireExactMembers(checkpointRecord);
        CaptureJson.Text(checkpointRecord, "State", "captured");
        // The native block must repeat the session id, nonce and profile id and fix Unit 0 and
        // Checkpoint 4, which ties the capture to this exact session.
        JsonElement native = CaptureJson.Member(
            checkpointRecord,
            "Native",
            JsonValueKind.Object);
        CaptureJson.Number(native, "Schema", 1);
        CaptureJson.Text(native, "State", "captured");
        CaptureJson.Text(native, "Id", sessionId);
        CaptureJson.Text(native, "Nonce", sessionNonce);
        CaptureJson.Text(
            native,
            "ProfileId",
            profileId);
        CaptureJson.Number(native, "Unit", 0);
        CaptureJson.Number(native, "Checkpoint", 4);
        // CaptureFrame must be positive and Frame must equal it. It is also the upper bound for
        // the step return frames below.
        long frame = CaptureJson.Integer(
            native,
            "CaptureFrame");
        if (frame <= 0)
        {
            throw new InvalidDataException(
                "Personal checkpoint lacks a capture frame.");
        }
        CaptureJson.Number(native, "Frame", frame);
        JsonElement copySeconds = CaptureJson.Member(
            native,
            "CopySeconds",
            JsonValueKind.Number);
        // The copy time must be finite and within 0 to 45 seconds inclusive. 45.0 passes, 45.01
        // fails, and a negative value fails.
        double copyDuration = copySeconds.GetDouble();
        if (!double.IsFinite(copyDuration)
            || copyDuration < 0
            || copyDuration > 45)
        {
            throw new InvalidDataException(
                "Personal checkpoint copy exceeded its native deadline.");
        }
        JsonElement steps = CaptureJson.Member(
            native,
            "Steps",
            JsonValueKind.Array);
        // There must be exactly two steps: the first for slot 4 and the second for slot -1.
        if (steps.GetArrayLength() != 2)
        {
            throw new InvalidDataException(
                "Personal checkpoint lacks both native saves.");
        }
        // latestSettlement forces strictly increasing return frames, and each must be at most
        // frame - 2. Example with frame 100: returns 40 then 98 pass. 40 then 99 fails the bound,
        // 60 then 60 fails because it does not increase, and a first return of 0 fails because it
        // is not above the starting 0.
        long latestSettlement = 0;
        for (int index = 0; index < 2; index++)
        {
            JsonElement step = steps[index];
            CaptureJson.Number(
                step,
                "Slot",
                index == 0
                    ? 4
                    : -1);
            // Each step must show exactly one request, entry, return and serialization, with
            // Result 2.
            string[] settlementMembers =
            [
                "Requests",
                "Entries",
                "Returns",
                "Serialized"
            ];
            foreach (string member in settlementMembers)
            {
                CaptureJson.Number(
                    step,
                    member,
                    1);
            }
            CaptureJson.Number(
                step,
                "Result",
                2);
            long returned = CaptureJson.Integer(
                step,
                "ReturnFrame");
            if (returned <= latestSettlement
                || returned > frame - 2)
            {
                throw new InvalidDataException(
                    "Personal checkpoint did not settle both native saves before copying.");
            }
            latestSettlement = returned;
        }
        JsonElement departure = Artifact(
            "departure.json",
            directory,
            artifacts);
        RequireExactMembers(departure);
        // Departure must be at_title with EnteredGameplay, CaptureEligible and this role's
        // captured flag all true.
        CaptureJson.Text(departure, "State", "at_title");
        foreach (string member in new[]
        {
            "EnteredGameplay",
            "CaptureEligible",
            captureState
        })
        {
            CaptureJson.Member(
                departure,
                member,
                JsonValueKind.True);
        }
        // The other role's captured flag must be absent altogether. Even a false value is
        // rejected.
        string completedRole =
            owned
                ? "PersonalCaptured"
                : "WorldAndCharacterCaptured";
        if (departure.TryGetProperty(
            completedRole,
            out _))
        {
            throw new InvalidDataException(
                "Private departure combines owner and guest checkpoint roles.");
        }
        CaptureJson.Text(
            departure.GetProperty("Departure"),
            "phase",
            "title");
        // Each exit counter must be exactly 1.
        foreach (string member in new[]
        {
            "ExitSystemRequests",
            "ExitLoads",
            "ExitSystemConsumers"
        })
        {
            CaptureJson.Number(
                departure,
                member,
                1);
        }
        // The checkpoint recorded at departure must equal the native block, so the departure
        // refers to this capture.
        CampaignColdComparison.Same(
            departure.GetProperty("Checkpoint"),
            native,
            "departed personal checkpoint");

        JsonElement outputFiles = CaptureJson.Member(
            checkpointRecord,
            "Files",
            JsonValueKind.Object);
        JsonElement nativeFiles = CaptureJson.Member(
            native,
            "Files",
            JsonValueKind.Array);
        // The Files object and the native Files array must each hold four entries.
        int fileCount = 0;
        foreach (JsonProperty unused in
            outputFiles.EnumerateObject())
        {
            fileCount++;
        }
        if (fileCount != 4
            || nativeFiles.GetArrayLength() != 4)
        {
            throw new InvalidDataException(
                "Personal checkpoint must retain all four save files.");
        }
        // Each array entry must name a distinct UnitZeroFiles member, and seen rejects repeats.
        // Its Bytes must equal the Bytes of the same-named Files entry. GetProperty throws if
        // Files lacks that name.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonElement item in
            nativeFiles.EnumerateArray())
        {
            string file = CaptureJson.String(item, "File");
            if (!UnitZeroFiles.Contains(file) || !seen.Add(file))
            {
                throw new InvalidDataException(
                    "Invalid native checkpoint file set.");
            }
            CaptureJson.Number(
                item,
                "Bytes",
                CaptureJson.Integer(
                    outputFiles.GetProperty(file),
                    "Bytes"));
        }
        // The custody id is chosen exactly as on the receipt path: the owner binding for owners,
        // the host's GuestSteamId for guests.
        string expectedProfileCustodyMember =
            owned
                ? "OwnerSteamId"
                : "GuestSteamId";
        string expectedProfileCustodySteamId =
            owned
                ? CaptureJson.String(
                    header.GetProperty("Binding"),
                    expectedProfileCustodyMember)
                : CaptureJson.String(
                    header.GetProperty("Binding")
                        .GetProperty("Host"),
                    "GuestSteamId");
        ulong expectedCustodySteamId =
            ReadCampaignSteamId(
                expectedProfileCustodySteamId);
        // Two folders are checked: the role's save folder and the session's top-level save folder,
        // which is the one returned.
        string save = Path.Combine(
            directory,
            nativeRole,
            "save");
        string[] directories =
        [
            save,
            Path.Combine(directory, "save")
        ];
        foreach (string folder in directories)
        {
            RejectLinks(folder);
            // A folder must have no subdirectories and its file names must be exactly
            // UnitZeroFiles. Both lists are sorted ordinally, so the order GetFiles returns does
            // not matter.
            if (Directory.GetDirectories(folder).Length != 0
                || !Directory
                    .GetFiles(folder)
                    .Select(Path.GetFileName)
                    .Order(StringComparer.Ordinal)
                    .SequenceEqual(
                        UnitZeroFiles.Order(StringComparer.Ordinal),
                        StringComparer.Ordinal))
            {
                throw new InvalidDataException(
                    "Personal checkpoint directory contains an unexpected file set.");
            }
            foreach (string file in UnitZeroFiles)
            {
                string path = Path.Combine(
                    folder,
                    file);
                // Each file is link-checked before it is opened. FileShare.Read still lets other
                // readers in while this stream is open.
                RejectLinks(path);
                using FileStream stream =
                    new(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read);
                // The size must be between 156 bytes and 64 MiB (67,108,864 bytes) inclusive. This
                // keeps the checked int cast in range and leaves enough bytes for the offset-8
                // read.
                if (stream.Length is
                        < 156
                        or > 64L * 1024L * 1024L)
                {
                    throw new InvalidDataException(
                        "Personal save exceeds supported bounds.");
                }
                byte[] container =
                    new byte[checked((int)stream.Length)];
                // ReadExactly throws if the file yields fewer bytes than its reported length.
                stream.ReadExactly(
                    container);
                JsonElement artifact =
                    outputFiles.GetProperty(file);
                // Both folders are checked against the same Files entry, so the role copy and the
                // top-level copy must have equal length and SHA-256. Convert.ToHexString produces
                // uppercase hex.
                CaptureJson.Number(
                    artifact,
                    "Bytes",
                    container.Length);
                RequireHash(
                    CaptureJson.String(artifact, "Sha256"),
                    Convert.ToHexString(
                        SHA256.HashData(container)));
                if (BinaryPrimitives.ReadUInt32LittleEndian(
                        container.AsSpan(8))
                    != (file == "data00-1.bin"
                        ? 16u
                        : 24u))
                {
                    throw new InvalidDataException(
                        "Personal save container differs from its declared slot.");
                }
                // Only the role folder's payloads are validated against the custody id. The
                // top-level copy is bound to them through the identical hashes checked above.
                if (folder == save)
                {
                    _ = SaveAccountCodec.ReadValidatedPayload(
                        container,
                        expectedCustodySteamId);
                }
            }
        }
        // Every artifact read above is hashed again. A file that changed while this method ran
        // makes RequireHash fail.
        foreach (KeyValuePair<string, string> artifact in
            artifacts)
        {
            RequireHash(
                artifact.Value,
                Convert.ToHexString(
                    SHA256.HashData(
                        ReadManagedArtifact(
                            Path.Combine(
                                    directory,
                                    artifact.Key))
                                .Bytes)));
        }
        return new ClosedCampaignCheckpoint(
            header,
            outputFiles,
            artifacts,
            Path.Combine(directory, "save"),
            4);
    }

    /// <summary>
    /// Returns CampaignExportsDirectory/campaignId/revision. The id must match IdPattern and the
    /// revision must be non-negative. The null test comes first so IdPattern never sees null. The
    /// invariant culture writes revision 12 as "12" on every machine.
    /// </summary>
    private string HostCheckpointDirectory(
        string campaignId,
        long revision)
    {
        if (campaignId == null
            || !IdPattern.IsMatch(campaignId)
            || revision < 0)
        {
            throw new InvalidDataException(
                "Invalid host checkpoint identity.");
        }
        string path = Path.Combine(
            CampaignExportsDirectory,
            campaignId,
            revision.ToString(
                CultureInfo.InvariantCulture));
        RejectLinks(path);
        return path;
    }

    /// <summary>
    /// Publishes save-only campaign bytes from a closed host runtime.
    /// </summary>
    public CampaignCheckpointBundle ExportHostCampaignCheckpoint(
        string profileId,
        string campaignId,
        string hostSteamId,
        long revision,
        int checkpoint)
    {
        using LaunchLease _ = AcquireLaunchLease();
        // The launch lease acquired above is held for the whole export and disposed when this
        // method returns or throws.
        return
            ExportHostCampaignCheckpointUnderLease(
                profileId,
                campaignId,
                hostSteamId,
                revision,
                checkpoint);
    }

    private CampaignCheckpointBundle
        ExportHostCampaignCheckpointUnderLease(
            string profileId,
            string campaignId,
            string hostSteamId,
            long revision,
            int checkpoint)
    {
        // The profile lookup and the Steam id parse run only for their checks; their results are
        // discarded.
        _ = Get(profileId);
        ValidateCampaignIdentity(
            campaignId,
            hostSteamId,
            checkpoint);
        _ = ReadCampaignSteamId(hostSteamId);
        string source = CoopSourceDirectory(
            profileId,
            hostSteamId);
        // These source hashes are the baseline. They are compared with an existing manifest, with
        // the copied files, and with a second read of the source just before publication.
        Dictionary<string, string> hostHashes =
            ReadVerifiedHashes(source);
        RequireUnitZero(hostHashes);
        string final = HostCheckpointDirectory(
            campaignId,
            revision);
        // Exporting an existing revision again returns it unchanged when its manifest names the
        // same profile, host, checkpoint and file hashes. If the hashes differ, the caller must
        // choose a new revision. ToDictionary throws if the manifest repeats a file name.
        if (Directory.Exists(final))
        {
            CampaignCheckpointBundle existing =
                GetHostCampaignCheckpoint(
                    campaignId,
                    revision);
            CaptureJson.Text(
                existing.Manifest,
                "SourceProfileId",
                profileId);
            CaptureJson.Text(
                existing.Manifest,
                "HostSteamId",
                hostSteamId);
            CaptureJson.Number(
                existing.Manifest,
                "Checkpoint",
                checkpoint);
            Dictionary<string, string> manifestHashes =
                existing.Manifest.GetProperty("Files")
                    .EnumerateObject()
                    .ToDictionary(
                        item => item.Name,
                        item => CaptureJson.String(
                            item.Value,
                            "Sha256"),
                        StringComparer.Ordinal);
            if (!SameHashes(hostHashes, manifestHashes))
            {
                throw new InvalidOperationException(
                    "Host progress changed. Export a new checkpoint revision.");
            }
            return existing;
        }
        if (File.Exists(final))
        {
            throw new IOException(
                "Host checkpoint directory is occupied by a file.");
        }
        // Staging is a sibling of the final folder named ".export-" plus 32 hex digits, so each
        // export gets a fresh folder and the final move stays within one parent directory.
        string staging = Path.Combine(
            Path.GetDirectoryName(final)!,
            ".export-" + Guid.NewGuid().ToString("N"));
        RejectLinks(staging);
        Directory.CreateDirectory(staging);
        Dictionary<string, string> copied =
            CopyVerifiedSet(
                source,
                Path.Combine(staging, "save"));
        if (!SameHashes(hostHashes, copied))
        {
            throw new InvalidDataException(
                "Host progress changed while exporting.");
        }
        // Each manifest entry records the copy's hash, byte length and last write time in UTC
        // round-trip ("O") format.
        Dictionary<string, object> files = new();
        foreach (string file in UnitZeroFiles)
        {
            string path = Path.Combine(
                staging,
                "save",
                file);
            files.Add(
                file,
                new
                {
                    Sha256 = copied[file],
                    Bytes = new FileInfo(path).Length,
                    LastWriteUtc = File.GetLastWriteTimeUtc(path)
                        .ToString("O")
                });
        }
        // Each export gets a new GUID Id and a round-trip CreatedUtc. Revision and Checkpoint come
        // from the caller.
        WriteAtomic(
            Path.Combine(staging, "manifest.json"),
            new
            {
                Schema = 1,
                Kind =
                    "dd2gether.campaign-checkpoint",
                Id = Guid
                    .NewGuid()
                    .ToString("N"),
                CampaignId = campaignId,
                SourceProfileId = profileId,
                HostSteamId = hostSteamId,
                Revision = revision,
                Checkpoint = checkpoint,
                CreatedUtc = DateTime.UtcNow.ToString("O"),
                Files = files
            });
        // The staged bundle is read back before publication, so a manifest that cannot be read is
        // never moved into place.
        _ = CampaignCheckpointBundle.Read(staging);
        // The source is hashed again after staging. If the host saved during the export, the
        // staged copy is not published.
        if (!SameHashes(
            ReadVerifiedHashes(source),
            hostHashes))
        {
            throw new InvalidDataException(
                "Host source changed before publication.");
        }
        // _requireClosed is invoked immediately before the move, as it is before each record write
        // and move in migration.
        _requireClosed();
        MovePreparedDirectory(staging, final);
        // The result is reread from its final location through GetHostCampaignCheckpoint, which
        // also checks CampaignId and Revision.
        return GetHostCampaignCheckpoint(
            campaignId,
            revision);
    }

    /// <summary>Validates a previously exported host checkpoint.</summary>
    public CampaignCheckpointBundle
        GetHostCampaignCheckpoint(
            string campaignId,
            long revision)
    {
        // Besides CampaignCheckpointBundle.Read, the manifest's CampaignId and Revision must match
        // the requested ones, so a folder found under another id or revision is rejected.
        CampaignCheckpointBundle checkpoint =
            CampaignCheckpointBundle.Read(
                HostCheckpointDirectory(
                    campaignId,
                    revision));
        CaptureJson.Text(
            checkpoint.Manifest,
            "CampaignId",
            campaignId);
        CaptureJson.Number(
            checkpoint.Manifest,
            "Revision",
            revision);
        return checkpoint;
    }

    /// <summary>Relative storage path for a legacy storage folder.</summary>
    public static string InternalStorageRelativePath(string legacy)
    {
        // Single throws when no layout entry, or more than one, has this legacy name.
        return InternalStorageLayout.Single(entry => entry.Legacy == legacy).Relative;
    }

    /// <summary>
    /// Relative layout paths use "/" and are converted to the platform separator under Root.
    /// </summary>
    private string InternalStorageTarget(string legacy)
    {
        return Path.Combine(
            Root,
            InternalStorageRelativePath(legacy)
                .Replace('/', Path.DirectorySeparatorChar));
    }

    private string StorageRelocationPath(string legacy)
    {
        return Path.Combine(
            RecoveryDirectory,
            "storage-relocations",
            legacy + ".json");
    }

    /// <summary>
    /// The record must be at most 16 MiB. It must be schema 1, name this category and its layout
    /// destination, have a non-null Hashes map, and have an OriginalMount equal to
    /// GameMount.ForGame of Root/legacy. Deserialize returns null for a literal JSON null, which is
    /// also rejected.
    /// </summary>
    private StorageRelocation ReadStorageRelocation(string legacy)
    {
        string path = StorageRelocationPath(legacy);
        RejectLinks(path);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 16L * 1024L * 1024L)
        {
            throw new InvalidDataException("Storage relocation record exceeds supported bounds.");
        }
        StorageRelocation? record = JsonSerializer.Deserialize<StorageRelocation>(stream);
        if (record is null || record.Schema != 1 || record.Category != legacy
            || record.Destination != InternalStorageRelativePath(legacy)
            || record.Hashes is null || record.OriginalMount != GameMount.ForGame(Path.Combine(Root, legacy)))
        {
            throw new InvalidDataException("Storage relocation record is invalid. Existing files were preserved.");
        }
        return record;
    }

    /// <summary>
    /// Resolves the live folder for a legacy name. A file at either path throws. If the old folder
    /// exists it is used, unless the new folder also exists or a completed relocation record
    /// exists, in which case it throws. Otherwise the new path is returned even if it does not
    /// exist yet. Example: old folder present, no target, record with Completed false → the old
    /// folder, meaning the migration stopped before its move.
    /// </summary>
    private string InternalStorageDirectory(string legacy)
    {
        string old = Path.Combine(Root, legacy);
        string target = InternalStorageTarget(legacy);
        RejectLinks(old);
        RejectLinks(target);
        if (File.Exists(old) || File.Exists(target))
        {
            throw new IOException("A storage folder is occupied by a file: " + legacy);
        }
        if (Directory.Exists(old))
        {
            if (Directory.Exists(target)
                || (File.Exists(StorageRelocationPath(legacy))
                    && ReadStorageRelocation(legacy).Completed))
            {
                throw new InvalidDataException(
                    "Both old and updated storage exist for " + legacy +
                    ". Close older launchers and preserve both locations for recovery.");
            }
            return old;
        }
        return target;
    }

    /// <summary>Storage folder for exported host campaign checkpoints.</summary>
    public string CampaignExportsDirectory => InternalStorageDirectory("campaign_exports");

    /// <summary>
    /// Resolved the same way as CampaignExportsDirectory, for the "campaign_incoming" entry.
    /// </summary>
    public string CampaignIncomingDirectory => InternalStorageDirectory("campaign_incoming");

    /// <summary>Whether legacy storage folders or unfinished relocations remain.</summary>
    public bool NeedsInternalStorageMigration()
    {
        // Any stops at the first reason, so later layout entries are not examined once one is
        // found.
        return InternalStorageMigrationReasons().Any();
    }

    /// <summary>
    /// For each layout entry, a leftover old path (file or folder) yields one reason and skips its
    /// record. Otherwise a record that exists but is not Completed yields the other reason.
    /// </summary>
    private IEnumerable<string> InternalStorageMigrationReasons()
    {
        foreach ((string legacy, _) in InternalStorageLayout)
        {
            string old = Path.Combine(Root, legacy);
            RejectLinks(old);
            if (File.Exists(old) || Directory.Exists(old))
            {
                yield return "legacy storage folder " + legacy;
                continue;
            }
            string record = StorageRelocationPath(legacy);
            RejectLinks(record);
            if (File.Exists(record) && !ReadStorageRelocation(legacy).Completed)
            {
                yield return "unfinished storage relocation " + legacy;
            }
        }
    }

    /// <summary>Moves launcher data to the storage/* layout.</summary>
    public int MigrateInternalStorage()
    {
        using LaunchLease _ = AcquireLaunchLease();
        // Migration is refused while an owned publication or a pending campaign save recovery
        // exists, and it runs under the launch lease.
        RequireNoOwnedPublication();
        if (HasPendingCampaignSaveRecovery)
        {
            throw new InvalidOperationException(
                "Recover the previous campaign session before updating storage. Its saves have been preserved.");
        }
        return MigrateInternalStorageUnderLease();
    }

    /// <summary>
    /// Progress text uses these names. An unlisted legacy name is shown as is.
    /// </summary>
    private static string StorageDisplayName(string legacy)
    {
        return legacy switch
        {
            "campaigns" => "prepared campaign saves",
            "owned_sessions" => "host sessions",
            "campaign_sessions" => "guest sessions",
            "campaign_incoming" => "received campaign downloads",
            "live_host_exports" => "host campaign downloads",
            "character_checkpoints" => "co-op character checkpoints",
            "campaign_exports" => "campaign checkpoints",
            _ => legacy
        };
    }

    /// <summary>
    /// Returns how many layout entries this call finished. The first loop resolves every entry, so
    /// a conflict in any folder throws before anything moves. Each entry then either skips, or
    /// hashes the old tree and writes an incomplete record, or resumes from an existing record. It
    /// checks the old tree against the record, moves it, checks the target, and only then marks the
    /// record Completed.
    /// </summary>
    private int MigrateInternalStorageUnderLease(
        Action<string>? trace = null,
        MigrationProgress? steps = null)
    {
        foreach ((string legacy, _) in InternalStorageLayout)
        {
            _ = InternalStorageDirectory(legacy);
        }
        int migrated = 0;
        foreach ((string legacy, string relative) in InternalStorageLayout)
        {
            _requireClosed();
            string old = Path.Combine(Root, legacy);
            string target = InternalStorageTarget(legacy);
            string record = StorageRelocationPath(legacy);
            RejectLinks(record);
            StorageRelocation? current = File.Exists(record)
                ? ReadStorageRelocation(legacy)
                : null;
            if (current?.Completed == true)
            {
                continue;
            }
            // An entry with no old folder and no record has nothing to move.
            if (!Directory.Exists(old) && current is null)
            {
                continue;
            }
            string name = StorageDisplayName(legacy);
            if (current is null)
            {
                // SafeTreeFiles is enumerated once here for the count and again inside
                // StorageTreeHashes.
                steps?.Next(
                    "checking " + name +
                    " (" + SafeTreeFiles(old).Count().ToString("N0") + " files)…");
                Dictionary<string, string> expected =
                    StorageTreeHashes(old);
                current = new StorageRelocation(
                    1,
                    legacy,
                    relative,
                    GameMount.ForGame(old),
                    expected,
                    false);
                // The incomplete record is written atomically before anything moves. A crash
                // during the move then resumes from these original hashes instead of rehashing a
                // half-moved tree.
                _requireClosed();
                WriteAtomic(record, current);
                trace?.Invoke(
                    $"Moving {legacy} to {relative} ({expected.Count} files).");
            }
            else
            {
                trace?.Invoke(
                    $"Resuming the move of {legacy} to {relative}.");
                steps?.Next(
                    "resuming " + name +
                    " (" + current.Hashes.Count.ToString("N0") + " files)…");
            }
            // On resume the old folder may already be gone because the move finished. In that case
            // only the target is verified.
            if (Directory.Exists(old))
            {
                RequireStorageTree(old, current);
                BlockRoutingForMigration(Path.Combine(
                    RecoveryDirectory,
                    "storage-layout-v1",
                    "save_session.json"));
                steps?.Report("moving " + name + "…");
                MoveLegacyDirectory(old, target);
            }
            // With a record but neither folder present, the data cannot be located, so migration
            // stops and keeps the record.
            if (!Directory.Exists(target))
            {
                throw new InvalidDataException(
                    "Interrupted storage migration is missing its source and destination. " +
                    "Recovery records were preserved.");
            }
            steps?.Report(
                "verifying " + name + " (" +
                current.Hashes.Count.ToString("N0") + " files)…");
            RequireStorageTree(target, current);
            _requireClosed();
            // Completed is set only after the target matches the recorded hashes. After that,
            // InternalStorageDirectory treats a reappearing old folder as a conflict.
            WriteAtomic(record, current with { Completed = true });
            migrated++;
        }
        return migrated;
    }

    /// <summary>
    /// Keys are paths relative to the folder with "/" separators, so hashes taken before and after
    /// a move compare equal on any platform. ToDictionary throws on a duplicate key.
    /// </summary>
    private static Dictionary<string, string> StorageTreeHashes(
        string directory)
    {
        return SafeTreeFiles(directory).ToDictionary(
            file => Path.GetRelativePath(directory, file)
                .Replace('\\', '/'),
            Hash,
            StringComparer.Ordinal);
    }

    private static void RequireStorageTree(
        string directory,
        StorageRelocation record)
    {
        // Any added, missing or changed file makes the current tree differ from the recorded
        // hashes.
        Dictionary<string, string> current = StorageTreeHashes(directory);
        if (!SameHashes(current, record.Hashes))
        {
            throw new InvalidDataException(
                "Files changed during storage migration. Both saves and relocation records were preserved.");
        }
    }

    /// <summary>
    /// Accepts a stored path that still names a pre-relocation location. The first layout entry
    /// whose target mount prefixes expected decides: its record must exist and field must equal the
    /// original mount plus expected's suffix. The artifact must then lie under some layout target
    /// whose record lists it, and its hash must match.
    /// </summary>
    private bool IsRelocatedStorageMount(
        JsonElement value,
        string field,
        string expected,
        string artifact)
    {
        foreach ((string legacy, _) in InternalStorageLayout)
        {
            string targetMount = GameMount.ForGame(
                InternalStorageTarget(legacy));
            // The trailing "/" stops a target mount "/r/storage/a" from matching
            // "/r/storage/ab/f.bin".
            if (!expected.StartsWith(
                    targetMount + "/",
                    StringComparison.Ordinal))
            {
                continue;
            }
            string record = StorageRelocationPath(legacy);
            RejectLinks(record);
            if (!File.Exists(record))
            {
                return false;
            }
            string original = ReadStorageRelocation(legacy).OriginalMount;
            // The field must be the original mount plus the same suffix. For example, targetMount
            // "/r/storage/a", expected "/r/storage/a/f.bin" and original "/r/a" require the field
            // to be "/r/a/f.bin".
            if (CaptureJson.String(value, field)
                != original + expected[targetMount.Length..])
            {
                return false;
            }
            // The artifact's own location can be under a different layout folder from the one that
            // matched expected, so every target root is tried.
            foreach ((string destinationLegacy, _) in
                InternalStorageLayout)
            {
                string root = InternalStorageTarget(
                    destinationLegacy);
                string relative = Path.GetRelativePath(
                    root,
                    artifact).Replace('\\', '/');
                // Skips roots that do not contain the artifact. Example: root "/r/storage/a" and
                // artifact "/r/storage/b/f.bin" give "../b/f.bin", which is skipped.
                if (relative == ".."
                    || relative.StartsWith(
                        "../",
                        StringComparison.Ordinal)
                    || Path.IsPathRooted(relative))
                {
                    continue;
                }
                // A missing record, or a file missing from the record, yields false. A hash
                // mismatch throws.
                if (!File.Exists(StorageRelocationPath(destinationLegacy))
                    || !ReadStorageRelocation(destinationLegacy)
                    .Hashes.TryGetValue(relative, out string? expectedHash))
                {
                    return false;
                }
                RequireHash(Hash(artifact), expectedHash);
                return true;
            }
        }
        return false;
    }
}
