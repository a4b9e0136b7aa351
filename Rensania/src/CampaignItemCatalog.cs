/*
 * Checks a JSON item catalog against an inventory snapshot and throws InvalidDataException on any
 * mismatch. Validate first builds, from inventory rows with a nonzero count, a map from item id to
 * the set of owners that need stack limits. It then walks the catalog entries, removing each item
 * and owner it meets, so anything left over means coverage is missing. The private helpers bound
 * integers, fetch arrays and enforce exact field sets.
 */
using System.IO;
using System.Text.Json;

namespace Rensania;

/// <summary>Validates catalog evidence without restating the game's per-item effects.</summary>
internal static class CampaignItemCatalog
{
    internal static void Validate(JsonElement catalog, JsonElement inventory)
    {
        Exact(catalog, "schema", "kind", "entries");
        // Schema 1 or 2 decides which fields an available entry must carry and how far its
        // category may range.
        long schema = Integer(catalog, "schema", 1, 2);
        CaptureJson.Text(catalog, "kind", "dd2gether.item-catalog");
        var equipable = new Dictionary<long, HashSet<long>>();
        foreach (var row in Collection(inventory, "rows"))
        {
            long itemId = Integer(row, "_ItemId", 1, CampaignContract.UInt31Maximum);
            long charaId = Integer(row, "_CharaId", 0, CaptureContract.UInt32Maximum);
            // A row with a zero count adds no owner. Only its _IsEquipped member is checked,
            // against the False kind.
            if (Integer(row, "_Num", 0, 32767) == 0)
                CaptureJson.Member(row, "_IsEquipped", JsonValueKind.False);
            else
            {
                // A new owner set always starts with these three fixed ids, so every available
                // entry for the item must list limits for them as well as for each character that
                // holds it.
                if (!equipable.TryGetValue(itemId, out var owners)) equipable[itemId] = owners = new() { 65535L, 2283028347L, 2891076981L };
                owners.Add(charaId);
            }
        }

        long previous = 0;
        foreach (var entry in Collection(catalog, "entries"))
        {
            long itemId = Integer(entry, "_Id", 1, CampaignContract.UInt31Maximum);
            // Ids must rise strictly, and Remove makes a repeated or unheld item fail. An item
            // whose inventory rows all had zero count is not in the map, so it fails here too.
            if (itemId <= previous || !equipable.Remove(itemId, out var owners)) throw new InvalidDataException("Catalog item coverage or ordering differs from its source.");
            previous = itemId;
            if (!entry.TryGetProperty("available", out var available) || available.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new InvalidDataException("Catalog availability must be explicit.");
            // An unavailable entry still uses up its item, but its owner set is dropped without
            // any check.
            if (!available.GetBoolean())
            {
                Exact(entry, "_Id", "available");
                continue;
            }
            if (schema == 1) Exact(entry, "_Id", "available", "_Attr", "_Category", "limits");
            else Exact(entry, "_Id", "available", "_Attr", "_Category", "_SubCategory", "_FakeItemId", "limits");
            Integer(entry, "_Attr", 0, CaptureContract.UInt32Maximum);
            long category = Integer(entry, "_Category", 0, schema == 1 ? int.MaxValue : 3);
            if (schema == 2)
            {
                // Category 3 pins _SubCategory to exactly -1 and _FakeItemId to 0; any other
                // category allows sub-categories 0 to 10.
                Integer(entry, "_SubCategory", category == 3 ? -1 : 0, category == 3 ? -1 : 10);
                Integer(entry, "_FakeItemId", 0, category == 3 ? 0 : int.MaxValue);
            }
            // Starting at -1 lets owner 0 come first.
            long previousOwner = -1;
            foreach (var limit in Collection(entry, "limits"))
            {
                Exact(limit, "owner", "maximum");
                long owner = Integer(limit, "owner", 0, CaptureContract.UInt32Maximum);
                if (owner <= previousOwner || !owners.Remove(owner)) throw new InvalidDataException("Catalog owner coverage or ordering differs from its source.");
                previousOwner = owner;
                Integer(limit, "maximum", 1, CampaignContract.UInt31Maximum);
            }
            // Each owner gathered from the inventory must have had a limit, for example the three
            // seeded ids plus every holder.
            if (owners.Count != 0) throw new InvalidDataException("Catalog is missing owner-specific stack limits.");
        }
        if (equipable.Count != 0) throw new InvalidDataException("Catalog is missing source item definitions.");
    }

    private static long Integer(JsonElement owner, string name, long minimum, long maximum)
    {
        long value = CaptureJson.Integer(owner, name);
        if (value < minimum || value > maximum) throw new InvalidDataException("Catalog integer is outside supported bounds: " + name);
        return value;
    }

    private static IEnumerable<JsonElement> Collection(JsonElement owner, string name)
    {
        if (!owner.TryGetProperty(name, out var value)) throw new InvalidDataException("Missing catalog collection: " + name);
        // A null collection counts as empty, so a null limits array fails the coverage check
        // below.
        if (value.ValueKind == JsonValueKind.Null) return [];
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 4350)
            throw new InvalidDataException("Invalid catalog collection: " + name);
        return value.EnumerateArray();
    }

    private static void Exact(JsonElement owner, params string[] names)
    {
        // Comparing the count catches extra fields. For names {_Id, available}, an object holding
        // _Id, available and _Attr has three members against two names and fails.
        if (owner.ValueKind != JsonValueKind.Object || owner.EnumerateObject().Count() != names.Length ||
            names.Any(name => !owner.TryGetProperty(name, out _)))
            throw new InvalidDataException("Catalog record has missing or unexpected fields.");
    }
}
