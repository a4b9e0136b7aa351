namespace Rensania;

/// <summary>Bounds of the capture exports the game side writes.</summary>
internal static class CaptureContract
{
    /// <summary>Largest value of a field the game stores as an unsigned 32-bit integer.</summary>
    internal const long UInt32Maximum = uint.MaxValue;
}
