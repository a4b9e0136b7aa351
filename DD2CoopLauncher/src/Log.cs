namespace DD2CoopLauncher;

// The launcher's log. Lines may come from any thread; each is stamped, appended to the log file in
// the per-user folder and handed to OnLine (the window's log view, or the console in the
// command-line modes).
public static class Log
{
    public const string FileName = "launcher.log";

    private static readonly object Gate = new();
    private static string? _file;
    private static bool _fileResolved;

    public static event Action<string>? OnLine;

    public static void Write(string line)
    {
        string stamped = $"[{DateTime.Now:HH:mm:ss}] {line}";
        lock (Gate)
        {
            // A log file that can't be written never stops the launcher; the line still reaches
            // OnLine.
            try
            {
                if (!_fileResolved)
                {
                    _fileResolved = true;
                    string? dir = Platform.UserDir(Environment.SpecialFolder.LocalApplicationData, ".local", "share");
                    if (dir is not null)
                    {
                        Directory.CreateDirectory(dir);
                        _file = Path.Combine(dir, FileName);
                    }
                }
                if (_file is not null) File.AppendAllText(_file, stamped + Environment.NewLine);
            }
            catch { }
        }
        OnLine?.Invoke(stamped);
    }
}
