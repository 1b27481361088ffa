namespace Die.Core.Combat;

/// <summary>
/// Where a hit of damage comes from. Poison at round end is one source under several names.
/// </summary>
public enum DamageSource
{
    Face,
    Attack,
    AreaAttack,
    Ability,
    Enemy,
    Poison,
    Status = Poison,
    EnemyStatus = Poison,
    DualTurnPoison = Poison
}

/// <summary>
/// The source of one damage resolution and the action that caused it.
/// </summary>
public sealed record DamageContext(DamageSource Source, string SourceId, ActionOrigin Origin);

/// <summary>
/// One hit of damage, from the amount requested to what shield and armor took and what health lost.
/// </summary>
public sealed record DamageResolution(
    string TargetId,
    DamageContext Context,
    int Requested,
    int ShieldAbsorbed,
    int ArmorBlocked,
    int HealthDamage,
    int ExecutionHealthLost = 0);
