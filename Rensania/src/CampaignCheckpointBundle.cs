/*
 * Loads and checks a campaign checkpoint: a manifest.json, four save containers in a save
 * subfolder, and, for schema 2 only, a story.json. Open and Read hash the manifest and validate
 * its shape through InspectManifest. They then require the save folder to hold exactly the
 * declared files and check each container against the host Steam id. ReadFile, ReadStory and
 * ReadArtifact re-check size, SHA-256 and, for saves, the write time on every call. The bundle
 * keeps only the manifest bytes and its parsed copy.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rensania;

public sealed class CampaignCheckpointBundle
{
    /// <summary>
    /// The four save files every bundle must carry, matched by ordinal comparison. Their order here
    /// is the order of ArtifactNames.
    /// </summary>
    internal static readonly string[] Names = [
        "data00-1.bin", "data000.bin", "data001Slot.bin", "data004Slot.bin"];
    public const string StoryFileName = "story.json";
    internal const int MaximumStoryBytes = 16 * 1024 * 1024;
    private static readonly Regex Id = new("^[a-f0-9]{32}$");
    private static readonly Regex Hash = new("^[a-fA-F0-9]{64}$");
    private readonly byte[] _manifestBytes;

    public string DirectoryPath { get; }
    public string ManifestSha256 { get; }
    public JsonElement Manifest { get; }
    /// <summary>
    /// Hands out a copy, so callers cannot alter the bytes that ManifestSha256 was computed from.
    /// </summary>
    public byte[] ReadManifest() => _manifestBytes.ToArray();

    private CampaignCheckpointBundle(string directory, byte[] bytes, JsonElement manifest)
    {
        DirectoryPath = directory;
        _manifestBytes = bytes;
        // Convert.ToHexString yields uppercase hex, while callers' hashes may be either case.
        ManifestSha256 = Convert.ToHexString(SHA256.HashData(bytes));
        Manifest = manifest.Clone();
    }

    public static CampaignCheckpointBundle Open(string directory, string expectedManifestSha256)
    {
        // Only a well-formed 64-digit hex hash is accepted here. Read's own fallback of hashing
        // the manifest itself stays internal.
        if (expectedManifestSha256 is null || !Hash.IsMatch(expectedManifestSha256))
            throw new InvalidDataException(
                "A campaign bundle requires its expected manifest hash.");
        return Read(directory, expectedManifestSha256);
    }

    public static JsonElement InspectManifest(ReadOnlyMemory<byte> bytes, string expectedHash)
    {
        // The same 16 KiB ceiling that Read uses when it loads the manifest; anything under 2
        // bytes is rejected before hashing.
        if (bytes.Length is < 2 or > 16 * 1024 ||
            expectedHash is null || !Hash.IsMatch(expectedHash))
        {
            throw new InvalidDataException(
                "Invalid campaign manifest bounds or expected hash.");
        }
        // The hash is checked before parsing, so the JSON reader only sees bytes that already
        // match the caller's hash.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes.Span)),
            expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Campaign bundle manifest differs from its offered hash.");
        using var document = CaptureJson.Parse(bytes);
        var root = document.RootElement;
        var schema = CaptureJson.Integer(root, "Schema");
        if (schema is not (1 or 2))
            throw new InvalidDataException("Unsupported campaign manifest schema.");
        CaptureJson.Text(root, "Kind", "dd2gether.campaign-checkpoint");
        foreach (var name in new[] { "Id", "CampaignId", "SourceProfileId" })
        {
            if (!Id.IsMatch(CaptureJson.String(root, name)))
                throw new InvalidDataException("Invalid campaign bundle identity.");
        }
        SaveProfiles.ReadCampaignSteamId(CaptureJson.String(root, "HostSteamId"));
        if (CaptureJson.Member(root, "Revision", JsonValueKind.Number).GetInt64() < 0)
            throw new InvalidDataException("Invalid campaign bundle revision.");
        var checkpointValue = CaptureJson.Member(root, "Checkpoint", JsonValueKind.Number).GetInt32();
        if (checkpointValue is not (0 or 1 or 4))
            throw new InvalidDataException("Unsupported campaign bundle checkpoint.");
        Timestamp(CaptureJson.String(root, "CreatedUtc"));
        var files = CaptureJson.Member(root, "Files", JsonValueKind.Object);
        // The member counts forbid extra fields. Schema 1 has Schema, Kind, Id, CampaignId,
        // SourceProfileId, HostSteamId, Revision, Checkpoint, CreatedUtc and Files, which makes
        // 10. Schema 2 adds Story, which makes 11.
        if (root.EnumerateObject().Count() != (schema == 2 ? 11 : 10) ||
            files.EnumerateObject().Count() != 4)
        {
            throw new InvalidDataException("Unsupported campaign bundle fields or file set.");
        }
        if (schema == 2) CheckStoryFingerprint(root);
        foreach (var name in Names)
        {
            var file = CaptureJson.Member(files, name, JsonValueKind.Object);
            // Each file entry must hold exactly Sha256, Bytes and LastWriteUtc. Because the loop
            // looks up every entry in Names and the count is 4, the set of names is fixed.
            if (file.EnumerateObject().Count() != 3 ||
                !Hash.IsMatch(CaptureJson.String(file, "Sha256")))
                throw new InvalidDataException("Invalid campaign file fingerprint.");
            var length = CaptureJson.Member(file, "Bytes", JsonValueKind.Number).GetInt64();
            // The 156-byte floor also keeps Read's 32-bit read at offset 8 inside the container.
            if (length is < 156 or > 64 * 1024 * 1024)
                throw new InvalidDataException("Campaign save length exceeds bounds.");
            Timestamp(CaptureJson.String(file, "LastWriteUtc"));
        }
        return root.Clone();
    }

    internal static CampaignCheckpointBundle Read(string directory, string? expectedHash = null)
    {
        // The path is made absolute before it is stored, so the DirectoryPath that later reads
        // join against stays the same.
        directory = Path.GetFullPath(directory);
        var bytes = ReadBounded(Path.Combine(directory, "manifest.json"), 16 * 1024);
        // With no expected hash, the manifest is checked only against itself: its structure is
        // validated, but nothing ties it to an outside hash.
        var manifest = InspectManifest(bytes, expectedHash ?? Convert.ToHexString(SHA256.HashData(bytes)));
        var steamId = SaveProfiles.ReadCampaignSteamId(CaptureJson.String(manifest, "HostSteamId"));
        var save = Path.Combine(directory, "save");
        SaveProfiles.RejectLinks(save);
        // The names are sorted on both sides, so the order of the directory listing does not
        // matter. Any extra, missing or renamed file, or any subfolder, fails the check.
        if (!Directory.GetFiles(save).Select(Path.GetFileName)
            .OrderBy(name => name, StringComparer.Ordinal)
            .SequenceEqual(Names.OrderBy(name => name, StringComparer.Ordinal)) ||
            Directory.GetDirectories(save).Length is not 0)
        {
            throw new InvalidDataException(
                "Campaign bundle must contain exactly its four declared save files.");
        }
        var bundle = new CampaignCheckpointBundle(directory, bytes, manifest);
        foreach (var name in Names)
        {
            var container = bundle.ReadFile(name);
            // data00-1.bin must carry 16 at byte offset 8 and the other three must carry 24. A
            // file swapped into another slot therefore fails even when its hash matches.
            var flavor = (uint)(name == "data00-1.bin" ? 16 : 24);
            if (BinaryPrimitives.ReadUInt32LittleEndian(container.AsSpan(8)) != flavor)
                throw new InvalidDataException("Campaign save container does not match its declared slot.");
            SaveAccountCodec.ReadValidatedPayload(container, steamId);
        }
        // The story is read once here so that a schema-2 bundle with a missing or altered
        // story.json fails when it is opened.
        if (bundle.HasStory) bundle.ReadStory();
        return bundle;
    }

    public byte[] ReadFile(string name)
    {
        if (!Names.Contains(name, StringComparer.Ordinal))
            throw new InvalidDataException("Unsupported campaign bundle filename.");
        var path = Path.Combine(DirectoryPath, "save", name);
        var bytes = ReadBounded(path, 64 * 1024 * 1024);
        var file = Manifest.GetProperty("Files").GetProperty(name);
        // The file on disk must still match the manifest in length, hash and exact write time.
        // Touching the file without changing its contents still raises the "changed" error.
        CaptureJson.Number(file, "Bytes", bytes.Length);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)),
            CaptureJson.String(file, "Sha256"), StringComparison.OrdinalIgnoreCase) ||
            File.GetLastWriteTimeUtc(path) != Timestamp(CaptureJson.String(file, "LastWriteUtc")))
        {
            throw new InvalidDataException("Campaign bundle file changed: " + name);
        }
        return bytes;
    }

    internal static DateTime Timestamp(string text)
    {
        // The "O" round-trip format with RoundtripKind needs a UTC-marked value, so a local or
        // unmarked time fails the Kind check. Years before 1601 are also refused.
        if (!DateTime.TryParseExact(text, "O", CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var value) ||
            value.Kind != DateTimeKind.Utc || value.Year < 1601)
        {
            throw new InvalidDataException("Invalid campaign timestamp.");
        }
        return value;
    }

    private static byte[] ReadBounded(string path, int maximum)
    {
        // Links are rejected before the file is opened. FileShare.Read lets others read during the
        // read but not write.
        SaveProfiles.RejectLinks(path);
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The bound is checked on the stream length, so the buffer is never sized beyond the
        // maximum. ReadExactly throws if the file comes up short.
        if (stream.Length is < 2 || stream.Length > maximum)
            throw new InvalidDataException("Campaign artifact exceeds bounds.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Read from Schema each time: 2 means the manifest binds a story, and 1 means it does not.
    /// </summary>
    public bool HasStory => Manifest.GetProperty("Schema").GetInt32() == 2;

    public static string[] ArtifactNames(JsonElement manifest) =>
        manifest.GetProperty("Schema").GetInt32() == 2 ? [.. Names, StoryFileName] : Names.ToArray();

    public static JsonElement ArtifactFingerprint(JsonElement manifest, string name)
    {
        // story.json counts as an artifact only under schema 2. A schema-1 manifest falls through
        // to the unsupported-name error.
        if (name == StoryFileName &&
            manifest.GetProperty("Schema").GetInt32() == 2)
        {
            return manifest.GetProperty("Story");
        }
        if (Names.Contains(name, StringComparer.Ordinal))
            return manifest.GetProperty("Files").GetProperty(name);
        throw new InvalidDataException("Unsupported campaign artifact filename.");
    }

    public byte[] ReadArtifact(string name) =>
        name == StoryFileName ? ReadStory() : ReadFile(name);

    public byte[] ReadStory()
    {
        if (!HasStory)
            throw new InvalidDataException("This older checkpoint has no bound story observation.");
        var path = Path.Combine(DirectoryPath, StoryFileName);
        var bytes = ReadBounded(path, MaximumStoryBytes);
        InspectStory(bytes, Manifest);
        return bytes;
    }

    private static void CheckStoryFingerprint(JsonElement manifest)
    {
        var story = CaptureJson.Member(manifest, "Story", JsonValueKind.Object);
        var bytes = CaptureJson.Integer(story, "Bytes");
        // The Story object must hold exactly Bytes and Sha256, with a size between 2 bytes and
        // MaximumStoryBytes.
        if (story.EnumerateObject().Count() != 2 ||
            !Hash.IsMatch(CaptureJson.String(story, "Sha256")) ||
            bytes is < 2 or > MaximumStoryBytes)
        {
            throw new InvalidDataException("Invalid campaign story fingerprint or bounds.");
        }
    }

    public static JsonElement InspectStory(ReadOnlyMemory<byte> bytes, JsonElement manifest)
    {
        // The manifest is validated again here because this method is public and may be given a
        // manifest that did not come through InspectManifest.
        CaptureJson.Number(manifest, "Schema", 2);
        CheckStoryFingerprint(manifest);
        var story = manifest.GetProperty("Story");
        if (bytes.Length is < 2 or > MaximumStoryBytes ||
            bytes.Length != CaptureJson.Integer(story, "Bytes") ||
            !string.Equals(Convert.ToHexString(SHA256.HashData(bytes.Span)),
                CaptureJson.String(story, "Sha256"), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Campaign story differs from its authenticated manifest.");
        }
        using var document = CaptureJson.Parse(bytes);
        var root = document.RootElement;
        CaptureJson.Number(root, "Schema", 1);
        CaptureJson.Text(root, "Kind", "dd2gether.quest-story");
        // The story's Id must equal the manifest's Id, which stops one checkpoint's story being
        // paired with another's manifest.
        CaptureJson.Text(root, "Id", CaptureJson.String(manifest, "Id"));
        var beforeFrame = CaptureJson.Integer(root, "BeforeFrame");
        var afterFrame = CaptureJson.Integer(root, "AfterFrame");
        var canonical = CaptureJson.String(root, "Canonical");
        // Eight members are required. The frames must strictly rise, so BeforeFrame 10 with
        // AfterFrame 10 is rejected. Canonical needs at least 3 characters, and its UTF-8 size may
        // not exceed the story cap.
        if (root.EnumerateObject().Count() != 8 ||
            !Hash.IsMatch(CaptureJson.String(root, "RequestSha256")) ||
            CaptureJson.Integer(root, "GameLoadId") < 1 ||
            beforeFrame < 1 || afterFrame <= beforeFrame ||
            canonical.Length < 3 || System.Text.Encoding.UTF8.GetByteCount(canonical) > MaximumStoryBytes)
        {
            throw new InvalidDataException("Invalid campaign story observation envelope.");
        }
        return root.Clone();
    }
}
