using System.IO;
using System.Text;
using System.Text.Json;
using Rensania;

namespace DD2CoopLauncher;

// Builds the "coop" payload: the host's coop game scripts stripped to the scripting subset,
// Rensania's runtime helper files, a generated version stamp and the socket files, each listed
// in the payload manifest with its hash and size. Built only on a dev checkout (--gen-payload).
public static class PayloadBuilder
{
    public const string DirName = "payload";
    public const string ManifestName = "payload_manifest.json";

    // The host-mode game scripts, installed as top-level autorun .luas (the entry points). They must
    // exist in the checkout — a missing one means the mod source is incomplete.
    public static readonly string[] TopLevelScripts =
        ["coop_controller.lua", "coop_tick_toggles.lua", "coop_save_profile.lua"];

    public const string ModFolder = "coop";   // reframework/autorun/<ModFolder>/…

    /// <summary>
    /// Latin-1 maps every byte 0–255 to exactly one char and back, so a file read and written
    /// through it keeps its bytes unchanged (0xE9 -&gt; 'é' -&gt; 0xE9), even where they are not
    /// valid UTF-8.
    /// </summary>
    private static readonly Encoding ByteFaithful = Encoding.Latin1;

    // Returns the payload directory after writing it. Throws with a message for the operator.
    public static string Build(InstallPaths paths, string version)
    {
        if (paths.ReframeworkDir is null || !Directory.Exists(paths.ReframeworkDir))
            throw new InvalidOperationException(
                "reframework folder not found — --gen-payload must run from a dev checkout.");

        string autorun = Path.Combine(paths.ReframeworkDir, "autorun");
        string outDir = Path.Combine(paths.ExeDir, DirName);
        // Wiping the folder drops files removed from the checkout. File.Copy below does not
        // overwrite, so a leftover file there would make it throw.
        if (Directory.Exists(outDir)) Directory.Delete(outDir, true);   // regenerate clean
        Directory.CreateDirectory(outDir);

        var manifest = new PayloadManifest { Version = version, BuiltUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") };

        // 1. Entry game scripts, stripped.
        foreach (string name in TopLevelScripts)
        {
            string src = Path.Combine(autorun, name);
            if (!File.Exists(src)) throw new FileNotFoundException("expected entry script missing", src);
            AddStrippedLua(src, $"reframework/autorun/{name}", outDir, manifest);
        }

        // 2. The host's coop/ folder (version.lua excluded — the launcher drops its own below).
        string modRoot = Path.Combine(autorun, ModFolder);
        foreach (string src in Directory.EnumerateFiles(modRoot, "*.lua", SearchOption.AllDirectories))
        {
            // Forward slashes keep manifest paths identical on every OS and let the version.lua
            // test below match on Windows.
            string rel = Path.GetRelativePath(autorun, src).Replace('\\', '/');
            if (HasDotSegment(rel)) continue;                       // .git and friends don't ship
            // This is an ordinal, case-sensitive comparison, so a differently cased version.lua is
            // still shipped.
            if (rel == $"{ModFolder}/version.lua") continue;        // replaced by the launcher stamp
            AddStrippedLua(src, $"reframework/autorun/{rel}", outDir, manifest);
        }

        // 3. Rensania's runtime helper files — bytes as extracted (the files are not stripped).
        foreach ((string name, byte[] bytes) in ProfileLauncher.ReadRuntimeFiles())
        {
            string rel = $"reframework/autorun/{name}";
            string dst = DestPath(outDir, rel);
            File.WriteAllBytes(dst, bytes);
            manifest.Files.Add(Describe(rel, dst));
        }

        // 4. The launcher's install surface: the version stamp is generated and the socket files
        //    come from the checkout's socket files folder, stripped where .lua.
        {
            string rel = $"reframework/autorun/{ModFolder}/version.lua";
            string dst = DestPath(outDir, rel);
            // Written before hashing, with Latin-1 and no BOM, so the manifest hash covers exactly
            // these bytes.
            File.WriteAllText(dst, $"return {{ version = \"{version}\" }}\n", ByteFaithful);
            manifest.Files.Add(Describe(rel, dst));

            if (paths.SocketFilesDir is null || !Directory.Exists(paths.SocketFilesDir))
                throw new InvalidOperationException(
                    "socket files folder not found in the checkout.");
            // Socket file paths are used as they stand: they are relative to the payload root, not
            // to reframework/autorun.
            foreach (string socketFile in IntegrityChecker.SocketFiles)
            {
                string src = Path.Combine(paths.SocketFilesDir, socketFile.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(src)) throw new FileNotFoundException("socket file missing", src);
                if (socketFile.EndsWith(".lua", StringComparison.OrdinalIgnoreCase))
                    AddStrippedLua(src, socketFile, outDir, manifest);
                else
                {
                    string raw = DestPath(outDir, socketFile);
                    File.Copy(src, raw);
                    manifest.Files.Add(Describe(socketFile, raw));
                }
            }
        }

        // The manifest is written last and never lists itself, so the logged count excludes it.
        File.WriteAllText(Path.Combine(outDir, ManifestName),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        Log.Write($"[payload] built {manifest.Files.Count} files -> {outDir} (version {version})");
        return outDir;
    }

    // The installed/loaded payload's manifest, or null (absent or unreadable).
    public static PayloadManifest? Load(string payloadDir)
    {
        // Any failure, including malformed JSON, yields null, the same result as a missing
        // manifest.
        try
        {
            string path = Path.Combine(payloadDir, ManifestName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PayloadManifest>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                : null;
        }
        catch (Exception ex) { Log.Write("[payload] failed to read manifest: " + ex.Message); return null; }
    }

    private static void AddStrippedLua(string src, string rel, string outDir, PayloadManifest manifest)
        => AddStrippedLua(File.ReadAllBytes(src), rel, outDir, manifest);

    private static void AddStrippedLua(byte[] source, string rel, string outDir, PayloadManifest manifest)
    {
        // The hash is taken over the stripped text, not the checkout source.
        string stripped = LuaStripper.Strip(ByteFaithful.GetString(source));
        string dst = DestPath(outDir, rel);
        File.WriteAllText(dst, stripped, ByteFaithful);   // Latin-1 preserves the bytes as read
        manifest.Files.Add(Describe(rel, dst));
    }

    private static string DestPath(string outDir, string rel)
    {
        // For example, "reframework/autorun/coop/x.lua" becomes
        // outDir/reframework/autorun/coop/x.lua. Missing parent folders are created here.
        string dst = Path.Combine(outDir, rel.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        return dst;
    }

    /// <summary>
    /// Hash and size are read back from disk, so they reflect what was actually written.
    /// </summary>
    internal static PayloadEntry Describe(string rel, string dst)
        => new() { Path = rel, Sha256 = IntegrityChecker.Sha256(dst),
            Size = new FileInfo(dst).Length };

    internal static bool HasDotSegment(string rel)
    {
        // Any segment starting with '.' excludes the file, including a file name such as ".x.lua".
        // Empty segments from doubled slashes are ignored.
        foreach (string seg in rel.Split('/'))
            if (seg.Length > 0 && seg[0] == '.') return true;
        return false;
    }
}
