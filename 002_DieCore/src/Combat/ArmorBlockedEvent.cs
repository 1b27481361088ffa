namespace Die.Core.Combat
{
    /// <summary>
    /// Wire event emitted when armor mitigates an attack on an enemy.
    /// </summary>
    public sealed record ArmorBlockedEvent(
        string EnemyId,
        int Amount) : GameEvent;
}
