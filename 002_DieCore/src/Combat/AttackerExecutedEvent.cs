namespace Die.Core.Combat
{
    /// <summary>
    /// Emitted when an attacker acts against an enemy, identifying the enemy and the actor.
    /// </summary>
    public sealed record AttackerExecutedEvent(
        string EnemyId,
        string ActorId)
        : GameEvent;
}
