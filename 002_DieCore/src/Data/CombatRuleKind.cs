namespace Die.Core.Data;

/// <summary>
/// Numbering follows declaration order; ManualRelay also appears as an archetype identifier.
/// </summary>
public enum CombatRuleKind
{
    Counterattack,
    ManualRelay
}
