using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace Rensania;
/// <summary>An ordinary managed campaign play. The host owns deck lifetime; this owns registration lifetime.</summary>
public sealed record CampaignPlaySession(CampaignHostSession Host, string PlayId, string GameId);

public sealed record ManagedCampaignStoryObservation(string SessionId, string Nonce, long GameLoadId, string Challenge, string BaselineSha256, string HostSha256, string GuestCanonical, JsonElement Comparison);

/// <summary>Bounded guest-game story observation. Close disposes the managed worker.</summary>
public sealed class ManagedCampaignStoryProbe : IDisposable
{
    private readonly Func<long> _elapsed;
    private readonly Func<ManagedCampaignStoryObservation> _read;
    private readonly Action _close;
    private int _closed;
    public string Id { get; }
    /// <summary>
    /// Zero once the probe is closed; otherwise the part of the fixed 10,000 ms window that is
    /// left, never negative. For example, 9,400 ms elapsed leaves 600, and 12,000 ms elapsed leaves
    /// 0.
    /// </summary>
    public long RemainingMilliseconds => Volatile.Read(in _closed) == 0 ? Math.Max(0, 10000 - _elapsed()) : 0;
    internal ManagedCampaignStoryProbe(string id, Func<long> elapsed, Func<ManagedCampaignStoryObservation> read, Action close) { Id = id; _elapsed = elapsed; _read = read; _close = close; }

    /// <summary>
    /// The exchange lets only the first Dispose, even among concurrent callers, run the close
    /// action.
    /// </summary>
    public void Dispose() { if (Interlocked.Exchange(ref _closed, 1) == 0) _close(); }

    /// <summary>Reads a current guest observation only inside the fixed ten-second probe budget.</summary>
    public ManagedCampaignStoryObservation? Read()
    {
        if (RemainingMilliseconds == 0) return null;
        // Only the listed exception types become null; any other exception propagates to the
        // caller.
        try
        {
            var observation = _read();
            // The budget is checked again after the read, so an observation that finishes after
            // the window ends or after Dispose is dropped.
            return RemainingMilliseconds > 0 ? observation : null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { return null; }
    }
}

/// <summary>A state-changing stage promises this exact amount beyond its current public boundary before admission.</summary>
internal sealed class MigrationProgress
{
    private readonly Action<string>? _sink;
    private readonly int _total;
    private int _step;

    public MigrationProgress(Action<string>? sink, int total)
    {
        _sink = sink;
        _total = total;
    }

    public void Next(string activity)
    {
        _step++;
        Report(activity);
    }

    /// <summary>
    /// If Report runs before any Next, it still says "Step 1". The total never shows below the
    /// current step, so a fourth Next with a total of 3 reads "Step 4 of 4".
    /// </summary>
    public void Report(string activity) => _sink?.Invoke($"Step {Math.Max(_step, 1)} of {Math.Max(_total, _step)}: {activity}");
}
