// Constructed as new LaunchLease(string lockPath): lockPath is the store's launch lock file (SaveProfiles passes Path.Combine(Root, "launch.lock")).
using System.Collections.Concurrent;

namespace Rensania;

/// <summary>
/// Exclusive launch lease over one save store. Other threads wait for it, and the lock file held
/// with FileShare.None keeps other processes out. The lease is re-entrant on the thread that holds
/// it: a caller holding the lease may call store methods that take it again, and the lock file is
/// released when the outermost lease is disposed.
/// </summary>
public sealed class LaunchLease : IDisposable
{
    sealed class Gate
    {
        public FileStream? Stream;
        public int Depth;
    }

    // One gate per lock file, shared by every SaveProfiles instance over the same game root.
    static readonly ConcurrentDictionary<string, Gate> Gates = new(StringComparer.Ordinal);

    readonly Gate _gate;
    bool _disposed;

    public LaunchLease(string lockPath)
    {
        string path = Path.GetFullPath(lockPath);
        _gate = Gates.GetOrAdd(path, _ => new Gate());
        // Monitor is re-entrant, so a nested lease on the holding thread passes straight through.
        Monitor.Enter(_gate);
        try
        {
            if (_gate.Depth == 0)
            {
                SaveProfiles.RejectLinks(path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                _gate.Stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            _gate.Depth++;
        }
        catch
        {
            Monitor.Exit(_gate);
            throw;
        }
    }

    /// <summary>Releases this hold; the lock file closes when the outermost hold ends.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (--_gate.Depth == 0)
        {
            _gate.Stream!.Dispose();
            _gate.Stream = null;
        }
        Monitor.Exit(_gate);
    }
}
