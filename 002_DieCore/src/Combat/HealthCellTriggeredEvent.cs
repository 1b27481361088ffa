namespace Die.Core.Combat
{
    /// <summary>
    /// Wire event for an enemy's health cell being triggered, with the cell index and its kind.
    /// </summary>
    public sealed record HealthCellTriggeredEvent(
        string EnemyId,
        int Cell,
        HealthCellKind Kind)
        : GameEvent;
}
