namespace Die.Core.Combat;

/// <summary>
/// The structured rules of an enemy: its defenses, health cells, auras and, for a boss, its
/// mechanic.
/// </summary>
public sealed record EnemyRules
{
    public int Armor { get; init; }
    /// <summary>The only damage source the armor reduces; null means every source.</summary>
    public DamageSource? ArmorSources { get; init; }
    public bool AllHealthTough { get; init; }
    public HealthCellRule[] HealthCells { get; init; } = [];
    public int ExecutionHitThreshold { get; init; }
    public int EmptyMaxHealthDecay { get; init; }
    public int InitialPoison { get; init; }
    public bool PetrifyAttackingFace { get; init; }
    public AuraRule[] Auras { get; init; } = [];
    public BossRule? Boss { get; init; }
}
