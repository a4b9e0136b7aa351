namespace DD2CoopLauncher;

/// <summary>
/// Ok comes first, so an unset field reads as Ok.
/// </summary>
public enum IntegrityStatus { Ok, Missing, Different, Unknown, Disabled }

// Where the game process is, as the launcher sees it right now.
public enum GamePresence { NotRunning, Starting, Running }

public enum CoopModState
{
    Enabled,
    Disabled,
    NotInstalled,
    Unknown
}
