namespace Rensania;

/// <summary>Publish or remove this session's play permit.</summary>
public sealed class CampaignPlayPermitWriter
{
    private readonly CampaignPlaySession _binding;
    private readonly NativePlayPermitPublisher _publisher;
    internal string SessionDirectory { get; }

    internal CampaignPlayPermitWriter(string directory, CampaignPlaySession binding, Action<long, bool, long, long, Action> write)
    {
        SessionDirectory = directory;
        _binding = binding;
        _publisher = new(write);
    }

    /// <summary>Publish the permit for an authorization that belongs to this session.</summary>
    public void Write(CampaignPlayAuthorization? authorization) => _publisher.Write(
        authorization?.IssuedUnixSeconds ?? 0,
        authorization?.ExpiresUnixSeconds ?? 0,
        () =>
        {
            // Comparison is by reference unless the session type overrides equality, so the
            // authorization must come from this writer's session.
            if (authorization == null || authorization.Binding != _binding)
                throw new InvalidOperationException("Native play authorization belongs to another session.");
            authorization.RequireCurrent();
        });

    /// <summary>Revoke the published permit.</summary>
    public void Revoke() => _publisher.Revoke();
}
