namespace Die.Core.Combat;

/// <summary>
/// What queued an enemy trigger: a health cell crossed, or an egg that hatches.
/// </summary>
public enum EnemyTriggerKind
{
    HealthCell,
    Hatch
}
