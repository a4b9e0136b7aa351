namespace Rensania;

public static partial class ProfileLauncher
{
    /// <summary>
    /// Plays one Character Profile in singleplayer and completes once the game has closed. Under
    /// the launch lease, with the game closed, the runtime helper files are brought into
    /// reframework/autorun (coopFilesChanged runs when any changed), the profile is selected,
    /// save_session.json routes the game's saves to the profile ("profile") and the game starts.
    /// The game saves straight into the profile's save folder, so once every game process has
    /// closed what it saved stays in the profile, and the routing goes back to solo.
    /// </summary>
    public static async Task LaunchSingleplayer(string gameRoot, string profileId, Action coopFilesChanged)
    {
        var store = new SaveProfiles(gameRoot);
        bool filesChanged = false;
        CampaignWorkerProcess game;
        try
        {
            game = await Task.Run(() =>
            {
                using (store.AcquireLaunchLease())
                {
                    SaveProfiles.RequireGameClosed();
                    filesChanged = InstallRuntimeFiles(gameRoot);
                    store.Select(profileId);
                    string nonce = Guid.NewGuid().ToString("N");
                    SaveProfiles.WriteAtomic(store.SessionFile, new { schema = 1, mode = "profile", profile_id = profileId, nonce });
                    // A game that does not start leaves the player's own saves routed, as before.
                    try { return CampaignWorkerProcess.Start(gameRoot, nonce); }
                    catch { store.PrepareSolo(); throw; }
                }
            });
        }
        finally
        {
            if (filesChanged) coopFilesChanged();
        }
        using (game)
        {
            // The player may play for hours, so the wait has no bound.
            await store.WaitUntilGameClosedAsync(TimeSpan.MaxValue);
        }
        await Task.Run(store.PrepareSolo);
    }

    // Writes each runtime helper file that is missing from reframework/autorun or differs there;
    // true when any was written.
    static bool InstallRuntimeFiles(string gameRoot)
    {
        string autorun = Path.Combine(GamePaths.ResolveDirectory(gameRoot), "reframework", "autorun");
        bool changed = false;
        foreach ((string name, byte[] bytes) in ReadRuntimeFiles())
        {
            string path = Path.Combine(autorun, name);
            SaveProfiles.RejectLinks(path);
            if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) continue;
            SaveProfiles.WriteAtomic(path, bytes);
            changed = true;
        }
        return changed;
    }
}
