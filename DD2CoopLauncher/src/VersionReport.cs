namespace DD2CoopLauncher;

// What VersionCheck.Evaluate says about a lobby. A report as constructed means "nothing to compare"
// (Alone, empty texts), which is what Evaluate returns outside a lobby.
public sealed class VersionReport
{
    public VersionVerdict Verdict { get; set; }
    public string Headline { get; set; } = "";
    public string Detail { get; set; } = "";
    // One line per member: name, build, and whether its files are updated.
    public List<string> Lines { get; } = new();
    public string LocalVersion { get; set; } = "";
    // Compared with "" before the first pick, so it starts empty.
    public string MajorityVersion { get; set; } = "";
    public string NewestVersion { get; set; } = "";

    // The verdicts the lobby banner warns about.
    public bool IsProblem => Verdict is VersionVerdict.Mismatch or VersionVerdict.Unverified or VersionVerdict.OutOfSync;
}
