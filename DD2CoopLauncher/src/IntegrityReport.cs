namespace DD2CoopLauncher;

// The download manifest (InstallPaths.ManifestPath): the recommended files of an install with
// their hashes, written by ManifestGenerator and read by IntegrityChecker.LoadManifest. Paths are
// relative to the game root with '/' separators.
public sealed class IntegrityManifest
{
    public string Version { get; set; } = "";
    public string GeneratedUtc { get; set; } = "";
    public string? ReframeworkVersion { get; set; }
    public List<PayloadEntry> Files { get; set; } = new();
}

// What IntegrityChecker.Run found: one item per part of the install, the payload next to the
// launcher, and the co-op switch state.
public sealed class IntegrityReport
{
    public IReadOnlyList<IntegrityItem> Items { get; init; } = new List<IntegrityItem>();
    public PayloadManifest? Payload { get; init; }
    public string? PayloadVersion => Payload?.Version;
    public InstallPaths? Paths { get; init; }
    public CoopModState CoopState { get; init; }
    public bool Dd2RootFound { get; init; }
    public string? ReframeworkVersion { get; init; }

    // Problems count only with a game folder; without one the items are Unknown.
    public bool HasIssues => Dd2RootFound && IssueCount > 0;
    // Files that are missing or differ, over every item.
    public int IssueCount
        => Items.Sum(item => item.Files.Count(file => file.Status is IntegrityStatus.Missing or IntegrityStatus.Different));
}

// One row of the file check. Files says, per file, where it belongs in the game folder, the hash
// it should have, where the launcher's copy is (null when none ships) and what was found; the
// repairer copies Source over Target for each file that is not Ok.
public sealed class IntegrityItem
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Detail { get; init; } = "";
    public string? DeployedPath { get; init; }
    public IntegrityStatus Status { get; init; }
    public bool CanRepair { get; init; }
    public IReadOnlyList<IntegrityFile> Files { get; init; } = new List<IntegrityFile>();
}

// Path is relative to the game root ('/' separators); Sha256 is "" when no reference hash is
// known, in which case only presence is checked.
public sealed record IntegrityFile(string Path, string Target, string Sha256, string? Source, IntegrityStatus Status);
