namespace Rensania;

/// <summary>Bounds of the campaign records the game side writes.</summary>
internal static class CampaignContract
{
    /// <summary>Largest value of a field the game stores as a non-negative 32-bit integer.</summary>
    internal const long UInt31Maximum = int.MaxValue;
}
