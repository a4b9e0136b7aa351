// Constructed by CampaignWorkerProcess.Start(gameRoot, nonce), which starts the game, or by the
// internal CampaignWorkerProcess.Attach(nonce), which binds the single running game process.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace Rensania;

/// <summary>
/// The game process a campaign workflow starts and keeps, bound to the nonce of the launch it
/// was armed for. Its identity is "pid:start-ticks", so a reused PID is never taken for the same
/// process. A process this object started is closed when the object is disposed, unless its
/// ownership moved to a session runtime first; an attached process is never closed by it.
/// </summary>
public sealed class CampaignWorkerProcess : IDisposable
{
    private readonly Process _process;
    private readonly bool _started;
    private ManagedCampaignRuntime? _owner;
    private bool _closeAttempted, _killAttempted, _exited, _disposed;
    private CampaignProcessExit? _exit;

    public string Nonce { get; }
    public string ProcessIdentity { get; }

    private CampaignWorkerProcess(Process process, string nonce, bool started)
    {
        _process = process;
        _started = started;
        Nonce = nonce;
        ProcessIdentity = process.Id.ToString(CultureInfo.InvariantCulture) + ":" +
            process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Starts the game the way a player's launch does: DD2.exe from the game root, with the game
    /// root as its working folder. The launch for nonce must already be armed in save_session.json.
    /// </summary>
    public static CampaignWorkerProcess Start(string gameRoot, string nonce)
    {
        if (!GamePaths.IsGameRoot(gameRoot)) throw new InvalidOperationException("Choose your DD2 game folder first.");
        string root = GamePaths.ResolveDirectory(gameRoot);
        var process = Process.Start(new ProcessStartInfo(Path.Combine(root, "DD2.exe"))
        {
            WorkingDirectory = root,
            UseShellExecute = false
        }) ?? throw new InvalidOperationException("The game could not be started.");
        try { return new CampaignWorkerProcess(process, nonce, true); }
        catch
        {
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Binds the single running game process to nonce without owning it; disposing the result
    /// only releases the handle. None or several running game processes fail.
    /// </summary>
    internal static CampaignWorkerProcess Attach(string nonce)
    {
        var processes = SaveProfiles.GameProcesses();
        CampaignWorkerProcess? attached = null;
        try
        {
            var running = processes.Where(process => SaveProfiles.AnyProcessRunning([process])).ToArray();
            if (running.Length != 1)
                throw new InvalidOperationException("Exactly one running game process is required for the composition.");
            attached = new CampaignWorkerProcess(running[0], nonce, false);
            return attached;
        }
        finally
        {
            foreach (var process in processes)
                if (attached is null || !ReferenceEquals(process, attached._process)) process.Dispose();
        }
    }

    /// <summary>True once the process has ended. A state that cannot be read counts as running.</summary>
    public bool HasExited
    {
        get
        {
            if (_exited) return true;
            try { return _exited = _process.HasExited; }
            catch (Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
        }
    }

    /// <summary>
    /// The terminal result once the process has ended, and null before. An attached process that
    /// is not a child of this one reports no exit code and gives null as well.
    /// </summary>
    public CampaignProcessExit? Exit
    {
        get
        {
            if (_exit is not null || !HasExited) return _exit;
            try { return _exit = new CampaignProcessExit(_process.ExitCode, _closeAttempted, _killAttempted); }
            catch (InvalidOperationException) { return null; }
        }
    }

    /// <summary>
    /// Ownership of the running game moves to the session runtime: disposing this object no
    /// longer closes the game, which the player now plays in that session.
    /// </summary>
    public void TransferTo(ManagedCampaignRuntime runtime)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        _owner = runtime;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            // A game this object started and never handed to a runtime does not outlive the
            // workflow that started it.
            if (_started && _owner is null) Close();
        }
        finally
        {
            // The end state is read before the handle goes, so HasExited and Exit still answer.
            _ = Exit;
            _process.Dispose();
        }
    }

    private void Close()
    {
        if (HasExited) return;
        // The graceful close is tried first; a game without a window, or one still running five
        // seconds later, is killed.
        _closeAttempted = true;
        try
        {
            if (_process.CloseMainWindow() && _process.WaitForExit(5000)) return;
            _killAttempted = true;
            _process.Kill(true);
            _process.WaitForExit(5000);
        }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }
}
