/*
 * Holds a prepared request's identifiers, its request and review JSON, and hash strings for the
 * request and its completion, all fixed at construction.
 */
using System.Text.Json;

namespace Rensania;

/// <summary>Exact host-accepted request and its review.</summary>
public sealed class CampaignPreparedRequest
{
    public string Id { get; }
    public string CandidateId { get; }
    public string RequestSha256 { get; }
    public JsonElement Request { get; }
    public JsonElement Review { get; }
    internal string CompletionSha256 { get; }

    internal CampaignPreparedRequest(string id, string candidate, string hash,
        JsonElement request, JsonElement review, string completionHash)
    {
        Id = id;
        CandidateId = candidate;
        RequestSha256 = hash;
        // Clone gives independent copies that stay usable after the source JsonDocument is
        // disposed.
        Request = request.Clone();
        Review = review.Clone();
        CompletionSha256 = completionHash;
    }
}
