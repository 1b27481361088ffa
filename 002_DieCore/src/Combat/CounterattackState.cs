/*
 * Immutable positional record of two string identifiers and four integers, compared by value.
 */
namespace Die.Core.Combat;

public sealed record CounterattackState(
    string HeroId,
    string InstanceId,
    int ManualShield,
    int BudgetRemaining,
    int RoundCap,
    int ActionCap);
