/*
 * Builds, parses and checks a request for NPC-to-player affinity rows tied to one observed story,
 * which is identified by a sequence number and a SHA-256 hash. Create validates the inputs and
 * normalizes them into a sorted actor list and a canonical JSON string. Parse accepts only text
 * that re-serializes to exactly that string. EncodeReply and DecodeReply wrap and unwrap a reply
 * envelope. Both check that the story is newer by sequence yet still hashes to the requested
 * value, and both pass the affinity payload through ValidateAffinity, which rebuilds it from
 * checked fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rensania;

public sealed class CampaignAffinityRequest
{
    public long StorySequence { get; }
    public string StorySha256 { get; }
    public IReadOnlyList<uint> ActorIds { get; }
    public string Canonical { get; }

    private CampaignAffinityRequest(long sequence, string hash, uint[] actors)
    {
        StorySequence = sequence; StorySha256 = hash; ActorIds = Array.AsReadOnly(actors);
        // Canonical is serialized from the already sorted actors and the upper-cased hash, so
        // equal requests yield identical text; Parse and DecodeReply compare against it by exact
        // string equality.
        Canonical = JsonSerializer.Serialize(new { Schema = 1, StorySequence, StorySha256, ActorIds });
    }

    public static CampaignAffinityRequest Create(long sequence, string hash, IEnumerable<uint> actorIds)
    {
        // The sequence must lie in 1..int.MaxValue, and the hash must be exactly 64 hex digits in
        // either case before it is upper-cased.
        if (sequence < 1 || sequence > int.MaxValue || hash is null || hash.Length != 64 || hash.Any(value => !Uri.IsHexDigit(value)))
            throw new InvalidDataException("NPC affinity requires a valid story observation anchor.");
        ArgumentNullException.ThrowIfNull(actorIds);
        // Taking at most 17 items lets a 17th item reveal an oversized scope without enumerating
        // an unbounded sequence.
        var actors = actorIds.Take(17).ToArray();
        // Empty, oversized or repeated lists are refused, as is one fixed actor id; for example
        // [5, 3, 5] fails the distinct-count check.
        if (actors.Length is < 1 or > 16 || actors.Contains(0x6EBC2F00U) || actors.Distinct().Count() != actors.Length)
            throw new InvalidDataException("NPC affinity actor scope is invalid.");
        // Sorting makes [7, 2] and [2, 7] produce the same Canonical text and the same expected
        // row order in ValidateAffinity.
        Array.Sort(actors);
        return new(sequence, hash.ToUpperInvariant(), actors);
    }

    public static CampaignAffinityRequest Parse(string canonical)
    {
        if (canonical is null || canonical.Length > 1024)
            throw new InvalidDataException("NPC affinity request exceeds bounds.");
        using JsonDocument document = JsonDocument.Parse(canonical, new() { MaxDepth = 4 });
        var root = document.RootElement;
        Fields(root, "Schema", "StorySequence", "StorySha256", "ActorIds");
        if (root.GetProperty("Schema").GetInt32() != 1)
            throw new InvalidDataException("Unsupported NPC affinity request.");
        // Create re-applies every range and format check to the parsed values, so Parse adds only
        // the schema and field-set checks.
        var request = Create(root.GetProperty("StorySequence").GetInt64(), root.GetProperty("StorySha256").GetString()!,
            root.GetProperty("ActorIds").EnumerateArray().Select(item => item.GetUInt32()));
        // The round trip rejects any text that differs from the re-serialized form, such as a
        // lowercase hash, unsorted actors, extra whitespace or another property order.
        if (request.Canonical != canonical)
            throw new InvalidDataException("NPC affinity request is not canonical.");
        return request;
    }

    public string ValidateAffinity(JsonElement value)
    {
        Fields(value, "Kind", "PlayerId", "Rows", "CompleteCampaignState", "ExecutionAuthorized");
        // Only the affinity kind and one fixed player id are accepted, and both state and
        // authority flags must be false.
        if (value.GetProperty("Kind").GetString() != "npc_player_affinity" || value.GetProperty("PlayerId").GetUInt32() != 2891076981U ||
            value.GetProperty("CompleteCampaignState").GetBoolean() || value.GetProperty("ExecutionAuthorized").GetBoolean())
            throw new InvalidDataException("NPC affinity response has another domain or authority claim.");
        var rows = value.GetProperty("Rows");
        if (rows.GetArrayLength() != ActorIds.Count)
            throw new InvalidDataException("NPC affinity response has another actor scope.");
        var normalized = new List<object>();
        // Rows must follow the sorted ActorIds order, so row i must name actor i.
        for (int row = 0; row < ActorIds.Count; row++)
        {
            var item = rows[row];
            Fields(item, "ActorId", "Flags", "Value", "TemporaryValue");
            uint actor = item.GetProperty("ActorId").GetUInt32();
            int flags = item.GetProperty("Flags").GetInt32(), rowValue = item.GetProperty("Value").GetInt32(), temporary = item.GetProperty("TemporaryValue").GetInt32();
            // Flags must be 0..3, and values are read as int but must fit the short range; a Value
            // of 40000 is rejected.
            if (actor != ActorIds[row] || flags is < 0 or > 3 || rowValue is < short.MinValue or > short.MaxValue || temporary is < short.MinValue or > short.MaxValue)
                throw new InvalidDataException("NPC affinity row differs from the requested scope or native bounds.");
            normalized.Add(new { ActorId = actor, Flags = flags, Value = rowValue, TemporaryValue = temporary });
        }
        // The output is rebuilt from validated fields with a fixed property order, so equivalent
        // inputs give identical strings.
        return JsonSerializer.Serialize(new { Kind = "npc_player_affinity", PlayerId = 2891076981U,
            Rows = normalized, CompleteCampaignState = false, ExecutionAuthorized = false });
    }

    public string EncodeReply(long sequence, string story, JsonElement affinity)
    {
        // The story is verified before the affinity is validated, so a changed or stale story is
        // reported first.
        VerifyStory(sequence, story); string payload = ValidateAffinity(affinity);
        // Affinity is embedded as a JSON string. DecodeReply reads it back as a string and parses
        // it separately under its own 8192-character limit.
        return JsonSerializer.Serialize(new { Schema = 1, Query = Canonical, Story = story, Affinity = payload });
    }

    public (string Story, string Hash, string Affinity) DecodeReply(long sequence, string body)
    {
        // The 16777216-character cap bounds the envelope that carries the full story text.
        if (body is null || body.Length > 16777216)
            throw new InvalidDataException("NPC affinity envelope exceeds bounds.");
        using JsonDocument envelope = JsonDocument.Parse(body, new() { MaxDepth = 4 });
        var root = envelope.RootElement;
        Fields(root, "Schema", "Query", "Story", "Affinity");
        if (root.GetProperty("Schema").GetInt32() != 1 || root.GetProperty("Query").GetString() != Canonical)
            throw new InvalidDataException("NPC affinity reply belongs to another request.");
        // The decoded story must hash to StorySha256; the returned hash equals it in upper-case
        // hex.
        string story = root.GetProperty("Story").GetString()!; string hash = VerifyStory(sequence, story);
        string payload = root.GetProperty("Affinity").GetString()!;
        if (payload is null || payload.Length > 8192)
            throw new InvalidDataException("NPC affinity reply exceeds domain bounds.");
        using JsonDocument affinity = JsonDocument.Parse(payload, new() { MaxDepth = 4 });
        return (story, hash, ValidateAffinity(affinity.RootElement));
    }

    private string VerifyStory(long sequence, string story)
    {
        // The sequence must be strictly greater than StorySequence, so a request at 5 accepts
        // replies at 6 or later but not at 5. The story needs at least 3 characters and must fit
        // CampaignCheckpointBundle.MaximumStoryBytes in UTF-8.
        if (sequence <= StorySequence || sequence > int.MaxValue || story is null || story.Length < 3 ||
            Utf8.GetByteCount(story) > CampaignCheckpointBundle.MaximumStoryBytes)
            throw new InvalidDataException("NPC affinity needs a newer observation of its original story.");
        // Convert.ToHexString yields upper-case hex, which matches the upper-cased StorySha256
        // stored by Create.
        string hash = Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(story)));
        if (hash != StorySha256)
            throw new InvalidDataException("The host story changed since the NPC target was requested.");
        return hash;
    }

    private static void Fields(JsonElement value, params string[] expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Expected NPC affinity object.");
        string[] members = value.EnumerateObject().Select(item => item.Name).ToArray();
        // The object must have exactly the expected names, with no extras or repeats, in any
        // order. JsonDocument keeps repeated names, so the distinct check is what rejects an
        // object that has Schema twice.
        if (members.Length != expected.Length || members.Distinct(StringComparer.Ordinal).Count() != members.Length ||
            expected.Except(members, StringComparer.Ordinal).Any())
            throw new InvalidDataException("Invalid NPC affinity fields.");
    }
    /// <summary>
    /// The strict encoder (no BOM, throwing on invalid data) makes GetByteCount and GetBytes throw
    /// on unpaired surrogates instead of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
}
