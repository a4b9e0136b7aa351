namespace Rensania.UI;

/// <summary>Text for a save-file time, shown in the player's local time.</summary>
public static class SaveTimeLabel
{
    /// <summary>
    /// A save time is a file write time in UTC. Null means nothing was saved yet, or the time
    /// could not be read.
    /// </summary>
    public static string Format(DateTime? utc) =>
        utc is { } time ? time.ToLocalTime().ToString("g") : "not saved yet";
}
