namespace Rensania;

/// <summary>
/// The host's saves changed while a live checkpoint was copied, so the export must be taken
/// again.
/// </summary>
public sealed class LiveHostCheckpointChangedException : InvalidOperationException
{
    /// <summary>Id of the live host export whose copy no longer matches.</summary>
    public string Id { get; }

    public LiveHostCheckpointChangedException(string id)
        : base("The host saved while its checkpoint was being copied. Take the checkpoint again.")
        => Id = id;
}
