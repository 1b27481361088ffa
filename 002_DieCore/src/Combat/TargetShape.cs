namespace Die.Core.Combat;

/// <summary>
/// Which combatants a face, spell or tactic reaches from the target it is used on.
/// </summary>
public enum TargetShape
{
    Single,
    SingleEnemy,
    Adjacent,
    All,
    Self
}

/// <summary>
/// Who a triggered enemy rule, such as a health cell, acts on.
/// </summary>
public enum TriggerTarget
{
    Attacker,
    AllHeroes
}
