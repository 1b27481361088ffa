namespace Die.Core.Combat
{
    /// <summary>
    /// Wire event published after damage has been applied to a target.
    /// Carries both the shield absorbed and the amount actually removed.
    /// </summary>
    /// <param name="SourceId">ID of the source that dealt the damage.</param>
    /// <param name="TargetId">ID of the target that received the damage.</param>
    /// <param name="Amount">Amount actually removed from the target.</param>
    /// <param name="AbsorbedByShield">Amount consumed by the target's shield.</param>
    public sealed record DamageDealtEvent(
        string SourceId,
        string TargetId,
        int Amount,
        int AbsorbedByShield) : GameEvent;
}
