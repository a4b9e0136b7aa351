/*
 * Checks, within a fixed 3000 ms window, whether a native host reports that gameplay is ready. It
 * records why a check failed and separates expiry from other failures. Time comes from the
 * supplied elapsed-milliseconds delegate, readiness comes from the read delegate, and GameLoadId
 * calls its delegate anew on every access. RequirePlaying turns a failed check into an exception,
 * and expiry raises the dedicated CampaignHostPresenceExpiredException type.
 */
namespace Rensania;

public sealed class CampaignHostPresenceExpiredException : InvalidOperationException
{
    public CampaignHostPresenceExpiredException(string message) : base(message)
    {
    }
}

public sealed class CampaignHostProbe
{
    private readonly Func<bool> _read;
    private readonly Func<long> _elapsedMilliseconds;
    private readonly Func<long?>? _gameLoadId;
    private bool _expired;

    public string Id { get; }
    public string ProfileId { get; }
    public string Nonce { get; }
    public string ProcessIdentity { get; }
    public string? Mount { get; }
    public string? OwnedSessionId { get; }
    public string? FailureReason { get; private set; }
    public string? FailureCause { get; private set; }
    public long? GameLoadId => _gameLoadId?.Invoke();
    /// <summary>
    /// Clamped at zero. An elapsed time of 3200 ms gives 0, which every later check treats as
    /// expired.
    /// </summary>
    public long RemainingMilliseconds =>
        Math.Max(0, 3000 - _elapsedMilliseconds());

    internal CampaignHostProbe(
        string id, string profileId, string nonce, string processIdentity,
        Func<long> elapsedMilliseconds, Func<bool> read, Func<long?>? gameLoadId = null,
        string? mount = null, string? ownedSessionId = null)
    {
        Id = id;
        ProfileId = profileId;
        Nonce = nonce;
        ProcessIdentity = processIdentity;
        _elapsedMilliseconds = elapsedMilliseconds;
        _read = read;
        _gameLoadId = gameLoadId;
        Mount = mount;
        OwnedSessionId = ownedSessionId;
    }

    public bool IsPlaying()
    {
        if (RemainingMilliseconds == 0)
            return Failed("Host presence challenge expired.", expired: true);
        try
        {
            // The window is checked again after the read, because a slow read can pass the
            // deadline even though it began in time.
            if (!_read())
                return Failed("Native host reported that gameplay is not ready.");
            if (RemainingMilliseconds == 0)
            {
                return Failed(
                    "Host presence challenge expired during validation.", expired: true);
            }
            // A success clears the earlier failure state, so RequirePlaying cannot report a stale
            // reason.
            _expired = false;
            FailureReason = null;
            FailureCause = null;
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or
            UnauthorizedAccessException or System.Text.Json.JsonException or
            InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return Failed(
                $"Host presence check failed ({exception.GetType().Name}): " +
                    exception.Message);
        }
    }

    internal void RequirePlaying(string message)
    {
        if (IsPlaying()) return;
        var reason = message + " " + FailureReason;
        // _expired holds the result of the IsPlaying call just made, so the exception type matches
        // that check.
        if (_expired) throw new CampaignHostPresenceExpiredException(reason);
        throw new InvalidOperationException(reason);
    }

    private bool Failed(string reason, bool expired = false)
    {
        _expired = expired;
        FailureCause = reason;
        // FailureCause keeps the bare reason. FailureReason adds the age, which is read again here
        // and may exceed the value that triggered the failure.
        FailureReason =
            reason + $" (challenge age {_elapsedMilliseconds()} ms; " +
            "limit 3000 ms)";
        return false;
    }
}
