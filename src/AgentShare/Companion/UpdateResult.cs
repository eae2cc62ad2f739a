namespace AgentShare.Companion;

/// <summary>
/// Outcome of examining the latest release. <see cref="Status"/>
/// drives UI (banner vs no-op); <see cref="Detail"/> carries a short human-readable
/// reason that callers can show or log.
/// </summary>
public sealed record UpdateResult(UpdateStatus Status, string? Detail = null)
{
    /// <summary>True when the user can usefully prompt to update.</summary>
    public bool HasUpdate => Status is UpdateStatus.Available or UpdateStatus.Required;
}
