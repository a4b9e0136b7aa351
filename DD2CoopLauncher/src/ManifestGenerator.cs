using System.Diagnostics;
using System.Text.Json;
using Rensania;

namespace DD2CoopLauncher;

// --gen-manifest: records the detected install's recommended files (REFramework, the installed
// co-op scripts, Rensania's runtime files and the socket files) with their hashes in the download
// manifest that IntegrityChecker.LoadManifest reads.
public static class ManifestGenerator
{
    // Returns the manifest's path after writing it. Throws with a message for the operator.
    public static string Generate(InstallPaths paths, string version)
    {
        string root = paths.Dd2Root is { } r && GamePaths.IsGameRoot(r) ? r
            : throw new InvalidOperationException("game folder not found — set it in the launcher first.");
        var manifest = new IntegrityManifest { Version = version, GeneratedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") };

        string reframework = Path.Combine(root, Platform.ReframeworkFileName);
        if (File.Exists(reframework))
        {
            // The file's own version when it carries one, else the start of its hash names the build.
            string? fileVersion = FileVersionInfo.GetVersionInfo(reframework).FileVersion;
            manifest.ReframeworkVersion = string.IsNullOrWhiteSpace(fileVersion) ? "sha256 " + IntegrityChecker.Sha256(reframework)[..12] : fileVersion;
        }

        var rels = new List<string> { Platform.ReframeworkFileName };
        string autorun = Path.Combine(root, "reframework", "autorun");
        foreach (string name in PayloadBuilder.TopLevelScripts) rels.Add("reframework/autorun/" + name);
        string modRoot = Path.Combine(autorun, PayloadBuilder.ModFolder);
        if (Directory.Exists(modRoot))
            foreach (string file in Directory.EnumerateFiles(modRoot, "*.lua", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(autorun, file).Replace('\\', '/');
                // Dot segments (.git and friends) are not part of the mod, as in the payload.
                if (!PayloadBuilder.HasDotSegment(rel)) rels.Add("reframework/autorun/" + rel);
            }
        foreach ((string name, _) in ProfileLauncher.ReadRuntimeFiles()) rels.Add("reframework/autorun/" + name);
        rels.AddRange(IntegrityChecker.SocketFiles);

        // Only files present in the install are recorded.
        foreach (string rel in rels.Distinct().Order(StringComparer.Ordinal))
        {
            string file = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(file))
                manifest.Files.Add(PayloadBuilder.Describe(rel, file));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(paths.ManifestPath)!);
        File.WriteAllText(paths.ManifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        Log.Write($"[manifest] recorded {manifest.Files.Count} files of {root} -> {paths.ManifestPath} (version {version})");
        return paths.ManifestPath;
    }
}
