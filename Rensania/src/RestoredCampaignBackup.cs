/*
 * Pairs a restored character profile with raw campaign JSON data.
 */
using System.Text.Json;

namespace Rensania;

public sealed record RestoredCampaignBackup(
    SaveProfile Character,
    JsonElement Campaign);
