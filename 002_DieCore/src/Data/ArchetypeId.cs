/*
 * Eight archetype identifiers, valued zero to seven in declaration order.
 */
namespace Die.Core.Data;

public enum ArchetypeId
{
    AutomaticReroll,
    ManaCasting,
    BlockCounter,
    PoisonAttrition,
    /// <summary>
    /// ManualRelay is 4 here, while CombatRuleKind.ManualRelay is 1, so convert by name, not by
    /// casting.
    /// </summary>
    ManualRelay,
    CarryGrowth,
    PainSustain,
    LimitedBurst
}
