namespace Die.Core.Combat
{
    /// <summary>
    /// Audit event for instant-death effects. Reason is a free-form descriptor
    /// and Threshold is the value that triggered the execution.
    /// </summary>
    public sealed record EnemyExecutedEvent(
        string EnemyId,
        string Reason,
        int Threshold)
        : GameEvent;
}
