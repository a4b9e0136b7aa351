namespace Rensania;

/// <summary>The launcher's steps of serving a guest from the host's running campaign session.</summary>
public sealed partial class SaveProfiles
{
    /// <summary>
    /// The launcher's part of a live host export whose copy worker is the launcher: once the game
    /// has saved and paused (copy-ready.json), the four saves of its mount are copied into the
    /// export's save folder and copied.json records them, chained to the request and the ready
    /// receipt; the game's completion then names that receipt. False while the game is not ready
    /// yet; true once the copy is recorded, also when it already was.
    /// </summary>
    public bool CopyLiveHostCheckpoint(string id)
    {
        var request = GetLiveHostCheckpointRequest(id);
        CaptureJson.Text(request, "CopyWorker", "launcher");
        var directory = LiveHostExportDirectory(id);
        var copiedPath = Path.Combine(directory, "copied.json");
        var readyPath = Path.Combine(directory, "copy-ready.json");
        RejectLinks(copiedPath);
        RejectLinks(readyPath);
        if (File.Exists(copiedPath)) return true;
        if (!File.Exists(readyPath)) return false;
        var requestBytes = ReadLiveHostArtifact(Path.Combine(directory, "request.json"), 8 * 1024);
        var claimBytes = ReadLiveHostArtifact(Path.Combine(directory, "claim.json"), 8 * 1024);
        var readyBytes = ReadLiveHostArtifact(readyPath, 64 * 1024);
        using (var ready = CaptureJson.Parse(readyBytes))
        {
            var receipt = ready.RootElement;
            CheckLiveHostReceipt(receipt, id, "copy_ready", LiveHostHash(requestBytes));
            RequireHash(CaptureJson.String(receipt, "ClaimSha256"), LiveHostHash(claimBytes));
            CaptureJson.Number(receipt, "GameLoadId", CaptureJson.Integer(request, "GameLoadId"));
        }
        var mount = LiveHostMount(request);
        CaptureJson.Text(request, "Mount", GameMount.ForGame(mount));
        var save = Path.Combine(directory, "save");
        var hashes = CopyVerifiedSet(mount, save);
        RequireUnitZero(hashes);
        WriteAtomic(copiedPath, new
        {
            Schema = 1,
            Id = id,
            State = "copied",
            RequestSha256 = LiveHostHash(requestBytes),
            ReadySha256 = LiveHostHash(readyBytes),
            Files = UnitZeroFiles.ToDictionary(name => name, name => new
            {
                Sha256 = hashes[name],
                Bytes = new FileInfo(Path.Combine(save, name)).Length,
                LastWriteUtc = File.GetLastWriteTimeUtc(Path.Combine(save, name)).ToString("O")
            })
        });
        return true;
    }
}
