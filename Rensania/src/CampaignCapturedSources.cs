/*
 * Holds the result of a capture run and supplies strict JSON reading helpers.
 * CampaignCapturedSources copies the identifiers and nonce from a launch, stores the completion
 * hash, and serializes the launch plan into a JsonElement. Each CampaignCapturedSource carries one
 * file's role, kind, id, hash, size and payload. CaptureJson parses bytes or text while rejecting
 * repeated member names at any depth. Its accessors throw InvalidDataException when a field is
 * absent, has the wrong JSON kind, or differs from an expected value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rensania;

public sealed class CampaignCapturedSource
{
    public string File { get; }
    public string Role { get; }
    public string Kind { get; }
    public string SourceId { get; }
    public string Sha256 { get; }
    public long Bytes { get; }
    public JsonElement Payload { get; }
    internal CampaignCapturedSource(string file, CampaignCaptureFile source, string sourceId, string sha256, long bytes, JsonElement payload)
    {
        // Cloning detaches the payload from its JsonDocument, so it stays readable after that
        // document is disposed.
        File = file; Role = source.Role; Kind = source.Kind; SourceId = sourceId; Sha256 = sha256; Bytes = bytes; Payload = payload.Clone();
    }
}

public sealed class CampaignCapturedSources
{
    public string CandidateId { get; } public string CaptureId { get; } public string JobId { get; }
    public string Nonce { get; } public string CompletionSha256 { get; } public JsonElement Plan { get; }
    public IReadOnlyList<CampaignCapturedSource> Sources { get; }
    internal CampaignCapturedSources(CampaignCaptureLaunch launch, string completionHash, List<CampaignCapturedSource> sources)
    {
        CandidateId = launch.Plan.CandidateId; CaptureId = launch.Plan.Id; JobId = launch.Plan.JobId;
        // The plan is kept as a serialized JsonElement snapshot rather than as a reference to
        // launch.Plan.
        Nonce = launch.Nonce; CompletionSha256 = completionHash; Plan = JsonSerializer.SerializeToElement(launch.Plan);
        // AsReadOnly wraps the given list instead of copying it.
        Sources = sources.AsReadOnly();
    }
}

internal static class CaptureJson
{
    internal static JsonDocument Parse(ReadOnlyMemory<byte> bytes)
    {
        // MaxDepth 128 limits nesting, which also bounds the recursion depth of UniqueMembers.
        var document = JsonDocument.Parse(bytes, new() { MaxDepth = 128 });
        // If a repeated name is found, the document is disposed before rethrowing; on success the
        // caller owns disposal.
        try { UniqueMembers(document.RootElement); }
        catch { document.Dispose(); throw; }
        return document;
    }
    /// <summary>
    /// The text is encoded as UTF-8 and goes through the same byte-based parse and duplicate check.
    /// </summary>
    internal static JsonDocument Parse(string text) => Parse(Encoding.UTF8.GetBytes(text));
    private static void UniqueMembers(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var member in element.EnumerateObject())
            {
                // Names are compared ordinally, so {"a":1,"a":2} fails but "A" and "a" count as
                // different names.
                if (!names.Add(member.Name)) throw new InvalidDataException("Duplicate field in captured JSON: " + member.Name);
                UniqueMembers(member.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) UniqueMembers(item);
    }
    internal static JsonElement Member(JsonElement owner, string name, JsonValueKind kind)
    {
        // The JSON kind must match exactly; a number written as the string "5" fails a Number
        // lookup.
        if (owner.ValueKind != JsonValueKind.Object || !owner.TryGetProperty(name, out var value) || value.ValueKind != kind)
            throw new InvalidDataException("Missing or invalid capture field: " + name);
        return value;
    }
    internal static string String(JsonElement owner, string name) => Member(owner, name, JsonValueKind.String).GetString()!;
    internal static long Integer(JsonElement owner, string name)
    {
        // Numbers with a fraction, such as 1.5, or outside the long range fail TryGetInt64 and are
        // rejected.
        if (!Member(owner, name, JsonValueKind.Number).TryGetInt64(out long value))
            throw new InvalidDataException("Capture field is not a supported integer: " + name);
        return value;
    }
    internal static void Text(JsonElement owner, string name, string expected)
    {
        // Text first requires the field to be a string, then requires exact ordinal equality with
        // the expected value.
        if (String(owner, name) != expected) throw new InvalidDataException("Capture field differs from its source: " + name);
    }
    internal static void Number(JsonElement owner, string name, long expected)
    {
        // Number first requires an integer that fits a long, then requires it to equal the
        // expected value.
        if (Integer(owner, name) != expected) throw new InvalidDataException("Capture field differs from its source: " + name);
    }
}
