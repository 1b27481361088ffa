namespace Die.Core.Data;

/// <summary>
/// Numbering follows declaration order; ManualRelay also appears as an archetype identifier.
/// The other names are aliases that older content and callers use for the same two rules.
/// </summary>
public enum CombatRuleKind
{
    Counterattack,
    ManualRelay,
    CounterattackBudget = Counterattack,
    FollowUp = ManualRelay,
    Relay = ManualRelay,
    SynergyRelay = ManualRelay,
    FollowUpAfterManualHeroes = ManualRelay
}
