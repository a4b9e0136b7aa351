namespace Rensania;

/// <summary>Guards writes that sit beside the native saves of a Steam account.</summary>
internal static class SaveAccountReader
{
    /// <summary>
    /// Opens a quiet write window: the caller already holds the store's lease or transaction lock,
    /// and requireClosed confirms that no game process can write saves while the window's files
    /// are written. It throws when the game runs.
    /// </summary>
    internal static void QuietWriteWindowUnderLease(Action requireClosed)
    {
        ArgumentNullException.ThrowIfNull(requireClosed);
        requireClosed();
    }
}
