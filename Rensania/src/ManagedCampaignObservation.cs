using System.Text.Json;

namespace Rensania;

/// <summary>
/// One reading of a managed session's game-side files. State is starting, playing, departing,
/// at_title or failed; Departure is the departure record once the game is back at the title;
/// GameLoading is true until the game reports a settled load.
/// </summary>
public sealed record ManagedCampaignObservation(
    string State,
    string? Error,
    JsonElement? Departure,
    long GameLoadId,
    bool GameLoading,
    string? Reason);
