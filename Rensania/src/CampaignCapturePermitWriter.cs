/*
 * Passes sequenced permits to the callback given at construction. One lock ensures sequence
 * numbers arrive in order, starting at 1. Once an inactive permit has been written, active ones
 * are refused.
 */
using System;

namespace Rensania;
public sealed class CampaignCapturePermitWriter
{
    private readonly Action<long, bool, long, long> _write;
    private long _sequence;
    private bool _revoked;
    private readonly object _gate = new();
    internal CampaignCapturePermitWriter(Action<long, bool, long, long> write) => _write = write;
    public void Write(bool active, long expires)
    {
        lock (_gate)
        {
            if (_revoked && active) throw new InvalidOperationException("A revoked native session cannot resume.");
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // An active permit must expire within six seconds. At a now of 1000, an expiry from
            // 1001 to 1006 passes, while 1000 or 1007 throws.
            if (active && (expires <= now || expires > now + 6))
                throw new InvalidOperationException("Native campaign permit requires a current bounded authorization.");
            if (!active) _revoked = true;
            _write(++_sequence, active, now, active ? expires : now);
        }
    }
}
