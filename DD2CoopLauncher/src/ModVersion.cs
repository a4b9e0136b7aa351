using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DD2CoopLauncher;

// The co-op build a machine runs, as the lobby compares it. "" (or "unknown") is a build that could
// not be read. A launcher run from a dev checkout reports "dev-" and a hash of its installed
// scripts, so two dev machines with byte-identical scripts report the same build.
public static class ModVersion
{
    public const string DevPrefix = "dev-";

    public static bool IsKnown(string? version)
        => !string.IsNullOrWhiteSpace(version) && !version.Equals("unknown", StringComparison.OrdinalIgnoreCase);

    public static string Display(string? version) => IsKnown(version) ? version! : "unknown build";

    // Dev checkout: the hash of the installed scripts, in sync by definition. With a payload: its
    // version, in sync while the installed co-op scripts match it (or co-op is off). Otherwise the
    // installed version stamp (coop/version.lua), if any.
    public static LocalBuild ResolveLocal(InstallPaths paths, IntegrityReport report)
    {
        if (IntegrityChecker.IsDevInstall(paths))
            return new LocalBuild(DevBuild(paths.Dd2Root), true);
        if (report.Payload is not null)
        {
            var coop = report.Items.FirstOrDefault(item => item.Id == "coopmod");
            return new LocalBuild(report.Payload.Version, coop?.Status is IntegrityStatus.Ok or IntegrityStatus.Disabled);
        }
        return new LocalBuild(InstalledStamp(paths.Dd2Root), true);
    }

    // Hashes the installed entry scripts and coop/ scripts (the version stamp aside) as stripped,
    // each with its path, in path order; "" when none are installed.
    private static string DevBuild(string? root)
    {
        if (root is null) return "";
        string autorun = Path.Combine(root, "reframework", "autorun");
        var files = PayloadBuilder.TopLevelScripts.Select(name => Path.Combine(autorun, name)).Where(File.Exists).ToList();
        string modRoot = Path.Combine(autorun, PayloadBuilder.ModFolder);
        if (Directory.Exists(modRoot)) files.AddRange(Directory.EnumerateFiles(modRoot, "*.lua", SearchOption.AllDirectories));
        var scripts = files.Select(file => Path.GetRelativePath(autorun, file).Replace('\\', '/'))
            .Where(rel => rel != $"{PayloadBuilder.ModFolder}/version.lua" && !PayloadBuilder.HasDotSegment(rel))
            .Order(StringComparer.Ordinal).ToList();
        if (scripts.Count == 0) return "";
        var text = new StringBuilder();
        foreach (string rel in scripts)
            text.Append(rel).Append('\n').Append(LuaStripper.Strip(Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(autorun, rel)))));
        return DevPrefix + Convert.ToHexString(SHA256.HashData(Encoding.Latin1.GetBytes(text.ToString())))[..12].ToLowerInvariant();
    }

    private static string InstalledStamp(string? root)
    {
        if (root is null) return "";
        string stamp = Path.Combine(root, "reframework", "autorun", PayloadBuilder.ModFolder, "version.lua");
        if (!File.Exists(stamp)) return "";
        var match = Regex.Match(File.ReadAllText(stamp, Encoding.Latin1), "version\\s*=\\s*\"([^\"]*)\"");
        return match.Success ? match.Groups[1].Value : "";
    }
}

// The build this machine advertises in the lobby; InSync says whether its game folder holds that
// build's files.
public sealed record LocalBuild(string Version, bool InSync);

// Orders builds: payload versions are yyyy-MM-dd dates by default, or dotted version numbers.
public static class BuildVersion
{
    // The newest of the builds, or "" (unknown) when they can't be ordered: no builds, dev builds
    // beside others, or mixed formats.
    public static string Newest(IEnumerable<string> versions)
    {
        var list = versions.Distinct().ToList();
        if (list.Count == 1) return list[0];
        if (list.Count == 0) return "";
        if (list.All(v => DateOnly.TryParseExact(v, "yyyy-MM-dd", out _)))
            return list.MaxBy(v => DateOnly.ParseExact(v, "yyyy-MM-dd"))!;
        if (list.All(v => Version.TryParse(v, out _)))
            return list.MaxBy(Version.Parse)!;
        return "";
    }
}
