namespace DD2CoopLauncher.App.Services;

// Fix / Fix all on the Files tab: copies the launcher's copy of every file of one file-check item
// that is not Ok over its place in the game folder.
public static class IntegrityRepairer
{
    public static OperationResult Repair(IntegrityItem item)
    {
        if (!item.CanRepair) return new OperationResult(false, $"{item.Label}: can't be repaired from this launcher.");
        int copied = 0;
        try
        {
            foreach (var file in item.Files)
            {
                if (file.Status == IntegrityStatus.Ok) continue;
                CopyVerified(file.Source!, file.Target, file.Sha256);
                copied++;
            }
            return new OperationResult(true, $"{item.Label}: repaired {copied} file(s).");
        }
        catch (Exception ex)
        {
            return new OperationResult(false, $"{item.Label}: repair stopped after {copied} file(s): {ex.Message}");
        }
    }

    // The source is checked against the expected hash before it is copied, and the copy, written to
    // a temporary file beside the target, after; only a verified copy replaces the target, so the
    // game never sees a half-written file.
    internal static void CopyVerified(string source, string target, string sha256)
    {
        if (!string.Equals(IntegrityChecker.Sha256(source), sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("the launcher's copy of " + Path.GetFileName(source) + " is damaged (hash mismatch).");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string temp = target + ".tmp";
        try
        {
            File.Copy(source, temp, true);
            if (!string.Equals(IntegrityChecker.Sha256(temp), sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("the copy of " + Path.GetFileName(target) + " did not verify (hash mismatch).");
            File.Move(temp, target, true);
        }
        finally { File.Delete(temp); }
    }
}
