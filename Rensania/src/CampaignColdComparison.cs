/*
 * Compares a fresh cold-load capture against the saved checkpoint capture and throws
 * InvalidDataException on the first difference. Both sides are turned into mutable JsonNode trees
 * and then compared with JsonNode.DeepEquals. Before comparing, a few known representation gaps
 * are closed. The saved character sections are stamped with phase "load". Null arrays that are
 * present as keys become empty arrays. Empty network witnesses get an empty values array. Null
 * system settings arrays are rewritten as [] in the saved text.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rensania;

internal static class CampaignColdComparison
{
    internal static void Same(JsonElement actual, JsonElement expected, string description)
    {
        // The raw text is re-parsed so the trees can be mutated and deep-compared without touching
        // the caller's elements.
        Same(JsonNode.Parse(actual.GetRawText())!,
            JsonNode.Parse(expected.GetRawText())!, description);
    }

    private static void Same(JsonNode actual, JsonNode expected, string description)
    {
        if (!JsonNode.DeepEquals(actual, expected))
            throw new InvalidDataException("Cold verification differs: " + description);
    }

    internal static void Game(
        JsonElement actual, JsonElement saved, string profileId)
    {
        CampaignCapturePayload.ValidateColdGame(actual, profileId);
        Same(actual.GetProperty("providers"), saved.GetProperty("providers"),
            "gameplay providers");
        var expected = JsonNode.Parse(saved.GetProperty("character").GetRawText())!;
        var observed = JsonNode.Parse(actual.GetProperty("character").GetRawText())!;
        // Only the saved side is stamped, so any other phase value in the observed capture still
        // makes the comparison fail.
        foreach (var name in new[] { "inventory", "progression", "appearance", "pawn" })
            expected[name]!["phase"] = "load";
        foreach (var character in new[] { expected, observed })
        {
            if (character["inventory"] is not JsonObject inventory)
                throw new InvalidDataException("Cold character lacks its inventory data.");
            foreach (var name in new[] {
                "rows", "storage_decay", "lanterns", "world_storage_ids", "data", "work" })
            {
                // Only keys that exist and hold null are replaced, so a missing key on one side
                // still shows up as a difference.
                if (inventory.ContainsKey(name) && inventory[name] is null)
                    inventory[name] = new JsonArray();
            }
            if (character["pawn"]?["data"]?[
                    "app.PawnDataContext"] is not JsonObject pawn)
            {
                throw new InvalidDataException("Cold character lacks its main-pawn data.");
            }
            foreach (var name in new[] {
                "DroppedRewardItemIDs",
                "IsRewardItemDroppedFromLargeCharacter" })
            {
                if (pawn.ContainsKey(name) && pawn[name] is null)
                    pawn[name] = new JsonArray();
            }
        }
        Same(observed, expected, "character bundle");
        var savedNetwork = JsonNode.Parse(saved.GetProperty("network").GetRawText())!;
        var observedNetwork = JsonNode.Parse(actual.GetProperty("network").GetRawText())!;
        // Both sides are normalized, so a witness written as null on one side and [] on the other
        // compares equal.
        NormalizeEmptyNetworkWitnesses(savedNetwork);
        NormalizeEmptyNetworkWitnesses(observedNetwork);
        Same(observedNetwork, savedNetwork, "network capsule");
    }

    private static void NormalizeEmptyNetworkWitnesses(JsonNode node)
    {
        if (node is JsonArray array)
            foreach (var child in array) NormalizeEmptyNetworkWitnesses(child!);
        else if (node is JsonObject value)
        {
            foreach (var pair in value.ToArray())
                NormalizeEmptyNetworkWitnesses(pair.Value!);
            // The rule matches an object whose count is the integer 0, whose type is a string, and
            // whose values member is null or absent. An indexer lookup of a missing key also
            // yields null, so such objects gain an empty values array as well.
            if (value["count"] is JsonValue count &&
                count.TryGetValue(out int amount) && amount == 0 &&
                value["type"] is JsonValue kind &&
                kind.TryGetValue(out string? ignored) &&
                value["values"] is null)
            {
                value["values"] = new JsonArray();
            }
        }
    }

    internal static void System(
        JsonElement actual, JsonElement saved, string profileId)
    {
        CampaignCapturePayload.Validate(actual, "system", profileId);
        var expected = JsonNode.Parse(saved.GetProperty("system").GetRawText())!;
        for (var index = 0; index < 2; index++)
        {
            // The first pass handles the input provider's AdditionalCharacterPadAssign field, and
            // the second handles the options provider's OperationModeSaveData field.
            var (property, field) = index == 0
                ? ("input", "AdditionalCharacterPadAssign")
                : ("options", "OperationModeSaveData");
            var saveText = expected["providers"]![property]!.GetValue<string>();
            var observedText = actual.GetProperty("system").GetProperty("providers")
                .GetProperty(property).GetString()!;
            // The saved string is rewritten only when it differs from the observed one, and the
            // whole capsule is still compared afterwards. A difference that this rewrite does not
            // explain therefore still fails.
            if (saveText != observedText)
            {
                expected["providers"]![property] = NormalizeRootNullArray(
                    saveText, field);
            }
        }
        Same(JsonNode.Parse(actual.GetProperty("system").GetRawText())!,
            expected, "system capsule");
    }

    private static string NormalizeRootNullArray(string text, string property)
    {
        var encoded = Encoding.UTF8.GetBytes(text);
        var reader = new Utf8JsonReader(encoded);
        while (reader.Read())
        {
            // Depth 1 means a property of the root object. A nested property with the same name is
            // skipped.
            if (reader.TokenType != JsonTokenType.PropertyName ||
                reader.CurrentDepth != 1 || !reader.ValueTextEquals(property))
            {
                continue;
            }
            if (!reader.Read() || reader.TokenType != JsonTokenType.Null)
                throw new InvalidDataException("Cold system settings changed.");
            // The token spans the literal null. For {"OperationModeSaveData":null} it is replaced,
            // which gives {"OperationModeSaveData":[]} with the rest of the text left unchanged.
            // Only the first match is rewritten.
            var start = checked((int)reader.TokenStartIndex);
            var end = checked((int)reader.BytesConsumed);
            return Encoding.UTF8.GetString(encoded, 0, start) + "[]" +
                Encoding.UTF8.GetString(encoded, end, encoded.Length - end);
        }
        throw new InvalidDataException("Cold system settings array is missing.");
    }
}
