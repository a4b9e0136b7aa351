using System.IO;
using System.Linq;
using DD2CoopLauncher.Core;
using Rensania;
using Rensania.UI;

namespace DD2CoopLauncher.App.ViewModels;

internal static class LauncherBuild
{
    /// <summary>
    /// Describes each assembly of this build by file name, last write time and a
    /// SHA-256 prefix, or marks it as embedded when it has no file on disk.
    /// </summary>
    public static string Describe()
    {
        var assemblies = new[]
        {
            typeof(LauncherBuild).Assembly, typeof(Log).Assembly, typeof(SaveProfiles).Assembly,
            typeof(SaveManagerViewModel).Assembly
        };
        // Several marker types can live in one assembly. Distinct keeps each assembly to a single
        // entry.
        var stamps = assemblies.Distinct().Select(assembly =>
        {
            var path = assembly.Location;
            // Location is empty for assemblies loaded without a file, for example inside a
            // single-file bundle.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return assembly.GetName().Name + " (embedded)";
            using var stream = File.OpenRead(path);
            // The 12 hex characters are the first 6 bytes of the SHA-256 hash.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Substring(0, 12);
            return $"{Path.GetFileName(path)} {File.GetLastWriteTimeUtc(path):yyyy-MM-ddTHH:mm:ssZ} sha256:{hash}";
        });
        return $"[launcher] Build in {AppContext.BaseDirectory}: {string.Join("; ", stamps)}";
    }
}
