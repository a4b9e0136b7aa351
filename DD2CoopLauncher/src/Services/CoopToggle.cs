namespace DD2CoopLauncher.App.Services;

// The co-op on/off switch. Off parks the installed entry scripts (the top-level autorun .luas the
// game loads) under a ".disabled" name beside them, so the game runs vanilla and every other co-op
// file stays as it is; on brings them back, or installs the payload when co-op was never installed.
public static class CoopToggle
{
    public const string ParkedSuffix = ".disabled";

    public static CoopModState Detect(InstallPaths paths, PayloadManifest? payload)
    {
        if (paths.Dd2Root is null) return CoopModState.Unknown;
        string autorun = AutorunDir(paths.Dd2Root);
        bool active = false, parked = false;
        foreach (string name in PayloadBuilder.TopLevelScripts)
        {
            active |= File.Exists(Path.Combine(autorun, name));
            parked |= File.Exists(Path.Combine(autorun, name + ParkedSuffix));
        }
        if (active) return CoopModState.Enabled;
        return parked ? CoopModState.Disabled : CoopModState.NotInstalled;
    }

    public static OperationResult SetEnabled(InstallPaths paths, bool enable, PayloadManifest? payload)
    {
        if (paths.Dd2Root is null) return new OperationResult(false, "Game folder not found — set it on the Files tab first.");
        string autorun = AutorunDir(paths.Dd2Root);
        try
        {
            if (!enable)
            {
                int parked = 0;
                foreach (string name in PayloadBuilder.TopLevelScripts)
                {
                    string active = Path.Combine(autorun, name);
                    if (!File.Exists(active)) continue;
                    // The active copy is the newer one, so it replaces a parked copy left from before.
                    File.Move(active, active + ParkedSuffix, true);
                    parked++;
                }
                Log.Write($"[coop] switched off ({parked} entry script(s) parked).");
                return new OperationResult(true, parked > 0
                    ? "Co-op is off — the game runs as normal singleplayer."
                    : "Co-op files aren't installed — the game runs as normal singleplayer.");
            }

            int restored = 0;
            foreach (string name in PayloadBuilder.TopLevelScripts)
            {
                string active = Path.Combine(autorun, name);
                if (File.Exists(active) || !File.Exists(active + ParkedSuffix)) continue;
                File.Move(active + ParkedSuffix, active);
                restored++;
            }
            if (Detect(paths, payload) == CoopModState.Enabled)
            {
                Log.Write($"[coop] switched on ({restored} entry script(s) restored).");
                return new OperationResult(true, "Co-op is on.");
            }
            // Never installed: the whole payload goes in, each file checked against its hash.
            if (payload is null) return new OperationResult(false, "This launcher has no co-op payload to install from.");
            string payloadDir = Path.Combine(paths.ExeDir, PayloadBuilder.DirName);
            foreach (var entry in payload.Files)
                IntegrityRepairer.CopyVerified(Path.Combine(payloadDir, entry.Path), Path.Combine(paths.Dd2Root, entry.Path), entry.Sha256);
            Log.Write($"[coop] installed {payload.Files.Count} file(s) from payload {payload.Version}.");
            return new OperationResult(true, $"Co-op is on — installed build {payload.Version}.");
        }
        catch (Exception ex)
        {
            return new OperationResult(false, "Could not switch co-op " + (enable ? "on" : "off") + ": " + ex.Message);
        }
    }

    internal static string AutorunDir(string dd2Root) => Path.Combine(dd2Root, "reframework", "autorun");
}
