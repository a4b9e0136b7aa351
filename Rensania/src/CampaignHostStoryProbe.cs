namespace Rensania;

using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;

/// <summary>Reads one host-published story observation within a limited measurement window.</summary>
public sealed class CampaignHostStoryProbe
{
    private readonly Func<long> _elapsed;
    private readonly Func<CampaignHostStoryObservation> _read;
    public string Id { get; }

    /// <summary>Milliseconds left from the measurement start.</summary>
    public long RemainingMilliseconds => Math.Max(0, 5000 - _elapsed());

    internal CampaignHostStoryProbe(string id, Func<long> elapsed, Func<CampaignHostStoryObservation> read)
        => (Id, _elapsed, _read) = (id, elapsed, read);

    /// <summary>Return a published story observation while measurement time remains.</summary>
    public CampaignHostStoryObservation? Read()
    {
        // Once the 5000 ms window is spent the reader is never called.
        if (RemainingMilliseconds == 0) return null;
        try
        {
            var observation = _read();
            // The read can outlast the window, so the deadline is checked again afterward and a
            // late observation is dropped rather than returned.
            return RemainingMilliseconds > 0 ? observation : null;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException or Win32Exception)
        {
            // Listed read and parse failures mean no observation; any other exception propagates.
            return null;
        }
    }
}
