/*
 * Game event carrying a triggered counterattack's absorbed amount, damage dealt and remaining
 * budget.
 */
namespace Die.Core.Combat;

public sealed record CounterattackTriggeredEvent(
    string HeroId,
    string EnemyId,
    string InstanceId,
    int Absorbed,
    int Damage,
    int BudgetRemaining) : GameEvent;
