namespace Die.Core.Combat
{
    /// <summary>
    /// Wire event emitted when a chip is triggered for an enemy at the given threshold.
    /// </summary>
    public sealed record ChipTriggeredEvent(
        string EnemyId,
        int Threshold)
        : GameEvent;
}
