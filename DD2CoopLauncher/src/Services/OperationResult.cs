namespace DD2CoopLauncher.App.Services;

// What a file change or a report comes back with: whether it worked and the message for the
// player. BackupPath is the written file, where there is one (the bug report).
public sealed record OperationResult(bool Ok, string Message, string? BackupPath = null);
