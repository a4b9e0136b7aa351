namespace Rensania;

public static partial class ProfileLauncher
{
    // The runtime helper files are embedded under this prefix (see Rensania.csproj); the rest of
    // each resource name is the file's name under reframework/autorun.
    private const string RuntimeResourcePrefix = "Rensania.Runtime.";

    /// <summary>
    /// The runtime helper files Rensania ships for the game side, as (name under
    /// reframework/autorun, bytes), in name order.
    /// </summary>
    public static IEnumerable<(string Name, byte[] Bytes)> ReadRuntimeFiles()
    {
        var assembly = typeof(ProfileLauncher).Assembly;
        foreach (string resource in assembly.GetManifestResourceNames()
                     .Where(name => name.StartsWith(RuntimeResourcePrefix, StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            yield return (resource[RuntimeResourcePrefix.Length..], bytes.ToArray());
        }
    }
}
