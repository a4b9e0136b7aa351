namespace Rensania;

/// <summary>The host's story changed while a live checkpoint was saved, so it must be taken again.</summary>
public sealed class LiveHostStoryChangedException : InvalidOperationException
{
    /// <summary>Id of the live host export whose story drifted.</summary>
    public string Id { get; }

    public LiveHostStoryChangedException(string id, string message)
        : base(message)
        => Id = id;
}
