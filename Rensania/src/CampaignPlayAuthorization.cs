/*
 * Pairs one play session with a deadline observed once at creation and exposes its issue and
 * expiry times in Unix seconds. Observe builds that deadline from a remaining-milliseconds
 * callback and an optional time provider, and the permit writer calls RequireCurrent before it
 * publishes.
 */
namespace Rensania;

/// <summary>Time-bound permission tied to one play session.</summary>
public sealed class CampaignPlayAuthorization
{
    private readonly NativePlayDeadline _deadline;
    public CampaignPlaySession Binding { get; }
    public long IssuedUnixSeconds => _deadline.IssuedUnixSeconds;
    public long ExpiresUnixSeconds => _deadline.ExpiresUnixSeconds;

    private CampaignPlayAuthorization(CampaignPlaySession binding, NativePlayDeadline deadline)
        => (Binding, _deadline) = (binding, deadline);

    /// <summary>Observe a play deadline for the given session.</summary>
    public static CampaignPlayAuthorization Observe(CampaignPlaySession binding, Func<long> remainingMilliseconds,
        TimeProvider? time = null)
    {
        // The session is checked before the deadline is observed, so a null binding fails without
        // calling the callback.
        ArgumentNullException.ThrowIfNull(binding);
        return new(binding, NativePlayDeadline.Observe(remainingMilliseconds, time));
    }

    internal void RequireCurrent() => _deadline.RequireCurrent();
}
