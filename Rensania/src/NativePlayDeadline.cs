/*
 * Turns a short remaining-time budget into a deadline checked against both the wall clock and a
 * monotonic timestamp, and publishes sequenced permits while it holds. The publisher's Write takes
 * the deadline's RequireCurrent, calls it before and after each write, and passes it into the
 * write callback. Any failure during Write ends the publisher and writes one revocation record.
 */
using System;

namespace Rensania;

/// <summary>Fresh authority replaces a stale launcher-supplied horizon before native permit issuance.</summary>
internal sealed class NativePlayDeadline
{
    private readonly TimeProvider _time;
    private readonly long _timestamp, _utcMilliseconds, _lifetimeMilliseconds;

    internal long IssuedUnixSeconds => _utcMilliseconds / 1000;
    internal long ExpiresUnixSeconds { get; }

    private NativePlayDeadline(TimeProvider time, long timestamp, long utc, long lifetime)
    {
        _time = time;
        _timestamp = timestamp;
        _utcMilliseconds = utc;
        _lifetimeMilliseconds = lifetime;
        // Expiry truncates to whole seconds: utc 10_500 with lifetime 3_000 gives 13, so the
        // wall-clock check fails from 13_000, after 2_500 ms.
        ExpiresUnixSeconds = (utc + lifetime) / 1000;
    }

    internal static NativePlayDeadline Observe(Func<long> remainingMilliseconds, TimeProvider? time)
    {
        ArgumentNullException.ThrowIfNull(remainingMilliseconds);
        time ??= TimeProvider.System;
        var utc = time.GetUtcNow().ToUnixTimeMilliseconds();
        var timestamp = time.GetTimestamp();
        var lifetime = remainingMilliseconds();
        // Zero, negative, or over 3_000 ms of remaining authority is refused before any state is
        // kept.
        if (lifetime is <= 0 or > 3_000) throw new InvalidOperationException("Native play needs current authority of at most three seconds.");
        var observed = new NativePlayDeadline(time, timestamp, utc, lifetime);
        observed.RequireCurrent();
        return observed;
    }

    internal void RequireCurrent()
    {
        var utc = _time.GetUtcNow().ToUnixTimeMilliseconds();
        var elapsed = _time.GetElapsedTime(_timestamp, _time.GetTimestamp());
        // Fails if the wall clock moved backwards or reached the truncated expiry, or monotonic
        // elapsed time is negative or has used up the lifetime.
        if (utc < _utcMilliseconds || utc >= ExpiresUnixSeconds * 1000 || elapsed < TimeSpan.Zero || elapsed.TotalMilliseconds >= _lifetimeMilliseconds)
            throw new InvalidOperationException("The original native play deadline expired or its clock changed.");
    }
}

/// <summary>One retained authority validation covers record, slot pointer, bridge, arm, watch, and resume.</summary>
internal sealed class NativePlayPermitPublisher
{
    private readonly Action<long, bool, long, long, Action?> _write;
    private readonly object _gate = new();
    private long _sequence;
    private bool _ended, _revocationWritten;

    internal NativePlayPermitPublisher(Action<long, bool, long, long, Action?> write) { _write = write; }

    internal void Write(long issued, long expires, Action requireCurrent)
    {
        lock (_gate)
        {
            if (_ended) throw new InvalidOperationException("An ended native play publisher cannot resume.");
            try
            {
                requireCurrent();
                // Each write takes the next sequence number; true marks an issued permit.
                _write(++_sequence, true, issued, expires, requireCurrent);
                requireCurrent();
            }
            catch
            {
                // Failure ends the publisher for good; revocation errors are swallowed so the
                // original exception is rethrown.
                _ended = true;
                try { RevokeUnderLock(); } catch { }
                throw;
            }
        }
    }

    internal void Revoke() { lock (_gate) RevokeUnderLock(); }

    private void RevokeUnderLock()
    {
        _ended = true;
        // Revocation is written at most once, with issued and expires both the current Unix
        // second.
        if (_revocationWritten) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _write(++_sequence, false, now, now, null);
        _revocationWritten = true;
    }
}
