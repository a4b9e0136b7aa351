namespace DD2CoopLauncher;

// payload/payload_manifest.json: the files of a built payload, each with its path under the game
// root ('/' separators), the SHA-256 of the written file and its size. It never lists itself.
public sealed class PayloadManifest
{
    public string Version { get; set; } = "";
    public string BuiltUtc { get; set; } = "";
    public List<PayloadEntry> Files { get; set; } = new();
}

public sealed class PayloadEntry
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}
